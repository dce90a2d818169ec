// Stand-in for the game's gift screen (the program's ExternalBrowser). At the screen's top-left,
// 1020 x 739, it shows the gifts listed in gifts.txt (one a line: type;author;source;level) as
// cards: card k at (330, 148 + 100(k-1)), 620 x 100, lines "type", "От: author" and
// "Источник: source N уровня", its Open button centred at (930, 218 + 100(k-1)) in #2B5A27; three
// cards at most. Clicking Open removes the gift from gifts.txt and appends it to opened.txt.
// The files lie in $GIFT_SCREEN_DIR, or beside this program.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

class GiftScreen : Form
{
    readonly string dir = Environment.GetEnvironmentVariable("GIFT_SCREEN_DIR") ?? AppDomain.CurrentDomain.BaseDirectory;
    string GiftsFile { get { return Path.Combine(dir, "gifts.txt"); } }
    List<string> gifts = new List<string>();
    readonly Font font = new Font(FontFamily.GenericSansSerif, 15, GraphicsUnit.Pixel);

    GiftScreen()
    {
        Text = "Gift screen";
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        Bounds = new Rectangle(0, 0, 1020, 739);
        BackColor = Color.FromArgb(64, 64, 64);
        DoubleBuffered = true;
        var timer = new Timer { Interval = 500, Enabled = true };
        timer.Tick += (s, e) => Reload();
        MouseClick += (s, e) => Open(e.Location);
        Reload();
    }

    void Reload()
    {
        var now = File.Exists(GiftsFile) ? File.ReadAllLines(GiftsFile).Where(l => l.Trim().Length > 0).ToList() : new List<string>();
        if (!now.SequenceEqual(gifts)) { gifts = now; Invalidate(); }
    }

    static Rectangle Card(int k) { return new Rectangle(330, 148 + 100 * k, 620, 100); }
    static Rectangle Button(int k) { return new Rectangle(900, 203 + 100 * k, 60, 30); }

    void Open(Point at)
    {
        for (int k = 0; k < Math.Min(3, gifts.Count); k++)
        {
            if (!Button(k).Contains(at)) continue;
            File.AppendAllText(Path.Combine(dir, "opened.txt"), gifts[k] + Environment.NewLine);
            gifts.RemoveAt(k);
            File.WriteAllLines(GiftsFile, gifts);
            Invalidate();
            return;
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var g = e.Graphics;
        using (var card = new SolidBrush(ColorTranslator.FromHtml("#f5ebd6")))
        using (var ink = new SolidBrush(ColorTranslator.FromHtml("#2a1b0a")))
        using (var open = new SolidBrush(ColorTranslator.FromHtml("#2B5A27")))
        {
            for (int k = 0; k < Math.Min(3, gifts.Count); k++)
            {
                var f = gifts[k].Split(';');
                var r = Card(k);
                g.FillRectangle(card, r);
                g.DrawString(f[0], font, ink, r.X + 10, r.Y + 7);
                g.DrawString("От: " + (f.Length > 1 ? f[1] : ""), font, ink, r.X + 10, r.Y + 40);
                var level = f.Length > 3 && f[3].Trim().Length > 0 ? " " + f[3].Trim() + " уровня" : "";
                g.DrawString("Источник: " + (f.Length > 2 ? f[2] : "") + level, font, ink, r.X + 10, r.Y + 73);
                g.FillRectangle(open, Button(k));
            }
        }
    }

    [STAThread]
    static void Main() { Application.Run(new GiftScreen()); }
}

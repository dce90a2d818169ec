/*
 * Drives the settings dialog tab by tab: clan, chests and points, program settings, and image
 * processing. Open builds the form and waits until the clan combo box has at least one item before
 * returning it. The tests then edit private controls by reflection and press buttons by caption.
 * They check the files written, the server round trips, and what ConfigLoader and a second dialog
 * read back.
 */
using System.Text.Json;
using ChestMaster.Forms;
using ChestMaster.Models;
using Xunit;

namespace ChestMaster.Tests
{
    public class SettingsTests
    {
        private static SettingsForm Open(Ui ui)
        {
            var form = new SettingsForm();
            var combo = (ComboBox)Ui.Field(form, "comboClans");
            // Without this wait, the clan combo box may still be empty when the tests inspect it.
            ui.WaitFor(() => combo.Items.Count > 0);
            return form;
        }

        /// <summary>
        /// Assigns SelectedClan through reflection, giving the chest tab a clan without going
        /// through the clan list.
        /// </summary>
        private static void SetClan(SettingsForm form, ClanData clan) =>
            typeof(SettingsForm).GetProperty("SelectedClan").SetValue(form, clan);

        private static Control Tab(SettingsForm form, string name) => (Control)Ui.Field(form, name);

        [Fact]
        public void ClanTabShowsTheRefusalAndBehindItSavesLoadsUploadsAndHandsOnTheClan()
        {
            Ui.Run(ui =>
            {
                Ui.FreshSettings();
                var form = Open(ui);
                var combo = (ComboBox)Ui.Field(form, "comboClans");
                // With no clans, the combo box shows the "none found" text and is disabled.
                // SelectedClan is an empty clan with id 0, and the serial box is blank.
                Assert.Equal("Кланы не найдены", combo.Items[0]);
                Assert.False(combo.Enabled);
                Assert.Equal(0, form.SelectedClan.Id);
                Assert.Equal("", ((TextBox)Ui.Field(form, "txtHddSerial")).Text);

                // Behind the licence check: the test sets the clan list itself.
                var clans = new List<ClanData>
                {
                    new ClanData { Id = 11, Name = "Alpha", Serial1 = "S-A" },
                    new ClanData { Id = 12, Name = "Beta", Abbreviation = "BT", Serial1 = "S-B" }
                };
                // The private clans list and the combo items are filled in the same order, so
                // index 1 refers to clans[1]. Selecting it copies that clan's fields into the text
                // boxes.
                Ui.SetField(form, "clans", clans);
                combo.Items.Clear();
                combo.Items.AddRange(new object[] { "Alpha (ID: 11)", "Beta (ID: 12)" });
                combo.Enabled = true;
                combo.SelectedIndex = 1;
                Assert.Equal("BT", ((TextBox)Ui.Field(form, "txtAbbreviation")).Text);
                var page = Tab(form, "tabPageClan");

                Ui.Click(page, "Сохранить локально");
                // Saving locally writes the selected clan to Settings/clan.json.
                Assert.Equal(12, JsonSerializer.Deserialize<ClanData>(File.ReadAllText("Settings/clan.json")).Id);
                combo.SelectedIndex = 0;
                Ui.Click(page, "Загрузить локально");
                Assert.Equal(1, combo.SelectedIndex);
                // Loading back reselects Beta, and SelectedClan is the same object from the list,
                // not a fresh copy from the file.
                Assert.Same(clans[1], form.SelectedClan);

                ((TextBox)Ui.Field(form, "txtName")).Text = "Beta 2";
                Ui.Click(page, "Отправить на сервер");
                ui.Box("Настройки отправлены на сервер.");
                // Sending to the server first writes the edited name back into clans[1].
                Assert.Equal("Beta 2", clans[1].Name);

                ((TextBox)Ui.Field(form, "txtSerial1")).Text = "S-B2";
                Ui.Click(page, "Сохранить");
                Assert.Equal(DialogResult.OK, form.DialogResult);
                // Save closes the dialog with OK and applies the text-box edits to SelectedClan.
                Assert.Equal("S-B2", form.SelectedClan.Serial1);
            });
        }

        [Fact]
        public void ChestsAndPointsEditSaveAndGoToAndFromTheServerBehindTheClanCheck()
        {
            Ui.Run(ui =>
            {
                Ui.FreshSettings();
                var file = Paths.GiftConditionsPath;
                Ui.StartElsewhere();
                var form = Open(ui);
                var page = Tab(form, "tabPageChestsPoints");
                var levels = (DataGridView)Ui.Field(form, "_levelsGrid");
                var categories = (DataGridView)Ui.Field(form, "_categoriesGrid");

                Ui.Click(page, "Загрузить локальный");
                // The local file gives three levels, ignoring the grid's new-row placeholder, and
                // the third category's values are joined with ", ".
                Assert.Equal(3, levels.Rows.Cast<DataGridViewRow>().Count(r => !r.IsNewRow));
                Assert.Equal("Склеп, Кузница", categories.Rows[2].Cells["Value"].Value);

                categories.Rows[0].Cells["Cost"].Value = "7";
                // Adds a fourth category row, which is then given two values.
                Ui.Click(page, "+ Категория");
                categories.Rows[3].Cells["Value"].Value = "Лес, Поле";
                levels.ClearSelection();
                levels.Rows[0].Selected = true;
                // Removes the selected first level, leaving levels 2 and 3.
                Ui.Click(page, "- Уровень");
                Ui.Click(page, "Сохранить локально");
                Assert.Equal("Изменения сохранены в Settings/gift_conditions.json", ui.Boxes.Last());
                var saved = JsonSerializer.Deserialize<GiftConditions>(File.ReadAllText(file));
                Assert.Equal(new[] { "2", "3" }, saved.levels.Select(l => l.level));
                Assert.Equal(7, saved.giftMetadata[0].Cost);
                // The added category keeps its default name, and its values are split on commas
                // and trimmed.
                Assert.Equal("Новая_категория|Лес,Поле", saved.giftMetadata[3].Category + "|" + string.Join(",", saved.giftMetadata[3].Values));
                Assert.Equal(7, saved.Period[0].Period);

                Ui.Click(page, "Выгрузить на сервер");
                // With no clan selected, the upload is refused with a prompt.
                Assert.Equal("Выберите клан.", ui.Boxes.Last());

                // A random clan id guarantees the server has no file for it yet, which the next
                // download reports.
                SetClan(form, new ClanData { Id = new Random().Next(100000, 900000) });
                Ui.Click(page, "Загрузить с сервера");
                ui.Box("Файл не найден на сервере.");
                Ui.Click(page, "Выгрузить на сервер");
                ui.Box("Файл gift_conditions.json успешно отправлен.");
                var uploaded = File.ReadAllText(file);
                // Overwriting the local file with an empty object proves the download rewrites it
                // exactly with what was uploaded.
                File.WriteAllText(file, "{}");
                Ui.Click(page, "Загрузить с сервера");
                ui.Box("Файл gift_conditions.json успешно обновлён.");
                Assert.Equal(uploaded, File.ReadAllText(file));
                // The download also refreshes the grid, which shows the four saved categories.
                Assert.Equal(4, categories.Rows.Cast<DataGridViewRow>().Count(r => !r.IsNewRow));
            });
        }

        [Fact]
        public void ProgramAndImageTabsLoadWhatTheySavedAndTheProgramReadsIt()
        {
            Ui.Run(ui =>
            {
                Ui.FreshSettings();
                var form = Open(ui);
                var program = Tab(form, "tabPageProgramSettings");
                // The first two NumericUpDowns on the program tab are set here and compared again
                // on a freshly opened dialog.
                var numbers = Ui.All(program).OfType<NumericUpDown>().ToList();
                numbers[0].Value = 800;
                numbers[1].Value = 120;
                ((ComboBox)Ui.Field(form, "cmbUiLang")).SelectedItem = "en";
                ((ComboBox)Ui.Field(form, "cmbChestSlots")).SelectedItem = "TOP";
                ((ComboBox)Ui.Field(form, "cmbTextMode")).SelectedItem = "TesseractOnly";
                ((ComboBox)Ui.Field(form, "cmbLogLang")).SelectedItem = "eng";
                ((ComboBox)Ui.Field(form, "cmbBrowserEngine")).SelectedItem = "ExternalBrowser";
                ((NumericUpDown)Ui.Field(form, "numClickX")).Value = 900;
                ((CheckBox)Ui.Field(form, "chkWaitForChests")).Checked = true;
                ((CheckBox)Ui.Field(form, "chkImageProcessing")).Checked = false;
                // One save writes every program-tab value at once, and ConfigLoader reads them
                // back below.
                Ui.Click(program, "Сохранить настройки");
                ui.Box("Настройки сохранены успешно!");

                var image = Tab(form, "tabPageImageProcessing");
                ((NumericUpDown)Ui.Field(form, "numTolerance")).Value = 0.3M;
                ((NumericUpDown)Ui.Field(form, "numBlur")).Value = 2;
                var groups = (DataGridView)Ui.Field(form, "dgvColorGroups");
                groups.Rows.Clear();
                // Colours entered separated by spaces are shown separated by ", " once reloaded.
                groups.Rows.Add("#FF0000", "#010101 #020202");
                Ui.Click(image, "Сохранить настройки");
                ui.Box("Файл color_replace.json успешно сохранён!");

                // The saved values reach ConfigLoader, including the nested OCR mode and log
                // language.
                var config = ConfigLoader.LoadAppConfig();
                Assert.Equal("en|TOP|TesseractOnly|eng|ExternalBrowser|900|True",
                    $"{config.Language}|{config.ChestCollectMode}|{config.Ocr.TextRecognitionMode}|{config.Ocr.LogLanguages}|{config.BrowserEngine}|{config.ClickX}|{config.WaitForChests}");

                // A second dialog must show what the first one saved, on both the program and
                // image tabs.
                var again = Open(ui);
                Assert.Equal(new decimal[] { 800, 120 }, Ui.All(Tab(again, "tabPageProgramSettings")).OfType<NumericUpDown>().Take(2).Select(n => n.Value));
                Assert.Equal("en|TOP|TesseractOnly|False", $"{((ComboBox)Ui.Field(again, "cmbUiLang")).SelectedItem}|{((ComboBox)Ui.Field(again, "cmbChestSlots")).SelectedItem}|{((ComboBox)Ui.Field(again, "cmbTextMode")).SelectedItem}|{((CheckBox)Ui.Field(again, "chkImageProcessing")).Checked}");
                var loadedGroups = (DataGridView)Ui.Field(again, "dgvColorGroups");
                Assert.Equal("0.3|2|#FF0000|#010101, #020202", $"{((NumericUpDown)Ui.Field(again, "numTolerance")).Value}|{((NumericUpDown)Ui.Field(again, "numBlur")).Value}|{loadedGroups.Rows[0].Cells[0].Value}|{loadedGroups.Rows[0].Cells[1].Value}");
            });
        }
    }
}

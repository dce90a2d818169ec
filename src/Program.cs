using System;
using System.Windows.Forms;
using ChestMaster.Models;
using ChestMaster.Services;

namespace ChestMaster
{
    internal static class Program
    {
        /// <summary>
        ///  The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            // Application.SetHighDpiMode(HighDpiMode.PerMonitorV2) exists only from .NET Core 3.0, not in net48.
            ApplicationConfiguration.Initialize();
            // This runs before the first form is created, so everything built afterwards sees the
            // loaded configuration.
            var lang = ConfigLoader.LoadAppConfig().Language;
            L.Load(lang);
            Application.Run(new Form1());
        }
    }
}

using System.Windows.Forms;

namespace ChestMaster
{
    static class ApplicationConfiguration
    {
        /// <summary>
        ///  Initializes application configuration.
        /// </summary>
        public static void Initialize()
        {
            // These are process-wide rendering defaults and must be set before the first window
            // exists.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Application.SetHighDpiMode(HighDpiMode.SystemAware) exists only from .NET Core 3.0, not in net48.
        }
    }
}

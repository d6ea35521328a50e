using System;
using System.Windows.Forms;

namespace ApexLauncher
{
    static class ApexLauncherApp
    {
        // Bump this AND the "launcher" field in version.json when publishing a new ApexLauncher.exe,
        // so existing copies of the launcher fetch the new one on their next run.
        public const int LauncherVersion = 2;

        /// <summary>
        /// WinForms dialogs and the WScript.Shell COM object need a single-threaded apartment.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new LauncherForm());
        }
    }
}

/*
 * Empties the engine's cache folder when the clear-cache marker file exists, then starts the
 * engine on that folder with a frame-rate cap read from the settings, and runs the main window on
 * the saved url.
 */
using System;
using System.IO;
using System.Windows.Forms;
using CefSharp;

namespace DarkOrbitLauncher
{
    public static class Program
    {
        [STAThread]
        public static void Main()
        {
            // "Vider cache" leaves the marker: the engine's cache is emptied before it starts.
            string cachePath = Path.Combine(MainForm.LauncherDataDir, "cache");
            if (File.Exists(MainForm.ClearCacheMarkerPath))
            {
                try { if (Directory.Exists(cachePath)) Directory.Delete(cachePath, true); }
                catch { }
                try { File.Delete(MainForm.ClearCacheMarkerPath); }
                catch { }
            }

            var settings = new CefSettings { CachePath = cachePath };
            // Only a stored "30" caps at 30; any other value, such as "60" or none, gives 60.
            settings.CefCommandLineArgs.Add("limit-fps", MainForm.ReadFpsSetting() == "30" ? "30" : "60");
            Cef.Initialize(settings);

            Application.EnableVisualStyles();
            Application.Run(new MainForm(MainForm.ReadLauncherSetting("url", "http://localhost:8080/")));
        }
    }
}

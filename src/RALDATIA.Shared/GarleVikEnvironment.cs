/*
 * Builds every file and folder path the desktop app uses from one per-user root: the local
 * application data folder, then the BelveLia and Garlevik for Desktop subfolders. Each property is
 * recomputed from AppDataFolder on every read, so all paths stay under that root.
 */
using System;

namespace RALDATIA.Shared
{
    public class GarleVikEnvironment
    {
        public const string BelveLia = "BelveLia";
        public const string GarleVikForDesktop = "Garlevik for Desktop";
        public const string LaunchBrowserRequestFile = "launch-browser-request.json";
        public const string AppCommunicationFile = "app-communication.json";

        /// <summary>
        /// Path.Combine only joins the parts, so nothing here creates the folder or checks that it
        /// exists.
        /// </summary>
        public static string AppDataFolder =>
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                GarleVikEnvironment.BelveLia,
                GarleVikEnvironment.GarleVikForDesktop
            );

        public static string LaunchBrowserRequestFilePath => Path.Combine(AppDataFolder, LaunchBrowserRequestFile);

        public static string TrayAppLogFile => Path.Combine(AppDataFolder, "trayapp.log");

        public static string BrowserLogFile => Path.Combine(AppDataFolder, "browser.log");
        public static string AppCommunicationFileIncludingPath => Path.Combine(AppDataFolder, AppCommunicationFile);

        public static string AppUpdateFile => Path.Combine(AppDataFolder, "updates.txt");
        public static string AppUpdateFolder => Path.Combine(AppDataFolder, "updates");
    }
}

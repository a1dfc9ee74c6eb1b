/*
 * The entry point allows one running instance per assembly GUID by holding a named mutex. A second
 * launch does not start the app. It writes a "launch" line with the current time into a request
 * file and exits.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using RALDATIA.Shared;

namespace RALDATIA.Client
{
    public class Startup
    {
        [STAThread]
        public static void Main()
        {
            string appGuid = ((GuidAttribute)Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(GuidAttribute), false).GetValue(0)).Value ?? "";
            // The app data folder is created first, so the later write to the request file has a
            // directory to land in.
            Directory.CreateDirectory(GarleVikEnvironment.AppDataFolder);
            using var mutex = new Mutex(true, appGuid, out var createdNew);
            if (createdNew)
            {
                var application = new App();
                application.Run();
            }
            else
            {
                // OpenWrite does not truncate. Text shorter than the existing contents overwrites
                // only the start of the file and leaves the older tail in place.
                var file = File.OpenWrite(GarleVikEnvironment.LaunchBrowserRequestFilePath);
                file.Seek(0, SeekOrigin.Begin);
                var text = Encoding.UTF8.GetBytes($"launch {DateTime.Now}");
                file.Write(text, 0, text.Length);
                file.Close();
            }
        }
    }
}

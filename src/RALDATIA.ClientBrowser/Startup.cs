/*
 * Entry point: with no arguments it only writes a timestamped launch request to a file in the app
 * data folder and exits; with any arguments it runs the WPF application.
 */
using System.IO;
using System.Text;
using RALDATIA.Shared;

namespace RALDATIA.ClientBrowser;

public class Startup
{
    /// <summary>
    /// WPF requires the UI thread to be single-threaded apartment.
    /// </summary>
    [STAThread]
    public static void Main(string[] args)
    {
        Directory.CreateDirectory(GarleVikEnvironment.AppDataFolder);

        if (args.Length == 0)
        {
            // OpenWrite creates the file or opens it without truncating, and the write starts at
            // offset 0.
            var fs = File.OpenWrite(GarleVikEnvironment.LaunchBrowserRequestFilePath);
            fs.Seek(0, SeekOrigin.Begin);
            byte[] buffer = Encoding.UTF8.GetBytes("launch " + DateTime.Now.ToString());
            fs.Write(buffer, 0, buffer.Length);
            fs.Close();
            return;
        }

        var app = new App();
        app.Run();

    }
}

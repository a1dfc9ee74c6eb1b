/*
 * Returns the text of a small file. Its path may hold %NAME% environment variable tokens and a
 * leading "*" drive wildcard. Tokens are expanded first. A wildcard path is then tried on each
 * drive from C onward, and the first file that exists and is no larger than 16384 bytes is read
 * whole. In every other case the result is an empty string.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;

namespace RALDATIA.Client.Probes
{
    public class FileProbe : Probe
    {
        public const string ProbeType = "file";
        private const string PathIdentifier = "path";
        private const int FileSizeLimit = 16384; //16 kb
        private const string DriveWildcard = "*";
        private const char DriveStart = 'C';

        public FileProbe(string name, string path)
            : base(name)
        {
            Path = path;
        }

        public override string Type => ProbeType;

        public override string Identification => ProbeType;


        public override string Value
        {
            get
            {
                string path = Path;
                if (path.Contains('%'))
                {
                    // The lazy pattern takes the shortest token, so "%A%\%B%" gives "%A%" and
                    // "%B%" as separate matches. An unset variable returns null, and Replace with
                    // null removes the token.
                    var regex = new Regex("%.+?%");
                    for (Match match = regex.Match(path); match.Success; match = match.NextMatch())
                    {
                        foreach (var item in match.Groups)
                        {
                            string value = Environment.GetEnvironmentVariable(item.ToString().Replace("%", ""));
                            path = path.Replace(item.ToString(), value);
                        }
                    }
                }

                // Drives are tried in GetDrives order, and letters below C are skipped. For
                // "*:\id.txt" with drives C and D, "C:\id.txt" is tried before "D:\id.txt".
                // Replace swaps every "*" in the path, not only the first.
                if (path.StartsWith(DriveWildcard))
                {
                    foreach (DriveInfo drive in DriveInfo.GetDrives())
                    {
                        char driveLetter = char.ToUpper(drive.RootDirectory.Name[0]);
                        if (driveLetter >= DriveStart)
                        {
                            string newPath = path.Replace(DriveWildcard, driveLetter.ToString());
                            if (IsEligible(newPath))
                            {
                                return File.ReadAllText(newPath);
                            }
                        }
                    }
                }
                else if (IsEligible(path))
                {
                    return File.ReadAllText(path);
                }

                return string.Empty;
            }
        }

        public string Path { get; }

        private static bool IsEligible(string path)
        {
            if (!File.Exists(path))
            {
                return false;
            }

            // Length is in bytes, so a file of exactly 16384 bytes is still read and one byte more
            // is skipped.
            var info = new FileInfo(path);
            if (info.Length > FileSizeLimit)
            {
                return false;
            }
            return true;
        }
    }
}

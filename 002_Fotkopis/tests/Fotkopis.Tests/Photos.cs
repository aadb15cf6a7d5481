using System;
using System.Diagnostics;
using System.IO;

namespace Fotkopis.Tests
{
    /// <summary>A temporary folder of the tiny test photos, tagged by Debian's exiftool.</summary>
    public sealed class Photos : IDisposable
    {
        public const string ExifTool = "/usr/bin/exiftool";
        public string Dir { get; } = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

        public Photos()
        {
            Directory.CreateDirectory(Dir);
        }

        /// <summary>Copies data/photo.EXT as NAME and writes the exiftool assignments into it.</summary>
        public string Add(string name, params string[] tags)
        {
            var path = Path.Combine(Dir, name);
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "photo" + Path.GetExtension(name)), path);
            if (tags.Length > 0)
                Exif("-overwrite_original", string.Join(" ", tags), path);
            return path;
        }

        /// <summary>Runs exiftool and gives its output.</summary>
        public static string Exif(params string[] args)
        {
            var psi = new ProcessStartInfo(ExifTool, string.Join(" ", args)) { UseShellExecute = false, RedirectStandardOutput = true };
            using (var p = Process.Start(psi))
            {
                var output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return output.Trim();
            }
        }

        public void Dispose()
        {
            Directory.Delete(Dir, true);
        }
    }
}

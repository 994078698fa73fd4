using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Resources;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CustomerFWU2Point5.Tests
{
    /// <summary>
    /// Stands in for the device's drive: a temporary folder bind-mounted (as root) on another one.
    /// Under Mono the drive's VolumeLabel is its mount path, Root, and it is a fixed drive.
    /// </summary>
    internal sealed class TempDrive : IDisposable
    {
        private readonly string baseDir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public TempDrive()
        {
            Root = Path.Combine(baseDir, "mount");
            string content = Path.Combine(baseDir, "content");
            Directory.CreateDirectory(content);
            Directory.CreateDirectory(Root);
            Run("mount", "--bind " + content + " " + Root);
        }

        public string Root { get; private set; }

        public string Write(string relativePath, params byte[] data)
        {
            string path = Path.Combine(Root, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, data);
            return path;
        }

        /// <summary>
        /// Writes a resource file with these entries and points the program at it, as the start does.
        /// </summary>
        public void UseResources(IDictionary<string, object> entries)
        {
            Common.resfile = Path.Combine(baseDir, "Firmware.resources");
            using (var writer = new ResourceWriter(Common.resfile))
            {
                foreach (KeyValuePair<string, object> entry in entries)
                {
                    writer.AddResource(entry.Key, entry.Value);
                }
            }
            Common.updateInfo = new UpdateInfo(Common.resfile);
        }

        public void Dispose()
        {
            Run("umount", Root);
            Directory.Delete(baseDir, true);
        }

        private static void Run(string fileName, string arguments)
        {
            using (Process process = Process.Start(new ProcessStartInfo(fileName, arguments) { UseShellExecute = false }))
            {
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
            }
        }
    }
}

// Stand-in for Microsoft.Deployment.Compression.Cab: the served one calls Windows' cabinet.dll, which
// Mono lacks. It holds only the members the form calls and hands the work on to Debian's cabextract.
using System;
using System.Diagnostics;

namespace Microsoft.Deployment.Compression.Cab
{
    public class CabInfo
    {
        private readonly string path;

        public CabInfo(string path)
        {
            this.path = path;
        }

        /// <summary>Extracts every file of the cabinet into destDirectory.</summary>
        public void Unpack(string destDirectory)
        {
            var start = new ProcessStartInfo("cabextract", "-q -d \"" + destDirectory + "\" \"" + path + "\"")
            {
                UseShellExecute = false,
                RedirectStandardError = true,
                RedirectStandardOutput = true
            };
            using (Process process = Process.Start(start))
            {
                string error = process.StandardError.ReadToEnd() + process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0)
                {
                    throw new InvalidOperationException("Cannot unpack " + path + ": " + error.Trim());
                }
            }
        }
    }
}

// Stand-in for UpdateLauncher.exe, which installs a downloaded setup once the client has quit.
// It installs nothing: it prints the command line it was started with, appends it to the file
// named by UPDATE_LAUNCHER_STUB_LOG when that is set, and ends.
using System;
using System.IO;

namespace UpdateLauncher
{
    public static class Program
    {
        public static void Main()
        {
            var commandLine = Environment.CommandLine;
            Console.WriteLine("[UpdateLauncher] started: " + commandLine);
            var log = Environment.GetEnvironmentVariable("UPDATE_LAUNCHER_STUB_LOG");
            if (!string.IsNullOrEmpty(log))
            {
                File.AppendAllText(log, commandLine + Environment.NewLine);
            }
        }
    }
}

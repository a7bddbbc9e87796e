/*
 * Finds the built programs by walking up from the test output to the folder holding
 * Cashdevices.slnx. It then looks in each project's net48 output for the same configuration and
 * runs the programs under mono in new temporary folders. Start launches a program without waiting
 * for it, Run waits and returns the program's output, and Field reads one answer field.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.Json;

namespace Tests
{
    /// <summary>
    /// Runs the built net48 programs as their users do: mono with MONO_IOMAP=all, in a working folder of the test's own.
    /// </summary>
    static class Mono
    {
        /// <summary>
        /// The test output lies in bin/&lt;configuration&gt;/&lt;framework&gt;/, so the parent of
        /// the trimmed base directory is the configuration. For example,
        /// .../bin/Release/&lt;framework&gt;/ gives Release, and the programs are then looked up
        /// under bin/Release/net48.
        /// </summary>
        static readonly string Configuration = new DirectoryInfo(Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory)).Parent.Name;
        static readonly string Root = FindRoot();

        public static readonly string Cashlogy = Exe("Cashlogy", "Cashlogy.exe");
        public static readonly string CashlogyClient = Exe("Cashlogy/cashlogyclient", "cashlogyclient.exe");
        public static readonly string Cashmatic = Exe("Cashmatic", "Cashmatic.exe");

        static string FindRoot()
        {
            var root = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(root.FullName, "Cashdevices.slnx")))
                root = root.Parent;
            return root.FullName;
        }

        static string Exe(string project, string name) => Path.Combine(Root, project, "bin", Configuration, "net48", name);

        public static string NewFolder()
        {
            // A random name under the temp folder gives each test an empty folder of its own. That
            // folder is also the program's working directory, where its files land.
            string folder = Path.Combine(Path.GetTempPath(), "cash-" + Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            return folder;
        }

        public static Process Start(string exe, string folder, string arguments, string ambiente = null, bool readOutput = false)
        {
            // The path is quoted so that a path containing spaces stays a single argument to mono.
            var info = new ProcessStartInfo("mono", "\"" + exe + "\" " + arguments)
            {
                WorkingDirectory = folder,
                UseShellExecute = false,
                RedirectStandardOutput = readOutput,
                RedirectStandardError = readOutput,
            };
            info.Environment["MONO_IOMAP"] = "all";
            // Any ambiente inherited from the test runner is removed, so the program sees one only
            // when a test passes it.
            info.Environment.Remove("ambiente");
            if (ambiente != null)
                info.Environment["ambiente"] = ambiente;
            return Process.Start(info);
        }

        /// <summary>One field of a resultado.json, as text.</summary>
        public static string Field(string json, string name) => JsonDocument.Parse(json).RootElement.GetProperty(name).ToString();

        /// <summary>Runs a program to its end and returns what it printed.</summary>
        public static string Run(string exe, string folder, string arguments)
        {
            using var process = Start(exe, folder, arguments, readOutput: true);
            // Standard output is read to its end first, then standard error, and the two are
            // joined. A program that has not exited within 30 seconds after that raises
            // TimeoutException.
            string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
            if (!process.WaitForExit(30000))
                throw new TimeoutException(exe + " " + arguments);
            return output;
        }
    }
}

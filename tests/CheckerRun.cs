using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using Xunit;

namespace IGI2GameFileIntegrityChecker.Tests
{
    /// <summary>
    /// Runs the built checker as a user does: under mono, from a game folder, with the answers
    /// written to its standard input and its standard output collected as it comes.
    /// </summary>
    internal sealed class CheckerRun : IDisposable
    {
        // tests/bin/<configuration>/<framework>/ lies four folders below the clone.
        public static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));

        private readonly Process process;
        private readonly StringBuilder output = new StringBuilder();

        public static readonly string Program = Path.Combine(Root, "src/bin/Release/net48/IGI2GameFileIntegrityChecker.exe");

        public CheckerRun(string gameFolder, string input, params (string Name, string Value)[] settings)
            : this(Program, gameFolder, input, settings)
        {
        }

        public CheckerRun(string program, string gameFolder, string input, params (string Name, string Value)[] settings)
        {
            var start = new ProcessStartInfo("mono", program)
            {
                WorkingDirectory = gameFolder,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                StandardOutputEncoding = Encoding.UTF8,
            };
            start.Environment["MONO_IOMAP"] = "all";
            foreach (var (name, value) in settings)
                start.Environment[name] = value;

            process = Process.Start(start);
            process.OutputDataReceived += (sender, e) => { lock (output) output.AppendLine(e.Data); };
            process.BeginOutputReadLine();
            process.StandardInput.Write(input);
            process.StandardInput.Close();
        }

        public string Output
        {
            get { lock (output) return output.ToString(); }
        }

        /// <summary>Waits until the output holds the text; fails the test with the output when it doesn't.</summary>
        public void WaitFor(string text, int seconds = 30)
        {
            var deadline = DateTime.Now.AddSeconds(seconds);
            while (!Output.Contains(text))
            {
                Assert.True(DateTime.Now < deadline, $"No \"{text}\" in:\n{Output}");
                Thread.Sleep(100);
            }
        }

        /// <summary>Waits for the program to end by itself and returns all it printed.</summary>
        public string Finish(int seconds = 60)
        {
            Assert.True(process.WaitForExit(seconds * 1000), $"Still running:\n{Output}");
            // Without a time-out it also waits for the last of the redirected output.
            process.WaitForExit();
            return Output;
        }

        /// <summary>A fresh game folder: a copy of stubs/game-files, which scans clean.</summary>
        public static string GameFolder()
        {
            string placeholders = Path.Combine(Root, "stubs/game-files");
            string folder = Path.Combine(Path.GetTempPath(), "igi2-" + Guid.NewGuid().ToString("N"));
            foreach (var file in Directory.GetFiles(placeholders, "*", SearchOption.AllDirectories))
            {
                string target = Path.Combine(folder, Path.GetRelativePath(placeholders, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
            return folder;
        }

        public void Dispose()
        {
            if (!process.HasExited)
                process.Kill(true);
            process.Dispose();
        }
    }
}

/*
 * Runs the built Lintmus.dll as a child dotnet process and checks its console output and exit
 * codes. Start launches it and sends every stdout and stderr line into the shared lines queue. Run
 * waits up to a minute for exit, and Shows polls the collected output for up to 30 seconds. Page
 * writes a temporary HTML file holding a description span and returns its file URI as the Url
 * argument.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace Lintmus.Tests
{
    public class ProgramTests
    {
        /// <summary>
        /// Output callbacks run on other threads, hence the concurrent queue; xUnit builds a new
        /// instance per test, so each test sees only its own child's output.
        /// </summary>
        readonly ConcurrentQueue<string> lines = new ConcurrentQueue<string>();

        static string Page(string summary)
        {
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".html");
            File.WriteAllText(path, "<span class=\"description\">" + summary + "</span>");
            return new Uri(path).AbsoluteUri;
        }

        Process Start(params string[] args)
        {
            var lintmus = Path.Combine(AppContext.BaseDirectory, "Lintmus.dll");
            var info = new ProcessStartInfo("dotnet", args.Prepend(lintmus)) { RedirectStandardOutput = true, RedirectStandardError = true };
            var process = Process.Start(info);
            DataReceivedEventHandler append = (sender, e) => lines.Enqueue(e.Data);
            process.OutputDataReceived += append;
            process.ErrorDataReceived += append;
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            return process;
        }

        int Run(params string[] args)
        {
            var process = Start(args);
            Assert.True(process.WaitForExit(60000));
            return process.ExitCode;
        }

        bool Shows(string text)
        {
            // Joining with newlines lets a multi-line expectation such as "Created
            // sub/spec.js\nTests Passed" match consecutive output lines.
            return SpinWait.SpinUntil(() => string.Join("\n", lines).Contains(text), 30000);
        }

        [Fact]
        public void NoArgumentsPrintsUsage()
        {
            Run();
            Assert.True(Shows("Usage: Lintmus.exe BrowserType Url [PathToWatch]"));
        }

        [Fact]
        public void UnknownBrowserTypeIsRefused()
        {
            Run("XX", "x");
            Assert.True(Shows("Unknown BrowserType - must be FF IE or CH"));
        }

        [Theory]
        [InlineData("CH")]
        [InlineData("FF")]
        [InlineData("IE")]
        public void PassingSpecsExitZero(string browserType)
        {
            Assert.Equal(0, Run(browserType, Page("3 specs, 0 failures in 0.02s")));
            Assert.True(Shows("Tests Passed"));
        }

        [Fact]
        public void FailingSpecsPrintSummaryAndExitOne()
        {
            Assert.Equal(1, Run("CH", Page("10 specs, 10 failures in 0.02s")));
            Assert.True(Shows("10 specs, 10 failures in 0.02s"));
            // A page with no description span also counts as failure.
            Assert.Equal(1, Run("CH", "about:blank"));
        }

        [Fact]
        public void WatchedJsChangeRerunsSpecsUntilCtrlC()
        {
            var folder = Directory.CreateTempSubdirectory().FullName;
            Directory.CreateDirectory(Path.Combine(folder, "sub"));
            var process = Start("CH", Page("3 specs, 0 failures in 0.02s"), folder);
            Assert.True(Shows("Tests Passed"));
            // The pause gives the child time to begin watching before the files appear.
            Thread.Sleep(1000);
            File.WriteAllText(Path.Combine(folder, "notes.txt"), "");
            File.WriteAllText(Path.Combine(folder, "sub", "spec.js"), "");
            Assert.True(Shows("Created sub/spec.js\nTests Passed"));
            // Only the .js change, found in a subfolder, is reported; the .txt file is ignored.
            Assert.DoesNotContain("notes.txt", string.Join("\n", lines));

            // SIGINT stands in for Ctrl+C and needs a Unix kill command.
            Process.Start("kill", "-INT " + process.Id).WaitForExit();
            Assert.True(Shows("Shutting down..."));
            Assert.True(process.WaitForExit(10000));
        }
    }
}

/*
 * Runs the built EnsureProcessExit.exe as a separate process and judges it only by its standard
 * output, plus the child's fate and any event log file it writes. Every test goes through RunApp
 * to start the app. Tests that need a live child start a sleep process, pass its pid and name on
 * the command line, and kill it in a finally block so a failed assertion leaves no stray process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace EnsureProcessExit.Tests
{
    /// <summary>
    /// Each test starts the built EnsureProcessExit.exe with mono, as a user does, on a sleep child
    /// that the test starts and kills afterwards.
    /// </summary>
    public class EnsureProcessExitTests
    {
        /// <summary>
        /// Entries in env are set on top of the inherited environment, and null adds none; the
        /// return value is everything the app wrote to standard output.
        /// </summary>
        private static string RunApp(string args, Dictionary<string, string> env = null)
        {
            var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "EnsureProcessExit.exe");
            // Quoting the exe path keeps it a single mono argument even if the build folder
            // contains spaces.
            var info = new ProcessStartInfo("mono", "\"" + exe + "\" " + args)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            };
            foreach (var pair in env ?? new Dictionary<string, string>())
            {
                info.EnvironmentVariables[pair.Key] = pair.Value;
            }
            using (var app = Process.Start(info))
            {
                // Reading starts before the wait, because an app whose output fills the pipe while
                // nobody reads it could block and never exit.
                var output = app.StandardOutput.ReadToEndAsync();
                // A 60 second cap turns a hung app into a failed test instead of a hung test run.
                Assert.True(app.WaitForExit(60000), "EnsureProcessExit did not exit");
                return output.Result;
            }
        }

        private static Process StartSleep(int seconds)
        {
            return Process.Start(new ProcessStartInfo("sleep", seconds.ToString()) { UseShellExecute = false });
        }

        private static void KillQuietly(Process child)
        {
            // Kill throws InvalidOperationException for a child that has already exited, so
            // cleanup stays silent and cannot hide the real assertion failure.
            try { child.Kill(); } catch (InvalidOperationException) { }
        }

        private static Dictionary<string, string> WindowEnv()
        {
            // Mono's trace output is sent to the console, so trace lines such as "StatusForm
            // shown" appear in the captured output.
            return new Dictionary<string, string> { { "MONO_TRACE_LISTENER", "Console.Out" } };
        }

        [Fact]
        public void HelpAndMissingPidPrintUsage()
        {
            Assert.Contains("-pid <process id>       Process id", RunApp("-help"));
            // No -pid is given, so the app is expected to print usage just as it does for -help.
            Assert.Contains("-pid <process id>       Process id", RunApp("-name sleep -sec 5"));
        }

        [Fact]
        public void ProcessEndingInTimeIsReportedClean()
        {
            // A 1 second sleep under a 20 second limit ends well within the limit.
            var child = StartSleep(1);
            try
            {
                var output = RunApp(string.Format("-pid {0} -name sleep -sec 20", child.Id));
                Assert.Contains(child.Id + " - sleep exited cleanly in", output);
                Assert.DoesNotContain("forcing termination", output);
            }
            finally { KillQuietly(child); }
        }

        [Fact]
        public void ProcessStillRunningIsKilledAndLogged()
        {
            // A unique folder per run lets Assert.Single count only this run's log entry.
            var logFolder = Path.Combine(Path.GetTempPath(), "epe-log-" + Guid.NewGuid().ToString("N"));
            var child = StartSleep(60);
            try
            {
                // With a local: path, Mono's EventLog writes each entry as a file under that path,
                // with an Application subfolder for this log.
                var env = new Dictionary<string, string> { { "MONO_EVENTLOG_TYPE", "local:" + logFolder } };
                var output = RunApp(string.Format("-pid {0} -name sleep -sec 1", child.Id), env);
                var message = string.Format("Process #{0} - sleep did not exit within 1 seconds, forcing termination now", child.Id);
                Assert.Contains(message, output);
                Assert.True(child.WaitForExit(5000), "child was not killed");
                var entry = File.ReadAllText(Assert.Single(Directory.GetFiles(Path.Combine(logFolder, "Application"))));
                Assert.Contains("Source: EnsureProcessExitApp", entry);
                // The entry type is compared by its integer value because that is the form the
                // assertion expects in the file.
                Assert.Contains("EntryType: " + (int)EventLogEntryType.Warning, entry);
                Assert.Contains(message, entry);
            }
            finally
            {
                KillQuietly(child);
                if (Directory.Exists(logFolder)) { Directory.Delete(logFolder, true); }
            }

            // A log that can't be written (its folder is a file) must not keep the process alive.
            var logFile = Path.GetTempFileName();
            child = StartSleep(60);
            try
            {
                // The path is an existing file, so the log folder under it cannot be created.
                var env = new Dictionary<string, string> { { "MONO_EVENTLOG_TYPE", "local:" + logFile } };
                var output = RunApp(string.Format("-pid {0} -name sleep -sec 1 -show", child.Id), env);
                Assert.Contains("writing to the event log", output);
                Assert.True(child.WaitForExit(5000), "child was not killed when the log failed");
            }
            finally
            {
                KillQuietly(child);
                File.Delete(logFile);
            }
        }

        [Fact]
        public void ProcessAlreadyGoneIsReported()
        {
            // The wait guarantees the pid is gone before the app looks it up.
            var child = StartSleep(0);
            child.WaitForExit();
            var output = RunApp(string.Format("-pid {0} -name sleep", child.Id));
            Assert.Contains(string.Format("'{0} - sleep', it has already exited", child.Id), output);
        }

        [Fact]
        public void NameMismatchLeavesProcessRunning()
        {
            var child = StartSleep(60);
            try
            {
                var output = RunApp(string.Format("-pid {0} -name notsleep -sec 1", child.Id));
                Assert.Contains("Process mismatch", output);
                // The app must leave a process whose name does not match, so the child has to
                // still be running.
                Assert.False(child.HasExited);
            }
            finally { KillQuietly(child); }
        }

        [Fact]
        public void ShowOpensWindowAndClosesAfterResult()
        {
            var child = StartSleep(1);
            try
            {
                var watch = Stopwatch.StartNew();
                var output = RunApp(string.Format("-pid {0} -name sleep -sec 20 -show", child.Id), WindowEnv());
                Assert.Contains("StatusForm shown", output);
                Assert.Contains(child.Id + " - sleep exited cleanly in", output);
                // The child ends after about 1 second, so at least 5 seconds in total means the
                // window stayed open after the result.
                Assert.True(watch.Elapsed.TotalSeconds >= 5, "result was not kept on screen");
            }
            finally { KillQuietly(child); }
        }

        [Fact]
        public void DebugWaitsBeforeLookingUpProcess()
        {
            // The child ends during the debug wait, so the lookup that follows finds it gone.
            var child = StartSleep(1);
            try
            {
                var output = RunApp(string.Format("-pid {0} -name sleep -sec 20 -debug 4", child.Id), WindowEnv());
                // No -show is passed, so the window here comes from -debug alone.
                Assert.Contains("StatusForm shown", output);
                Assert.Contains("it has already exited", output);
            }
            finally { KillQuietly(child); }
        }
    }
}

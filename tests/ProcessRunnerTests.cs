using QBAT.Utils.ProcessMgmt;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using Xunit;

namespace QBAT.Tests
{
    public class ProcessRunnerTests
    {
        [Fact]
        public void ExecuteSyncReturnsTheOutputAndExitCode()
        {
            ProcessOutput result = ProcessRunner.ExecuteSync(new ProcessStartInfo("sh", "-c \"echo hello; exit 3\""), 10000);

            Assert.Equal("hello" + Environment.NewLine, result.StandardOutput);
            Assert.Equal(3, result.ExitCode);
            Assert.False(result.TimedOut);
        }

        [Fact]
        public void ExecuteSyncKillsAProcessAtItsTimeLimit()
        {
            ProcessOutput result = ProcessRunner.ExecuteSync(new ProcessStartInfo("sleep", "30"), 500);

            Assert.True(result.TimedOut);
            Assert.Equal(TimeSpan.FromMilliseconds(500), result.ExecutionTime);
        }

        [Fact]
        public void ShellCommandKillsAProcessAtItsTimeLimit()
        {
            ProcessResults result = ProcessRunner.ShellCommand(new ProcessStartInfo("sleep", "30"), 500);

            Assert.True(result.TimedOut);
            Assert.Equal(TimeSpan.FromMilliseconds(500), result.ExecutionTime);
        }

        [Fact]
        public void StartAsyncInInteractiveModePassesInputAndRaisesOutputLines()
        {
            List<string> lines = new List<string>();
            // The sleep keeps the process running until WaitForExit waits: it returns false at once
            // for a process that has already exited.
            ProcessRunner runner = new ProcessRunner(new ProcessStartInfo("sh", "-c \"read line; echo got $line; sleep 1\""), true);
            runner.OnOutputLine += (object sender, DataReceivedEventArgs e) => lines.Add(e.Data);

            runner.StartAsync();
            runner.WriteLine("ping");

            Assert.True(runner.WaitForExit(10000));
            Assert.Contains("got ping", lines);
        }

        [Fact]
        public void StartAsyncAgainReportsOnlyTheNewRun()
        {
            // Each run exits with the code it reads, a second after reading it.
            ProcessRunner runner = new ProcessRunner(new ProcessStartInfo("sh", "-c \"read code; sleep 1; exit $code\""), true);

            // Started again before the first run's Exited handler (2 s after its exit) has run.
            runner.StartAsync();
            runner.WriteLine("3");
            Thread.Sleep(1500);
            runner.StartAsync();
            Thread.Sleep(2000);
            Assert.True(runner.IsRunning);
            runner.WriteLine("5");
            Assert.True(runner.WaitForExit(10000));
            Assert.Equal(5, runner.Result.ExitCode);

            // Started again after a run that nobody waited for has ended.
            runner.StartAsync();
            runner.WriteLine("7");
            Thread.Sleep(3500);
            runner.StartAsync();
            runner.WriteLine("9");
            Assert.True(runner.WaitForExit(10000));
            Assert.Equal(9, runner.Result.ExitCode);
        }
    }
}

using QBAT.Utils.ProcessMgmt;
using System;
using System.Collections.Generic;
using System.Diagnostics;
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
    }
}

using System;
using System.Diagnostics;
using System.Text;
using System.Threading;

namespace QBAT.Utils.ProcessMgmt
{
    public class ProcessResults
    {
        public int ExitCode { get; set; }
        public bool TimedOut { get; set; }
        public TimeSpan ExecutionTime { get; set; }
    }

    public class ProcessOutput : ProcessResults
    {
        public string StandardOutput { get; set; }
        public string StandardError { get; set; }
    }

    /// <summary>
    /// Runs a Process asynchronously with optional line events, stdin and an exit signal. The
    /// static helpers instead run a process to completion.
    /// </summary>
    public class ProcessRunner
    {
        private readonly ProcessStartInfo startInfo;
        private AutoResetEvent doneEvent = new AutoResetEvent(false);
        private Process p;
        private ProcessResults result;
        /// <summary>
        /// One object is shared by the Exited handler and WaitForExit. StartAsync replaces it on
        /// each run.
        /// </summary>
        public ProcessResults Result {
            get
            {
                return IsRunning ? null : result;
            }
            private set
            {
                result = value;
            }
        }   // If the process is running, the result is null. Once finished, returns the result.
        public event DataReceivedEventHandler OnOutputLine;
        public event DataReceivedEventHandler OnErrorLine;

        /// <summary>
        /// The passed ProcessStartInfo is changed in place. Interactive mode needs stdin
        /// redirection, and redirection requires UseShellExecute to be false.
        /// </summary>
        public ProcessRunner(ProcessStartInfo startInfo, bool interactive = false)
        {
            // Allow sending input if the process is interactive
            if (interactive)
            {
                startInfo.RedirectStandardInput = true;
            }

            // Force UseShellExecute to FALSE when interactive is true
            if (interactive)
            {
                startInfo.UseShellExecute = false;
            }
            
            this.startInfo = startInfo;
            this.Result = new ProcessResults();
        }

        public bool IsRunning
        {
            get
            {
                if (p == null)
                {
                    return false;
                }
                // Any failure to query the process, such as after disposal, counts as not running.
                try
                {
                    return !p.HasExited;
                }
                catch
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Changes processInfo in place. After the wait it pauses 2.5 s so the async readers finish
        /// appending. On timeout the process is killed, and ExecutionTime reports timeoutMs instead
        /// of the real run time.
        /// </summary>
        public static ProcessOutput ExecuteSync(ProcessStartInfo processInfo, int timeoutMs = int.MaxValue)
        {
            // Override any incorrect settings to allow reading STDOUT, STDERR and be better responsive to timeout
            processInfo.CreateNoWindow = true;
            processInfo.UseShellExecute = false;
            processInfo.RedirectStandardError = true;
            processInfo.RedirectStandardOutput = true;

            // Run the process
            Process process = new Process();
            StringBuilder stdOut = new StringBuilder();
            StringBuilder stdErr = new StringBuilder();
            process.StartInfo = processInfo;
            process.OutputDataReceived += (sender, e) => { if (e.Data != null) stdOut.AppendLine(e.Data); };
            process.ErrorDataReceived += (sender, e) => { if (e.Data != null) stdErr.AppendLine(e.Data); };

            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();

            // Handle the timeout
            bool success = process.WaitForExit(timeoutMs);
            
            // Dump the rest of STDOUT and STDERR
            Thread.Sleep(2500);

            // Handle a timeout
            if (!success)
            {
                process.Kill();
                process.WaitForExit();
            }

            ProcessOutput result = new ProcessOutput() { StandardOutput = stdOut.ToString(), StandardError = stdErr.ToString(), ExitCode = process.ExitCode, TimedOut = !success, ExecutionTime = success ? process.ExitTime - process.StartTime : new TimeSpan(0, 0, 0, 0, timeoutMs) };

            process.Dispose();
            return result;
        }

        /// <summary>
        /// Runs through the shell, so output cannot be captured. Settings that conflict with shell
        /// execution are switched off.
        /// </summary>
        public static ProcessResults ShellCommand(ProcessStartInfo processInfo, int timeoutMs = int.MaxValue)
        {
            // Disable any options that are not valid and will prevent the process from starting
            processInfo.CreateNoWindow = false;
            processInfo.UseShellExecute = true;
            processInfo.RedirectStandardError = false;
            processInfo.RedirectStandardOutput = false;

            // Run the process
            Process process = new Process();
            process.StartInfo = processInfo;
            process.Start();

            // Handle the timeout
            bool success = process.WaitForExit(timeoutMs);
            if (!success)
            {
                process.Kill();
                process.WaitForExit();
            }

            ProcessResults result = new ProcessResults { ExitCode = process.ExitCode, TimedOut = !success, ExecutionTime = success ? process.ExitTime - process.StartTime : new TimeSpan(0, 0, 0, 0, timeoutMs) };
            process.Dispose();
            return result;
        }

        /// <summary>
        /// Events are registered before Start because RegisterProcessEvents sets redirection flags
        /// that must be in startInfo before the process launches.
        /// </summary>
        public void StartAsync()
        {
            if (IsRunning)
            {
                throw new InvalidOperationException("This process is already active. Cannot start it again.");
            }
            Result = new ProcessResults();
            // Clears a signal left by an earlier run that nobody waited for.
            doneEvent.Reset();
            p = new Process();
            RegisterProcessEvents();
            p.StartInfo = startInfo;
            p.Start();
            RedirectProcessOutput();
        }

        private void RegisterProcessEvents()
        {
            if (IsRunning)
            {
                return;
            }

            p.EnableRaisingEvents = true;
            // Handlers must be attached before StartAsync to take effect. The redirection flags
            // then stay set in startInfo for later runs.
            if (OnOutputLine != null)
            {
                startInfo.UseShellExecute = false;
                startInfo.CreateNoWindow = true;
                startInfo.RedirectStandardOutput = true;
                p.OutputDataReceived += OnOutputLine;
            }

            if (OnErrorLine != null)
            {
                startInfo.UseShellExecute = false;
                startInfo.CreateNoWindow = true;
                startInfo.RedirectStandardError = true;
                p.ErrorDataReceived += OnErrorLine;
            }

            // Runs on another thread after exit. It waits 2 s for buffered lines, records the
            // result and disposes the process, then signals doneEvent so WaitForExit returns.
            // It keeps to its own run's process and result, as StartAsync may already have begun
            // the next run.
            Process process = p;
            ProcessResults runResult = this.result;
            p.Exited += (sender, e) =>
            {
                // Make sure no output remains buffered that has yet to be reported
                Thread.Sleep(2000);

                runResult.ExitCode = process.ExitCode;
                runResult.ExecutionTime = process.ExitTime - process.StartTime;

                // Cleanup
                process.Dispose();
                if (p == process)
                {
                    p = null;
                    doneEvent.Set();  // Move on to any other tasks waiting for this process to finish executing
                }
            };
        }

        private void RedirectProcessOutput()
        {
            if (!IsRunning)
            {
                return;
            }

            // BeginOutputReadLine and BeginErrorReadLine throw unless the matching stream was
            // redirected, hence these checks.
            if (!startInfo.UseShellExecute)
            {
                if (startInfo.RedirectStandardOutput)
                {
                    p.BeginOutputReadLine();
                }

                if (startInfo.RedirectStandardError)
                {
                    p.BeginErrorReadLine();
                }
            }
        }

        public void WriteLine(string value)
        {
            if (!startInfo.RedirectStandardInput)
            {
                throw new InvalidOperationException("This process is not interactive. Set interactive=true in the constructor to enable sending data to thisprocess during execution.");
            }
            if (!IsRunning)
            {
                return;
            }

            p.StandardInput.WriteLine(value);
        }

        /// <summary>
        /// Returns false at once when nothing is running, so false does not always mean a timeout.
        /// </summary>
        public bool WaitForExit(int timeoutMs = int.MaxValue)
        {
            if (!IsRunning)
            {
                return false;
            }

            // The field, not Result: Result is null while the process runs.
            this.result.TimedOut = !doneEvent.WaitOne(timeoutMs);
            return !this.result.TimedOut;
        }

        /// <summary>
        /// With brutalKill, a throwing Kill is retried up to 10 times, 1 s apart; otherwise it is
        /// tried once.
        /// </summary>
        public bool Kill(bool brutalKill = false)
        {
            if (!IsRunning)
            {
                return false;
            }

            int attempts = brutalKill ? 10 : 1;
            for (int i = 1; i <= attempts; i++)
            {
                try
                {
                    p.Kill();
                    return true;
                }
                catch (Exception)
                {
                    Thread.Sleep(1000);
                }
            }
            return false;
        }
    }
}

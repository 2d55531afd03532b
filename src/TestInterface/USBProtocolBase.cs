using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;

namespace QBAT.TestInterface
{
    /// <summary>
    /// One line for the host: the window it goes to, its result key and its text.
    /// </summary>
    public class ProtocolLogArgs : EventArgs
    {
        /// <summary>
        /// Creates the arguments for one logged line.
        /// </summary>
        public ProtocolLogArgs(string logType, string key, string message)
        {
            this.LogType = logType;
            this.Key = key;
            this.Message = message;
        }

        /// <summary>
        /// The host window the line goes to.
        /// </summary>
        public string LogType { get; }

        /// <summary>
        /// The test-result key; the test name for a test's output lines.
        /// </summary>
        public string Key { get; }

        /// <summary>
        /// The line itself.
        /// </summary>
        public string Message { get; }
    }

    /// <summary>
    /// Line-based conversation with a loader over a serial port. The shared logic lives here; a
    /// protocol supplies only its wire strings.
    /// </summary>
    public abstract class USBProtocolBase
    {
        private const string logType = "USB";
        private const int baud = 115200;
        private const int testListTimeoutMs = 2000;
        private SerialPort port;

        /// <summary>
        /// Raised for every line sent ("[TX] ...") and received ("[RX] ...").
        /// </summary>
        public event EventHandler<ProtocolLogArgs> OnLogMessage;

        /// <summary>
        /// Raised for each output line of a running test, with the test name as Key.
        /// </summary>
        public event EventHandler<ProtocolLogArgs> OnTestResultLog;

        /// <summary>
        /// True while the serial port is open.
        /// </summary>
        public bool IsConnected
        {
            get
            {
                return this.port != null && this.port.IsOpen;
            }
        }

        /// <summary>
        /// The command that asks the loader for its tests.
        /// </summary>
        protected abstract string ListTestsCommand { get; }

        /// <summary>
        /// The text around the space-separated test names in the reply to ListTestsCommand.
        /// </summary>
        protected abstract string TestListPrefix { get; }

        protected abstract string TestListSuffix { get; }

        /// <summary>
        /// The lines that end a test's output.
        /// </summary>
        protected abstract string PassLine { get; }

        protected abstract string FailLine { get; }

        /// <summary>
        /// The command that starts a test.
        /// </summary>
        protected abstract string RunTestCommand(string testName, string arguments);

        /// <summary>
        /// Opens the port at 115200 8N1 with "\n" as the line end.
        /// </summary>
        public void OpenSerialPort(string portName)
        {
            // A port still open from an earlier call would keep the device locked.
            this.CloseSerialPort();
            this.port = new SerialPort(portName, baud, Parity.None, 8, StopBits.One);
            this.port.NewLine = "\n";
            this.port.Open();
        }

        /// <summary>
        /// Closes the port if one was opened; safe to call more than once.
        /// </summary>
        public void CloseSerialPort()
        {
            if (this.port != null)
            {
                this.port.Close();
                this.port = null;
            }
        }

        /// <summary>
        /// Drops whatever is pending in both directions.
        /// </summary>
        public void ResetToIdle()
        {
            this.OpenPort.DiscardInBuffer();
            this.OpenPort.DiscardOutBuffer();
        }

        /// <summary>
        /// Writes one line.
        /// </summary>
        public void SendCommand(string command)
        {
            this.Log("[TX] " + command);
            this.OpenPort.WriteLine(command);
        }

        /// <summary>
        /// Reads one line without its trailing '\r'. -1 waits without limit; otherwise a
        /// TimeoutException is thrown when no line arrives within timeoutMs.
        /// </summary>
        public string GetResponse(int timeoutMs)
        {
            this.OpenPort.ReadTimeout = timeoutMs < 0 ? SerialPort.InfiniteTimeout : timeoutMs;
            string line = this.OpenPort.ReadLine().TrimEnd('\r');
            this.Log("[RX] " + line);
            return line;
        }

        /// <summary>
        /// Asks the loader for the names of the tests it can run.
        /// </summary>
        public string[] GetSupportedTests()
        {
            this.SendCommand(this.ListTestsCommand);
            string response = this.GetResponse(testListTimeoutMs);
            if (response.Length < this.TestListPrefix.Length + this.TestListSuffix.Length ||
                !response.StartsWith(this.TestListPrefix, StringComparison.Ordinal) ||
                !response.EndsWith(this.TestListSuffix, StringComparison.Ordinal))
            {
                throw new InvalidDataException("Unexpected reply to \"" + this.ListTestsCommand + "\": " + response);
            }

            string names = response.Substring(this.TestListPrefix.Length, response.Length - this.TestListPrefix.Length - this.TestListSuffix.Length);
            return names.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// Starts a test and reports its output lines until the pass or fail line. timeoutMs limits
        /// the whole test (-1 for no limit); a TimeoutException is thrown when it runs out.
        /// </summary>
        public QBATTestResult RunTest(string testName, string arguments, int timeoutMs)
        {
            this.SendCommand(this.RunTestCommand(testName, arguments));
            Stopwatch elapsed = Stopwatch.StartNew();
            while (true)
            {
                int remainingMs = -1;
                if (timeoutMs >= 0)
                {
                    remainingMs = timeoutMs - (int)elapsed.ElapsedMilliseconds;
                    if (remainingMs <= 0)
                    {
                        throw new TimeoutException(testName + " did not finish within " + timeoutMs + " ms.");
                    }
                }

                string line = this.GetResponse(remainingMs);
                if (line == this.PassLine)
                {
                    return QBATTestResult.Passed;
                }
                if (line == this.FailLine)
                {
                    return QBATTestResult.Failed;
                }
                this.OnTestResultLog?.Invoke(this, new ProtocolLogArgs(logType, testName, line));
            }
        }

        // Every use of the port other than opening and closing goes through here.
        private SerialPort OpenPort
        {
            get
            {
                if (!this.IsConnected)
                {
                    throw new InvalidOperationException("The serial port is not open.");
                }
                return this.port;
            }
        }

        private void Log(string message)
        {
            this.OnLogMessage?.Invoke(this, new ProtocolLogArgs(logType, "", message));
        }
    }
}

using QBAT.Utils.Env;
using QC.QTMDotNetKernelInterface.Environment;
using System;
using System.IO.Ports;
using System.Linq;
using System.Text;

namespace QBAT.TestInterface
{
    /// <summary>
    /// Checks the target's UART loopback through the UART adapter's serial port on the PC.
    /// </summary>
    public class UARTDeviceManagement : IQSPREnvUtils
    {
        private const int baud = 115200;
        private const int readTimeoutMs = 2000;
        private const string pattern = "QBAT UART LOOP 0123456789 ABCDEF\r\n";

        /// <summary>
        /// Takes the host environment that outcomes are logged to.
        /// </summary>
        public UARTDeviceManagement(QSPREnvironment env)
        {
            this.Env = env;
        }

        /// <summary>
        /// The host environment.
        /// </summary>
        public QSPREnvironment Env { get; }

        /// <summary>
        /// Writes a known pattern to the adapter's port and reads it back through the halted
        /// target's loopback. Throws SetupException unless exactly one serial port exists, and
        /// QBATTestException when the echo differs or times out.
        /// </summary>
        public void UARTLoopTest()
        {
            string portName = this.FindPort();
            this.DebugLog("UART loop test on " + portName + "...");

            byte[] sent = Encoding.ASCII.GetBytes(pattern);
            byte[] received = new byte[sent.Length];
            using (SerialPort port = new SerialPort(portName, baud, Parity.None, 8, StopBits.One))
            {
                port.ReadTimeout = readTimeoutMs;
                port.WriteTimeout = readTimeoutMs;
                port.Open();
                port.DiscardInBuffer();
                port.Write(sent, 0, sent.Length);

                // The echo may arrive in pieces; each Read waits up to the timeout for the next.
                int count = 0;
                try
                {
                    while (count < received.Length)
                    {
                        count += port.Read(received, count, received.Length - count);
                    }
                }
                catch (TimeoutException)
                {
                    this.DebugLog("UART loop test failed: only " + count + " of " + sent.Length + " bytes came back on " + portName + " (read timeout " + readTimeoutMs + " ms).");
                    throw new QBATTestException("UART loop test timed out on " + portName + ".");
                }
            }

            if (!received.SequenceEqual(sent))
            {
                this.DebugLog("UART loop test failed: sent \"" + pattern.Trim() + "\", received \"" + Encoding.ASCII.GetString(received).Trim() + "\".");
                throw new QBATTestException("UART loop test failed on " + portName + ": the data read back differs from the data sent.");
            }

            this.DebugLog("UART loop test passed on " + portName + ".");
        }

        /// <summary>
        /// Returns the only serial port on the PC, the UART adapter's.
        /// </summary>
        private string FindPort()
        {
            string[] ports = SerialPort.GetPortNames();
            this.DebugLog("Serial ports found: " + string.Join(", ", ports));

            if (ports.Length > 1)
            {
                throw new SetupException("There were multiple serial ports found.\n 1) Please disconnect every serial device except the UART adapter wired to the target.\n 2) Check that only one UART adapter is connected to this PC.");
            }

            if (ports.Length == 0)
            {
                throw new SetupException("Failed to auto-detect the UART adapter.\n 1) Check the UART adapter is connected over USB and its driver is installed.\n 2) Check the adapter is wired to the target's UART.");
            }

            return ports[0];
        }
    }
}

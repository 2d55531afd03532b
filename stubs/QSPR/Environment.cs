// Stand-in for the host test program's environment (QSPR): its debug windows and its stop/abort
// flag. Each window is a line prefix on the console.
using QC.QTMDotNetKernelInterface.Defines;
using System.IO;

namespace QC.QTMDotNetKernelInterface.Environment
{
    /// <summary>
    /// What the host hands a plug-in test class.
    /// </summary>
    public class QSPREnvironment
    {
        public QSPREnvironment(TextWriter output)
        {
            this.DebugMessage = new DebugMessage(output);
            this.QTMInfo = new QTMInfo();
        }

        public DebugMessage DebugMessage { get; }

        public QTMInfo QTMInfo { get; }
    }
}

namespace QC.QTMDotNetKernelInterface.Defines
{
    /// <summary>
    /// The host's named debug windows.
    /// </summary>
    public class DebugMessage
    {
        private readonly TextWriter output;

        public DebugMessage(TextWriter output)
        {
            // Plug-ins write from their own threads too (e.g. a terminal pipe).
            this.output = TextWriter.Synchronized(output);
        }

        /// <summary>
        /// Writes text to the named window, as "[window] text".
        /// </summary>
        public void Write(string window, string text)
        {
            this.output.WriteLine("[" + window + "] " + text);
        }

        /// <summary>
        /// Brings the named window to the front.
        /// </summary>
        public void SetDebugWindowInFocus(string window)
        {
            this.Write(window, "(in focus)");
        }
    }

    /// <summary>
    /// What the host tells a running test.
    /// </summary>
    public class QTMInfo
    {
        /// <summary>
        /// Set once the operator asks to stop or abort.
        /// </summary>
        public bool CheckForAnyStopAbortMsg { get; set; }
    }
}

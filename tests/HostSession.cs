using QBAT.TestInterface;
using QC.QTMDotNetKernelInterface;
using QC.QTMDotNetKernelInterface.Environment;
using QC.QTMInterface;
using System.IO;
using Xunit;

// The T32 tests share ports, pipe names and C:\Temp\QBAT.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QBAT.Tests
{
    /// <summary>
    /// Drives the plug-in as the host does: its defaults applied, then "Name=Value" parameters
    /// and test calls in order, everything the host windows show kept in Output.
    /// </summary>
    internal class HostSession
    {
        private readonly StringWriter output = new StringWriter();
        private readonly QSPRTest plugIn;

        public HostSession(params string[] parameters)
        {
            this.plugIn = Program.CreateTest(typeof(QSPRExport).Assembly, new QSPREnvironment(this.output));
            this.Set(parameters);
        }

        public string Output
        {
            get { return this.output.ToString(); }
        }

        public TestResult Run(string test, params string[] parameters)
        {
            this.Set(parameters);
            return Program.RunTest(this.plugIn, test);
        }

        private void Set(string[] parameters)
        {
            foreach (string parameter in parameters)
            {
                int equals = parameter.IndexOf('=');
                Program.SetParameter(this.plugIn, parameter.Substring(0, equals), parameter.Substring(equals + 1));
            }
        }
    }
}

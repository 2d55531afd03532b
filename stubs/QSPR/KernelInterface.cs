// Stand-in for the host test program's .NET kernel interface (QSPR): only the types and members
// the plug-in uses.
using QC.QTMDotNetKernelInterface.Environment;
using System;

namespace QC.QTMDotNetKernelInterface
{
    /// <summary>
    /// Base of every plug-in test class the host loads.
    /// </summary>
    public abstract class QSPRTest
    {
        protected QSPRTest(QSPREnvironment env)
        {
            this.Env = env;
        }

        /// <summary>
        /// The host environment the tests write to.
        /// </summary>
        protected QSPREnvironment Env { get; }
    }

    /// <summary>
    /// Marks a method the host can call as a test.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class QTMTestAttribute : Attribute
    {
        public string Description { get; set; }
    }

    /// <summary>
    /// Marks a property the host sets before a test. The host gives it DefaultValue first.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class QTMParameterAttribute : Attribute
    {
        public QTMParameterAttribute(ParameterIOType ioType)
        {
            this.IOType = ioType;
        }

        public ParameterIOType IOType { get; }
        public string Description { get; set; }
        public string TestList { get; set; }
        public string ParentName { get; set; }
        /// <summary>
        /// As text; an unset default is an empty field.
        /// </summary>
        public string DefaultValue { get; set; } = "";
        public DisplayHints DisplayHint { get; set; }
        public string UnitOfMeasure { get; set; }
        public string ArgumentName { get; set; }
    }

    public enum ParameterIOType
    {
        Input,
    }

    public enum DisplayHints
    {
        None,
        FilePath,
    }
}

namespace QC.QTMInterface
{
    public enum TestResult
    {
        Passed,
        Failed,
        Inconclusive,
        Error,
    }
}

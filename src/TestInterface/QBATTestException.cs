using System;

namespace QBAT.TestInterface
{
    /// <summary>
    /// The general exception type to return with a failure reason.
    /// </summary>
    public class QBATTestException : Exception
    {
        public QBATTestException(string msg) : base(msg)
        {

        }
        /// <summary>
        /// Keeps the original exception as InnerException. Wrap logs e.ToString(), which includes
        /// it.
        /// </summary>
        public QBATTestException(string msg, Exception inner) : base(msg, inner)
        {

        }
    }

    /// <summary>
    /// An exception type to return when something internal as gone wrong.
    /// This does NOT necessarily return "Failed" to the user - such as a timeout error.
    /// </summary>
    public class DeveloperException : QBATTestException
    {
        /// <summary>
        /// If one of these reaches Wrap, it is reported as Failed like any other exception.
        /// </summary>
        public DeveloperException(string msg) : base(msg)
        {

        }
        public DeveloperException(string msg, Exception inner) : base(msg, inner)
        {
        }
    }

    /// <summary>
    /// An exception to return when the setup has been done incorrectly.
    /// This does NOT return "Failed" to the user - such as to indicate the status pin checked was not high.
    /// </summary>
    public class SetupException : QBATTestException
    {
        /// <summary>
        /// If one of these reaches Wrap, it is reported as Failed like any other exception.
        /// </summary>
        public SetupException(string msg) : base(msg)
        {

        }
        public SetupException(string msg, Exception inner) : base(msg, inner)
        {
        }
    }
}

namespace QBAT.TestInterface
{
    /// <summary>
    /// The plain-line protocol of loaders that answer no version.
    /// </summary>
    public class Protocol0 : USBProtocolBase
    {
        protected override string ListTestsCommand
        {
            get { return "tests"; }
        }

        // The reply is the bare list of names.
        protected override string TestListPrefix
        {
            get { return ""; }
        }

        protected override string TestListSuffix
        {
            get { return ""; }
        }

        protected override string PassLine
        {
            get { return "PASS"; }
        }

        protected override string FailLine
        {
            get { return "FAIL"; }
        }

        protected override string RunTestCommand(string testName, string arguments)
        {
            // No trailing space when the test takes no arguments.
            return string.IsNullOrEmpty(arguments) ? "run " + testName : "run " + testName + " " + arguments;
        }
    }
}

/*
 * Supplies the XML-style wire strings to USBProtocolBase, which sends these commands and matches
 * whole reply lines against them.
 */
namespace QBAT.TestInterface
{
    /// <summary>
    /// The XML-style protocol of loaders that answer &lt;get version="sw"/&gt; with
    /// &lt;resp version="1.0"/&gt;.
    /// </summary>
    public class Protocol1 : USBProtocolBase
    {
        protected override string ListTestsCommand
        {
            get { return "<get tests=\"\"/>"; }
        }

        protected override string TestListPrefix
        {
            // A reply such as <resp tests="a b"/> loses this prefix and the suffix below, then
            // splits on spaces into a and b.
            get { return "<resp tests=\""; }
        }

        protected override string TestListSuffix
        {
            get { return "\"/>"; }
        }

        protected override string PassLine
        {
            // The base compares each received line to this with ==, so the whole line must match.
            get { return "<resp result=\"pass\"/>"; }
        }

        protected override string FailLine
        {
            get { return "<resp result=\"fail\"/>"; }
        }

        protected override string RunTestCommand(string testName, string arguments)
        {
            // The args attribute is always written, so ("t1", "") gives <run test="t1" args=""/>.
            return "<run test=\"" + testName + "\" args=\"" + arguments + "\"/>";
        }
    }
}

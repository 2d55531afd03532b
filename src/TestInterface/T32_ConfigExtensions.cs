using System.Text;

namespace QBAT.TestInterface
{
    /// <summary>
    /// What a T32 configuration means to one running Trace32 instance.
    /// </summary>
    public static class T32_ConfigExtensions
    {
        /// <summary>
        /// Names the Trace32 instance on this port: its config file, terminal pipe and log window.
        /// </summary>
        public static string ID(this T32_Config config)
        {
            return "T32_" + config.Port;
        }

        /// <summary>
        /// The Trace32 config file (-c) for this configuration.
        /// </summary>
        public static string ToT32FileString(this T32_Config config)
        {
            StringBuilder file = new StringBuilder();
            file.AppendLine("OS=");
            file.AppendLine("ID=" + config.ID());
            file.AppendLine();
            file.AppendLine("PBI=");
            file.AppendLine(config.PodType.ToString());
            file.AppendLine("NODE=" + config.Node);
            file.AppendLine("CORE=" + config.CoreID);
            file.AppendLine();
            file.AppendLine("RCL=NETASSIST");
            file.AppendLine("PACKLEN=" + config.PacketLen);
            file.AppendLine("PORT=" + config.Port);
            return file.ToString();
        }
    }
}

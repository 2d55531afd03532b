// Stand-in for the host test program (QSPR): loads a plug-in, sets its parameters and calls its
// tests in the order given on the command line.
using QC.QTMDotNetKernelInterface.Environment;
using QC.QTMInterface;
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace QC.QTMDotNetKernelInterface
{
    /// <summary>
    /// mono QSPR.exe &lt;plug-in.dll&gt; [Name=Value | TestName]...
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            QSPREnvironment env = new QSPREnvironment(Console.Out);
            Console.CancelKeyPress += (object sender, ConsoleCancelEventArgs e) =>
            {
                e.Cancel = true;
                env.QTMInfo.CheckForAnyStopAbortMsg = true;
            };

            QSPRTest test = CreateTest(Assembly.LoadFrom(args[0]), env);
            bool allPassed = true;
            foreach (string arg in args.Skip(1))
            {
                int equals = arg.IndexOf('=');
                if (equals > 0)
                {
                    SetParameter(test, arg.Substring(0, equals), arg.Substring(equals + 1));
                }
                else
                {
                    TestResult result = RunTest(test, arg);
                    Console.WriteLine(arg + ": " + result);
                    allPassed &= result == TestResult.Passed;
                }
            }
            return allPassed ? 0 : 1;
        }

        /// <summary>
        /// Creates the plug-in's test class and gives every parameter its default.
        /// </summary>
        public static QSPRTest CreateTest(Assembly plugIn, QSPREnvironment env)
        {
            Type type = plugIn.GetTypes().First(t => t.IsSubclassOf(typeof(QSPRTest)) && !t.IsAbstract);
            QSPRTest test = (QSPRTest)Activator.CreateInstance(type, env);
            foreach (PropertyInfo property in type.GetProperties())
            {
                QTMParameterAttribute parameter = property.GetCustomAttribute<QTMParameterAttribute>();
                if (parameter != null)
                {
                    SetParameter(test, property.Name, parameter.DefaultValue);
                }
            }
            return test;
        }

        /// <summary>
        /// Sets a parameter from text: enum members by name or number, numbers, text.
        /// </summary>
        public static void SetParameter(QSPRTest test, string name, string value)
        {
            PropertyInfo property = test.GetType().GetProperty(name)
                ?? throw new ArgumentException("No parameter named " + name);
            object typed = property.PropertyType.IsEnum
                ? Enum.Parse(property.PropertyType, value, true)
                : Convert.ChangeType(value, property.PropertyType, CultureInfo.InvariantCulture);
            property.SetValue(test, typed);
        }

        /// <summary>
        /// Calls the test method of that name.
        /// </summary>
        public static TestResult RunTest(QSPRTest test, string name)
        {
            MethodInfo method = test.GetType().GetMethods()
                .FirstOrDefault(m => m.Name == name && m.GetCustomAttribute<QTMTestAttribute>() != null)
                ?? throw new ArgumentException("No test named " + name);
            return (TestResult)method.Invoke(test, null);
        }
    }
}

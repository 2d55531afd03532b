using System;
using System.Linq;

namespace QBAT.TestInterface
{
    /// <summary>
    /// A class to align the SupportedTestInterfaces C# enum with the actual instantiated Test Interface object.
    /// See TestInterfaceBase.cs for a list of supported test interfaces.
    /// </summary>
    internal class TestInterfaceFactory
    {
        /// <summary>
        /// Create a new test interface object given the supported test interface enum type.
        /// </summary>
        /// <param name="testInterface"></param>
        /// <returns>A new ITestInterface corresponding to the supported test interface type.</returns>
        /// <exception cref="DeveloperException"></exception>
        internal static ITestInterface CreateNew(SupportedTestInterfaces testInterface)
        {
            // The lookup goes by member name, so only values that are named members of the enum
            // can be resolved.
            var memInfo = testInterface.GetType().GetMember(testInterface.ToString());
            // AllowMultiple is false, so a member carries at most one FactoryCreateType. A member
            // without one is rejected here.
            var att = memInfo.FirstOrDefault().GetCustomAttributes(typeof(FactoryCreateType), false)
                .Cast<FactoryCreateType>().FirstOrDefault() ?? throw new DeveloperException("The provided value does not have a FactoryCreateType attribute attached to it (" + testInterface.ToString() + ")");
            // GetInterfaces also lists interfaces implemented through base classes, so types
            // deriving from TestInterfaceBase pass.
            if (!att.ImplementationType.GetInterfaces().Any(t => t == typeof(ITestInterface)))
            {
                throw new DeveloperException("The specified type to create is not an ITestInterface (" + att.ImplementationType.Name + ")");
            }
            // Requires a public parameterless constructor; otherwise Activator throws
            // MissingMethodException. Each call returns a new instance.
            return (ITestInterface)Activator.CreateInstance(att.ImplementationType);
        }

    }

    /// <summary>
    /// An attribution to use above for a mapping of test interface enum types to their concrete implementations.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = false)]
    class FactoryCreateType : Attribute
    {
        /// <summary>
        /// This is the type which plugs in to the internal TestInterfaceBase framework.
        /// </summary>
        public Type ImplementationType { get; set; }

        /// <summary>
        /// DO NOT MODIFY
        /// </summary>
        /// <param name="typeToCreate"></param>
        internal FactoryCreateType(Type typeToCreate)
        {
            // The constructor is internal, so the attribute can only be applied to enum members
            // within this assembly.
            ImplementationType = typeToCreate;
        }
    }
}

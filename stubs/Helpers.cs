// Stand-in for the host server's helpers; the host server itself is not here.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace torneTec.HostCoreServer.HWSystem.Helpers
{
    /// <summary>Creates an object of a concrete class found among the loaded assemblies.</summary>
    public static class AssemblyLoader
    {
        /// <summary>Creates the class that implements the interface of the given full name.</summary>
        public static T CreateObject<T>(string interfaceName) where T : class
        {
            return Create<T>(t => t.GetInterfaces().Any(i => i.FullName == interfaceName), null);
        }

        /// <summary>Creates the class of the given namespace that is a T, passing args to its constructor.</summary>
        public static T CreateObjectEx<T>(string nameSpace, object[] args) where T : class
        {
            return Create<T>(t => t.Namespace == nameSpace, args);
        }

        /// <summary>Creates the class that declares an attribute equal to the given one, or gives null.</summary>
        public static T CreateObjectHavingAttribute<T>(Attribute attribute) where T : class
        {
            return Create<T>(t => t.GetCustomAttributes(attribute.GetType(), false).Contains(attribute), null);
        }

        private static T Create<T>(Func<Type, bool> match, object[] args) where T : class
        {
            var type = AppDomain.CurrentDomain.GetAssemblies()
                .Where(a => !a.IsDynamic)
                .SelectMany(LoadableTypes)
                .FirstOrDefault(t => t.IsClass && !t.IsAbstract && typeof(T).IsAssignableFrom(t) && match(t));
            return type == null ? null : (T)Activator.CreateInstance(type, args);
        }

        private static IEnumerable<Type> LoadableTypes(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                return e.Types.Where(t => t != null);
            }
        }
    }

    public static class ByteArrayExtensions
    {
        /// <summary>Gives the bytes without the control characters that XML 1.0 text does not allow.</summary>
        public static byte[] StripInvalidBytes(this byte[] bytes)
        {
            return bytes.Where(b => b >= 0x20 || b == 0x09 || b == 0x0A || b == 0x0D).ToArray();
        }
    }
}

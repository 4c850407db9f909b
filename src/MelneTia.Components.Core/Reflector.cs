using System;

namespace MelneTia.Components.Core
{
    /// <summary>
    /// Creates objects from an assembly-qualified type name.
    /// </summary>
    public static class Reflector
    {
        /// <summary>
        /// Loads <paramref name="typeName"/> ("Namespace.Type,Assembly"), checks that it is a <paramref name="baseType"/>,
        /// and creates it with the constructor that takes <paramref name="arguments"/>.
        /// </summary>
        public static object CreateInstance(string typeName, Type baseType, object[] arguments)
        {
            Type type = Type.GetType(typeName, true);
            if (!baseType.IsAssignableFrom(type))
            {
                throw new InvalidCastException(typeName + " is not a " + baseType.FullName);
            }
            return Activator.CreateInstance(type, arguments);
        }
    }
}

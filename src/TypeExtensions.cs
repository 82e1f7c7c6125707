using System;

namespace DraroVia
{
    public static class TypeExtensions
    {
        /// <summary>
        /// A boxed default for value types (0, false, TimeSpan.Zero, ...) and null for reference
        /// types, as a field of that type starts.
        /// </summary>
        public static object GetDefaultValue(this Type type)
        {
            return type.IsValueType ? Activator.CreateInstance(type) : null;
        }
    }
}

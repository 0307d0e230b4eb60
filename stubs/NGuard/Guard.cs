// A plain stand-in for NGuard's Guard.Requires, which the package registry does not serve; not
// rebuilt from NGuard. Compiled into the Android app and into stubs/DroidHost.
using System;

namespace NGuard
{
    public static class Guard
    {
        /// <summary>
        /// Throws ArgumentNullException for null and ArgumentException for an empty string.
        /// </summary>
        public static void Requires<T>(T value, string name)
        {
            if (value == null)
                throw new ArgumentNullException(name);
            if (value is string text && text.Length == 0)
                throw new ArgumentException("Value cannot be empty.", name);
        }
    }
}

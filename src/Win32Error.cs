/*
 * Exposes one error code as a signed 32-bit integer.
 */
namespace SimFlightPath
{
    using System;

    internal static class Win32Error
    {
        /// <summary>
        /// unchecked lets a hex literal above Int32.MaxValue wrap to a negative value.
        /// </summary>
        public static Int32 CO_E_APPNOTFOUND = unchecked((Int32)0x80004005);
    }
}

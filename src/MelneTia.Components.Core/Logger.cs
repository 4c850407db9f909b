/*
 * Formats a message with the invariant culture and writes it to the trace listeners under a
 * category name.
 */
using System;
using System.Diagnostics;
using System.Globalization;

namespace MelneTia.Components.Core
{
    /// <summary>Trace categories.</summary>
    public static class CategoryDefinitions
    {
        public const string CategoryActivate = "Activate";
        public const string CategoryCommand = "Command";
    }

    /// <summary>
    /// Writes categorised trace lines to the trace listeners.
    /// </summary>
    public static class Logger
    {
        public static void Log(string category, string format, params object[] args)
        {
            // The invariant culture keeps 1.5 as "1.5" on any locale; a malformed format string
            // throws FormatException.
            Trace.WriteLine(string.Format(CultureInfo.InvariantCulture, format, args), category);
        }
    }
}

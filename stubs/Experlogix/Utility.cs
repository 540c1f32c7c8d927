// Stand-in for the Experlogix configurator's SDK: the utility types (diagnostic log, enumerable and date helpers).
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Experlogix.Common.Utility
{
    public static class Log
    {
        /// <summary>Writes a diagnostic message, with its level, to standard error.</summary>
        public static void WriteDiagIf(int level, string message)
        {
            Console.Error.WriteLine("[diag {0}] {1}", level, message);
        }
    }
}

namespace Experlogix.Core.Utility
{
    public static class EnumerableExt
    {
        public static void ForEach<T>(this IEnumerable<T> source, Action<T> action)
        {
            foreach (var item in source)
            {
                action(item);
            }
        }
    }

    public static class DateTimeExt
    {
        public static string ToIso8601(DateTime dateTime)
        {
            return dateTime.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
        }
    }
}

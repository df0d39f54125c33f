/*
 * Turns "key = value" lines into a case-insensitive lookup for Config.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TicketPrinterUtil
{
    public class IniReader
    {
        private Dictionary<string, string> values;

        public IniReader(string[] lines)
        {
            // Lines starting with # in the first column are skipped. Every other line splits at
            // its first =, so "A = b=c" gives key a and value "b=c". A line without = stores null,
            // and a repeated key keeps its last value.
            values = lines.Where(line => !String.IsNullOrWhiteSpace(line) && !line.StartsWith("#", StringComparison.Ordinal))
                .Select(line => line.Split(new char[] { '=' }, 2))
                .GroupBy(parts => parts[0].Trim().ToLowerInvariant(), parts => (parts.Length > 1) ? parts[1].Trim() : null)
                .ToDictionary(group => group.Key, group => group.Last());
        }

        public string GetValue(string name, string defaultValue = null)
        {
            if (name == null)
                return defaultValue;

            if (values != null && values.ContainsKey(name.ToLowerInvariant()))
                return values[name.ToLowerInvariant()];

            return defaultValue;
        }
    }
}

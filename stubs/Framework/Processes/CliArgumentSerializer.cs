// Stands in for the maker's command-line helper (Google.Hpe.Utils): turns key/value pairs into one
// argument value "key=value,key=value" that survives being wrapped in double quotes.
using System.Collections.Generic;
using System.Linq;

namespace Google.Hpe.Utils
{
    public static class CliArgumentSerializer
    {
        public static string Serialize(IEnumerable<KeyValuePair<string, string>> values) =>
            string.Join(",", values.Select(kv => $"{Escape(kv.Key)}={Escape(kv.Value)}"));

        private static string Escape(string text) =>
            text.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace(",", "\\,").Replace("=", "\\=");
    }
}

// Stand-in for the CAO engine's provider utility library (ORiN2.CAO.Provider.Utility): reads an
// option string of comma-separated key=value pairs.
using System;
using System.Collections.Generic;

namespace ORiN2.CAO.Provider.Utility
{
    public class OptionStringParser
    {
        private readonly Dictionary<string, string> _options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public OptionStringParser(string option)
        {
            foreach (string pair in (option ?? "").Split(','))
            {
                int equal = pair.IndexOf('=');
                if (equal > 0)
                {
                    _options[pair.Substring(0, equal).Trim()] = pair.Substring(equal + 1).Trim();
                }
            }
        }

        /// <summary>
        /// The value of the key, or null when the key is absent.
        /// </summary>
        public string this[string key]
        {
            get
            {
                string value;
                return _options.TryGetValue(key, out value) ? value : null;
            }
        }
    }
}

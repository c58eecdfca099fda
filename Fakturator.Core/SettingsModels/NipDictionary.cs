/*
 * Lookup tables that never throw on a missing key. NipDictionary falls back to a "Default" entry
 * or else a fixed placeholder, and NipDictionaries returns an empty NipDictionary.
 */
using System.Collections.Generic;

namespace Fakturator.Core.SettingsModels
{
    public class NipDictionary : Dictionary<string, string>
    {
        private const string Default = "NIP_NIEZNANY";

        /// <summary>
        /// This indexer hides Dictionary's, so the fallback applies only through this type;
        /// accessed as Dictionary&lt;string, string&gt;, a missing key still throws.
        /// </summary>
        public new string this[string key] => GetValueOrDefault(key);

        private string GetValueOrDefault(string key)
        {
            if (!ContainsKey(key))
            {
                if (!ContainsKey("Default"))
                {
                    return Default;
                }

                return base["Default"];
            }

            return base[key];
        }
    }

    public class NipDictionaries : Dictionary<string, NipDictionary>
    {
        public new NipDictionary this[string key]
        {
            get
            {
                if (!ContainsKey(key))
                {
                    // The new dictionary is not stored, so entries added to it are lost.
                    return new NipDictionary();
                }

                return base[key];
            }
        }
    }
}

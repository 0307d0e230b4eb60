/*
 * Converts between stored setting strings and typed values. Each Get*Setting method reads its key
 * through GetStringSetting, so a missing key is parsed as an empty string and falls back to the
 * default. The GetPair overloads format typed values back into strings that these parsers accept.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace DorvaRa.Core.Services.Settings
{
    public static class SettingsHelper
    {
        private static readonly CultureInfo Invariant=CultureInfo.InvariantCulture;

        public static string GetStringSetting(
            IDictionary<string, string> settings, string key)
        {
            // A missing key gives an empty string, but a key present with a null value returns
            // null, which every parser below treats as a failure.
            if (!settings.TryGetValue(key, out var s))
                return string.Empty;

            return s;
        }
        public static TEnum GetEnumSetting<TEnum>(
            IDictionary<string, string> settings, string key, 
            TEnum defaultValue=default(TEnum))
            where TEnum: struct
        {
            // This overload is case-sensitive and also accepts numeric text, so "1" parses even if
            // no member has that value.
            if (!Enum.TryParse(GetStringSetting(settings, key), out TEnum i))
                return defaultValue;
            return i;
        }
        public static int GetIntSetting(
            IDictionary<string, string> settings, string key, int defaultValue=0)
        {
            // NumberStyles.None allows digits only: "30" parses, but " 30", "-5" or "1,000" fall
            // back to defaultValue.
            if (!int.TryParse(GetStringSetting(settings, key),
                NumberStyles.None, Invariant, out var i))
                return defaultValue;
            return i;
        }
        public static TimeSpan GetTimeSpanSetting(
            IDictionary<string, string> settings, string key, 
            TimeSpan? defaultValue=default(TimeSpan?))
        {
            // With the invariant culture, "00:01:30" gives 90 seconds and a bare "100" gives 100
            // days.
            if (!TimeSpan.TryParse(GetStringSetting(settings, key),
                Invariant, out var i))
                return defaultValue ?? TimeSpan.Zero;
            return i;
        }
        public static bool GetBoolSetting(
            IDictionary<string, string> settings, string key, bool defaultValue=false)
        {
            // Case-insensitive "true" or "false" only; "1" or "yes" gives defaultValue.
            if (!bool.TryParse(GetStringSetting(settings, key), out var i))
                return defaultValue;
            return i;
        }
        public static Uri GetUriSetting(
            IDictionary<string, string> settings, string key)
        {
            // Only absolute URIs are accepted; relative text like "site/login" gives null.
            if (!Uri.TryCreate(GetStringSetting(settings, key),
                UriKind.Absolute, out var i))
                return null;
            return i;
        }

        public static KeyValuePair<string, string> GetPair(string key, string value)
        {
            return new KeyValuePair<string, string>(key, value);
        }
        public static KeyValuePair<string, string> GetPair(string key, int value)
        {
            return new KeyValuePair<string, string>(key, value.ToString(Invariant));
        }
        public static KeyValuePair<string, string> GetPair(string key, bool value)
        {
            // Gives "True" or "False", which GetBoolSetting reads back.
            return new KeyValuePair<string, string>(key, value.ToString());
        }
        public static KeyValuePair<string, string> GetPair(string key, Uri value)
        {
            // OriginalString keeps the address as it was entered rather than in normalised form,
            // and a null Uri becomes a null value.
            return new KeyValuePair<string, string>(key, value?.OriginalString);
        }
        /// <summary>
        /// Used for TimeSpan and enum values; ints resolve to the non-generic overload, which
        /// formats with the invariant culture.
        /// </summary>
        public static KeyValuePair<string, string> GetPair<T>(string key, T value)
            where T: struct
        {
            return new KeyValuePair<string, string>(key, value.ToString());
        }
    }
}

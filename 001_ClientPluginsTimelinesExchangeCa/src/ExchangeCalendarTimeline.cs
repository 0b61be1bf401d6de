/*
 * Extends the host Timeline with typed properties that read and write entries in its Properties
 * dictionary under fixed string keys. Each timeline stores its color, token data and calendar
 * choices this way.
 */
using System;
using System.Collections.Concurrent;
using Finkit.ManicTime.Plugins.Timelines;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class ExchangeCalendarTimeline : Timeline
    {
        public int Color
        {
            // The string keys are the storage names, so renaming one would stop the getter from
            // finding values already stored under the old key.
            get => GetPropertyValueOrDefault<int>("color");
            set => Properties["color"] = value;
        }

        public string AccessToken
        {
            get => GetPropertyValueOrDefault<string>("access_token");
            set => Properties["access_token"] = value;
        }

        /// <summary>
        /// Holds serialized token-cache data as int values instead of bytes, so callers must
        /// convert to and from the byte form MSAL uses.
        /// </summary>
        public int[] SerializedTokenCache
        {
            get => GetPropertyValueOrDefault<int[]>("serialized_cache");
            set => Properties["serialized_cache"] = value;
        }

        /// <summary>
        /// Kept as a string, so every reader and writer must use the same date format.
        /// </summary>
        public string ValidUntilUtc
        {
            get => GetPropertyValueOrDefault<string>("valid_until_utc");
            set => Properties["valid_until_utc"] = value;
        }
        
        public string SerializedTokenCacheFormat
        {
            get => GetPropertyValueOrDefault<string>("serialized_cache_format");
            set => Properties["serialized_cache_format"] = value;
        }

        public string ExchangeCalendarId
        {
            get => GetPropertyValueOrDefault<string>("exchangeCalendar");
            set => Properties["exchangeCalendar"] = value;
        }
        
        public string[] SelectedCalendars
        {
            get => GetPropertyValueOrDefault<string[]>("selectedCalendars");
            set => Properties["selectedCalendars"] = value;
        }

        /// <summary>
        /// Passes its arguments unchanged to the base Timeline, and the properties above add no
        /// fields of their own beyond the Properties dictionary.
        /// </summary>
        public ExchangeCalendarTimeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName)
            : base(timelineType, typeName, genericTypeName, getDefaultDisplayName)
        {
        }
    }
}

/*
 * A timeline whose settings all live in the base Timeline's Properties dictionary under fixed
 * string keys. Each getter reads its key through GetPropertyValueOrDefault and each setter
 * overwrites it, so these members keep no state of their own. The stored values cover the display
 * color, access-token data and the calendar selection.
 */
using Finkit.ManicTime.Plugins.Timelines;
using System;
using System.Collections.Concurrent;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
	public class ExchangeCalendarTimeline : Timeline
	{
		public int Color { get { return GetPropertyValueOrDefault<int>("color"); } set { Properties["color"] = value; } }
		public string AccessToken { get { return GetPropertyValueOrDefault<string>("accessToken"); } set { Properties["accessToken"] = value; } }
		public int[] SerializedTokenCache { get { return GetPropertyValueOrDefault<int[]>("serializedTokenCache"); } set { Properties["serializedTokenCache"] = value; } }
		/// <summary>
		/// The expiry is kept as a string, so callers must format and parse it themselves.
		/// </summary>
		public string ValidUntilUtc { get { return GetPropertyValueOrDefault<string>("validUntilUtc"); } set { Properties["validUntilUtc"] = value; } }
		public string SerializedTokenCacheFormat { get { return GetPropertyValueOrDefault<string>("serializedTokenCacheFormat"); } set { Properties["serializedTokenCacheFormat"] = value; } }

		public string ExchangeCalendarId { get { return GetPropertyValueOrDefault<string>("exchangeCalendarId"); } set { Properties["exchangeCalendarId"] = value; } }
		public string[] SelectedCalendars { get { return GetPropertyValueOrDefault<string[]>("selectedCalendars"); } set { Properties["selectedCalendars"] = value; } }

		/// <summary>
		/// The constructor sets no properties, so every getter returns its default until a value is
		/// assigned.
		/// </summary>
		public ExchangeCalendarTimeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName)
			: base(timelineType, typeName, genericTypeName, getDefaultDisplayName)
		{

		}
	}
}

/*
 * Sends game-specific analytics events through the inherited LogAppCenterEvent, and each event
 * carries a single key-value property.
 */
using Calrario;
using System;
using System.Collections.Generic;

namespace Yuzbir
{
	public class YuzbirAnalytics : Analytics
	{
		/// <summary>
		/// This constant serves as both the event name and the property key for matchmaking events.
		/// </summary>
		public const string PlayType = "Play Type";
		public const string GiftUsageName = "Gift Usage";

		public void TrackMatchMaking(string playTypeName)
		{
			LogAppCenterEvent(PlayType, new Dictionary<string, string>() { { PlayType, playTypeName } });
		}

		public void TrackGiftUsage(string giftName)
		{
			// The single-gift and multiple-gift events share one event name and differ only in
			// their property key.
			LogAppCenterEvent(GiftUsageName, new Dictionary<string, string>() { { "Table Gifts", giftName } });
		}
        
		public void TrackMultipleGiftUsage(string giftName)
		{
			LogAppCenterEvent(GiftUsageName, new Dictionary<string, string>() { { "Table Multiple Gifts", giftName } });
		}

		public void TrackPlayNowFilter(string filterKey, string filterVal)
		{
			// The property key comes from the caller, so each filter shows up under its own key
			// within one event name.
			LogAppCenterEvent("Filter_Playnow", new Dictionary<string, string>() { { filterKey, filterVal } });
		}

		public void TrackTableFilter(string filterKey, string filterVal)
		{
			LogAppCenterEvent("Filter_Tableselect", new Dictionary<string, string>() { { filterKey, filterVal } });
		}
	}
}

using System;
using System.Collections;
using System.Xml.Serialization;
using System.IO;

namespace RalbeTo.Components
{
	public class TimeZones
	{
		private static Hashtable _zones;
		private static TimeZones.TimeZoneInfo[] _tzi;

		private TimeZones()
		{
		}

		/// <summary>
		/// Zones are read once from the embedded resource. A missing resource or bad XML fails the
		/// type initializer, and every later use of TimeZones then throws
		/// TypeInitializationException.
		/// </summary>
		static TimeZones()
		{
			LoadZones();
		}

		/// <summary>
		/// Whether daylight saving time applies now in the zone, by the rules of that zone (not the
		/// server's). A zone without daylight saving time has no rules.
		/// </summary>
		public static bool IsDaylightSavings(int zoneID)
		{
			TimeZones.TimeZoneInfo zone = _zones[zoneID] as TimeZones.TimeZoneInfo;
			if(zone.Rules == null)
				return false;

			return System.TimeZoneInfo.FindSystemTimeZoneById(zone.Rules).IsDaylightSavingTime(DateTime.UtcNow);
		}

		/// <summary>
		/// returns normal UTC offset, or the daylight savings offset when requested and known
		/// </summary>
		public static float GetUtcOffset(int zoneID, bool applyDaylightSavings)
		{
			// zoneID must be an id from the list, or zone is null here.
			TimeZones.TimeZoneInfo zone = _zones[zoneID] as TimeZones.TimeZoneInfo;

			if(!applyDaylightSavings)
				return zone.UtcOffset;

			// -99 marks a zone with no daylight savings offset, so the normal offset is used.
			if(zone.DstOffset == -99.0F)
				return zone.UtcOffset;

			return zone.DstOffset;
		}

		public static IEnumerable GetTimeZones()
		{
			return _tzi;
		}

		private static void LoadZones()
		{
			Stream strm;
			strm = typeof(TimeZones).Assembly.GetManifestResourceStream("RalbeTo.Components.TimeZones.xml");

			XmlSerializer    def = new XmlSerializer(typeof(TimeZones.TimeZoneInfo[]));
			_tzi = (TimeZones.TimeZoneInfo[])def.Deserialize(strm);
			strm.Close();
			
			_zones = new Hashtable();
			foreach(TimeZones.TimeZoneInfo zone in _tzi)
			{
				// Hashtable.Add throws on a repeated id, so ids in the resource must be unique.
				_zones.Add(zone.ID, zone);
			}
		}

		[Serializable]
		public class TimeZoneInfo
		{
			private float _utcOffset;
			private float _dstOffset;
			private string _text;
			private string _rules;
			private int _id;

			public TimeZoneInfo(int id, string text, float utcOffset, float dstOffset)
			{
				_id = id;
				_text = text;
				_utcOffset = utcOffset;
				_dstOffset = dstOffset;
			}

			/// <summary>
			/// XmlSerializer needs this parameterless constructor.
			/// </summary>
			public TimeZoneInfo()
			{
			}

			[XmlAttribute("id")]
			public int ID
			{
				get {return _id;}
				set {_id = value;}
			}

			/// <summary>
			/// Without an XmlAttribute, Text is read from a child element.
			/// </summary>
			public string Text
			{
				get {return _text;}
				set {_text = value;}
			}

			[XmlAttribute("utc")]
			public float UtcOffset
			{
				get {return _utcOffset;}
				set {_utcOffset = value;}
			}

			[XmlAttribute("dst")]
			public float DstOffset
			{
				get {return _dstOffset;}
				set {_dstOffset = value;}
			}

			/// <summary>
			/// The tz database zone whose rules say when DstOffset applies, or null.
			/// </summary>
			[XmlAttribute("rules")]
			public string Rules
			{
				get {return _rules;}
				set {_rules = value;}
			}
		}
	}
}

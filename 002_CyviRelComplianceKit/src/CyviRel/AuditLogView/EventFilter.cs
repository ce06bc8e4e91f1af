/*
 * Holds the filter settings for an audit-log event query in serializable form. ObjFilter names one
 * object, or a whole object type when its ID is zero or less, and formats itself as a menu label.
 * EventFilters gathers categories, types, a date range, object filters, user names and paging
 * values, each with a fixed DataMember order. The dates are stored as DateTime.ToBinary longs and
 * read or written through DateStart and DateEnd.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;
using System.Xml.Serialization;

using CyviRel.VAF.Configuration;
using CyviRel.ComplianceKit.Resources;

namespace CyviRel.AuditLogView
{
	[DataContract]
	public class ObjFilter
	{
		public ObjFilter()
			: this(-1, -1)
		{
		}

		/// <summary>
		/// A null or empty title is stored as String.Empty, so a new filter's Title starts
		/// non-null.
		/// </summary>
		public ObjFilter(long type = -1, long id = -1, string title = null)
		{
			Type = type;
			ID = id;
			Title = String.IsNullOrEmpty(title) ? String.Empty : title;
		}

		[DataMember(Order = 1)]
		public long Type { get; set; }

		[DataMember(Order = 2)]
		public long ID { get; set; }

		[DataMember(Order = 3)]
		public string Title { get; set; }
		
		public override string ToString()
		{
			// An ID of zero or less picks the type-only label; otherwise the label gets
			// "(Type-ID)", so Type 0 and ID 15 give "(0-15)".
			if (ID <= 0)
			{
				return String.Format(TextResources.MenuItemObjectType, (Title != null ? Title : String.Empty), Type);
			}
			else
			{
				return String.Format(TextResources.MenuItemObject, (Title != null ? Title : String.Empty), String.Format("({0}-{1})", Type, ID));
			}
		}
	}

	[DataContract]
	[XmlRoot("eventfilters", Namespace = "")]
	public class EventFilters
	{
		/// <summary>
		/// Categories, Types and Objects are left null, so readers must check them; a date binary
		/// of 0 reads back as DateTime.MinValue.
		/// </summary>
		public EventFilters()
		{
			DateStartBinary = 0;
			DateEndBinary = 0;
			OnlyNOR = false;
			IDFrom = 0;
			EventCount = 1000;
			Forward = true;
			UserNames = new List<string>();
		}

		// The filter parameters need a specific order so that the WCF is consistent
		[DataMember(Order = 1)]
		public List<EventCategory> Categories { get; set; }

		[DataMember(Order = 2)]
		public List<EventType> Types { get; set; }

		[DataMember(Order = 3)]
		public long DateStartBinary { get; set; }

		[DataMember(Order = 4)]
		public long DateEndBinary { get; set; }

		[DataMember(Order = 5)]
		public List<ObjFilter> Objects { get; set; }

		[DataMember(Order = 6)]
		public bool OnlyNOR { get; set; }

		[DataMember(Order = 7)]
		public List<string> UserNames { get; set; }

		/// <summary>
		/// Accepts a bare number such as "42" or "(ID 42)" with an empty name, or "Admin (ID 7)",
		/// which yields name "Admin" and ID 7. The second pattern is tried last and wins, and 0 is
		/// returned when neither matches.
		/// </summary>
		public static int NameToID(string user, out int userID, out string userName)
		{
			userID = 0;
			userName = string.Empty;
			Match match;
			match = Regex.Match(user, @"^\s*\(?(?:ID )?(-?[0-9]+)\)?\s*$");
			if (match.Success)
			{
				userName = string.Empty;
				userID = Convert.ToInt32(match.Groups[1].Value);
			}
			match = Regex.Match(user, @"(.*) \(ID (-?[0-9]+)\)");
			if (match.Success)
			{
				userName = match.Groups[1].Value;
				userID = Convert.ToInt32(match.Groups[2].Value);
			}
			return userID;
		}

		[DataMember(Order = 8)]
		public long IDFrom { get; set; }

		[DataMember(Order = 9)]
		public int EventCount { get; set; }

		[DataMember(Order = 10)]
		public bool Forward { get; set; }

		/// <summary>
		/// XML serialization skips this, so only DateStartBinary carries the date, with its
		/// DateTimeKind kept by ToBinary.
		/// </summary>
		[XmlIgnore]
		public DateTime DateStart
		{
			get
			{
				return DateTime.FromBinary(DateStartBinary);
			}
			set
			{
				DateStartBinary = value.ToBinary();
			}
		}

		[XmlIgnore]
		public DateTime DateEnd
		{
			get
			{
				return DateTime.FromBinary(DateEndBinary);
			}
			set
			{
				DateEndBinary = value.ToBinary();
			}
		}
	}
}

using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Xml.Serialization;
using System.Text.RegularExpressions;
using CyviRelAPI;
using ObjFilter = CyviRel.AuditLogView.ObjFilter;

namespace CyviRel.ComplianceKit.LogExporter.Common
{
	/// <summary>
	/// Class to Export Event Filter LOG
	/// </summary>
	[XmlRoot(ElementName = "eventfilters", Namespace = "")]
	[DataContract]
	public class EventFilters
	{
		/// <summary>
		/// Costructor, initialze of LOG filter
		/// </summary>
		public EventFilters()
		{
			DateStartBinary = 0;
			DateEndBinary = 0;
			OnlyNOR = false;
			IDFrom = 0;
			// A binary value of 0 becomes DateTime.MinValue through FromBinary, so a new filter
			// has no real date bounds.
			EventCount = 1000;
			Forward = true;
			UserNames = new List<string>();
		}

		/// <summary>
		/// Event Category List
		/// </summary>
		[DataMember(Order = 1)]
		public List<EventCategory> Categories { get; set; }

		/// <summary>
		/// Event Type ID list
		/// </summary>
		[DataMember(Order = 2)]
		public List<EventType> Types { get; set; }

		/// <summary>
		/// Date start time in Binary format
		/// </summary>
		[DataMember(Order = 3)]
		public long DateStartBinary { get; set; }

		/// <summary>
		/// date end time in Binary format
		/// </summary>
		[DataMember(Order = 4)]
		public long DateEndBinary { get; set; }

		/// <summary>
		/// List with Object type files
		/// </summary>
		[DataMember(Order = 5)]
		public List<ObjFilter> Objects { get; set; }

		[DataMember(Order = 6)]
		public bool OnlyNOR { get; set; }

		/// <summary>
		/// username list
		/// </summary>
		[DataMember(Order = 7)]
		public List<string> UserNames { get; set; }

		/// <summary>
		/// Uses Regex to check if UserID
		/// </summary>
		/// <param name="user">Formated User ID</param>
		/// <param name="userID">UserID in Integer Format</param>
		/// <param name="userName">Username</param>
		/// <returns>User id in 0 if error</returns>
		public static int NameToID(string user, out int userID, out string userName)
		{
			userID = 0;
			userName = string.Empty;

			Match m;

			// Accepts a bare id, with an optional "ID " prefix and parentheses, such as "42", "ID
			// 42" or "(ID -3)".
			m = Regex.Match(user, @"^\s*\(?(?:ID )?(-?[0-9]+)\)?\s*$");
			if (m.Success)
			{
				userName = string.Empty;
				userID = Convert.ToInt32(m.Groups[1].Value);
			}

			// A "Name (ID 42)" match runs second and overrides the result of the first pattern. If
			// neither pattern matches, userID is 0 and userName is empty. Convert.ToInt32 throws
			// on values outside the int range.
			m = Regex.Match(user, @"(.*) \(ID (-?[0-9]+)\)");
			if (m.Success)
			{
				userName = m.Groups[1].Value;
				userID = Convert.ToInt32(m.Groups[2].Value);
			}


			return userID;
		}

		/// <summary>
		/// ID start to Export
		/// </summary>
		[DataMember(Order = 8)]
		public long IDFrom { get; set; }

		/// <summary>
		/// number off event to export
		/// </summary>
		[DataMember(Order = 9)]
		public int EventCount { get; set; }

		/// <summary>
		/// export forward 
		/// </summary>
		[DataMember(Order = 10)]
		public bool Forward { get; set; }

		/// <summary>
		/// Get/Set for DateStart Time in DateTime Type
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
				// ToBinary keeps the DateTime Kind, so a round trip through the binary property
				// restores both the value and the Kind.
				DateStartBinary = value.ToBinary();
			}
		}

		/// <summary>
		/// Get/Set for DateEnd Time in DateTime Type
		/// </summary>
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

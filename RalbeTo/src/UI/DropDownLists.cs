/*
 * Ready-made list controls that fill their own items in their constructors, so a page only has to
 * place them. Each item pairs a display text with a stored value. The values are enum names for
 * sort order and gender, .NET format strings for dates and times, and the zone ID for time zones.
 * A stored value can therefore be parsed back from the enum name or passed straight to DateTime
 * formatting.
 */
using System;
using System.Drawing.Design;
using System.Web.UI;
using System.Web.UI.WebControls;
using RalbeTo.Security;

namespace RalbeTo.UI {
	/// <summary>
	/// A drop down list with the date sorting options.
	/// </summary>
	internal class DateSortDropDownList:DropDownList {

		/// <summary>
		/// The constructor
		/// </summary>
		public DateSortDropDownList() {
			// The value is the enum member's name, so Enum.Parse can turn it back into the enum.
			this.Items.Add(new ListItem("Oldest Posts First", DateSortOrder.OldestFirst.ToString()));
			this.Items.Add(new ListItem("Newest Posts First", DateSortOrder.NewestFirst.ToString()));
		}
	}

	/// <summary>
	/// A drop down list with the date formats
	/// </summary>
	internal class DateFormatDropDownList:DropDownList {
		public DateFormatDropDownList() {
			// Each label previews its own format by formatting one fixed sample moment with the
			// same pattern that is stored as the value. Month and day names in the preview follow
			// the current culture.
			this.Items.Add(new ListItem(String.Format("Day, Month Days Year ({0:ddd, MMM dd yyyy})"	, new DateTime(2005, 11, 26, 13, 25, 0)), "ddd, MMM dd yyyy"));
			this.Items.Add(new ListItem(String.Format("Month Days, Year ({0:MMM dd, yyyy})"			, new DateTime(2005, 11, 26, 13, 25, 0)), "MMM dd, yyyy"));
			this.Items.Add(new ListItem(String.Format("Day Month Year ({0:dd MMM yyyy})"			, new DateTime(2005, 11, 26, 13, 25, 0)), "dd MMM yyyy"));
			this.Items.Add(new ListItem(String.Format("Month-Day-Year ({0:MM-dd-yyyy})"				, new DateTime(2005, 11, 26, 13, 25, 0)), "MM-dd-yyyy"));
			this.Items.Add(new ListItem(String.Format("Day-Month-Year ({0:dd-MM-yyyy})"				, new DateTime(2005, 11, 26, 13, 25, 0)), "dd-MM-yyyy"));
			this.Items.Add(new ListItem(String.Format("Year-Month-Day ({0:yyyy-MM-dd})"				, new DateTime(2005, 11, 26, 13, 25, 0)), "yyyy-MM-dd"));
			this.Items.Add(new ListItem(String.Format("Month/Day/Year ({0:MM/dd/yyyy})"				, new DateTime(2005, 11, 26, 13, 25, 0)), "MM/dd/yyyy"));
			this.Items.Add(new ListItem(String.Format("Day/Month/Year ({0:dd/MM/yyyy})"				, new DateTime(2005, 11, 26, 13, 25, 0)), "dd/MM/yyyy"));
			this.Items.Add(new ListItem(String.Format("Year/Month/Day  ({0:yyyy/MM/dd})"			, new DateTime(2005, 11, 26, 13, 25, 0)), "yyyy/MM/dd"));
		}
	}

	/// <summary>
	/// A drop down list with the time formats.
	/// </summary>
	internal class TimeFormatDropDownList:DropDownList {
		public TimeFormatDropDownList() {
			// The sample time is in the afternoon, so the 12-hour preview shows the AM/PM
			// designator and the 24-hour one shows an hour above 12.
			this.Items.Add(new ListItem(String.Format("12 Hour ({0:h:mm tt})"	, new DateTime(1999, 10, 1, 13, 25, 0))	, "h:mm tt"));
			this.Items.Add(new ListItem(String.Format("24 Hour ({0:HH:mm})"		, new DateTime(1999, 10, 1, 13, 25, 0))	, "HH:mm"));
		}
	}

	internal class GenderRadioList:RadioButtonList {
		public GenderRadioList() {
			this.Items.Add(new ListItem("Male"		, Gender.Male.ToString()	));
			this.Items.Add(new ListItem("Female"	, Gender.Female.ToString()	));
			// Unset is offered as a third choice alongside the two genders.
			this.Items.Add(new ListItem("Unset"		, Gender.Unset.ToString()	));
		}
	}

	internal class TimeZoneDropDownList:DropDownList {
		public TimeZoneDropDownList() {
			foreach(Components.TimeZones.TimeZoneInfo info in Components.TimeZones.GetTimeZones()) {
				// The value is the zone's ID as text, so it must be converted back before use.
				this.Items.Add(new ListItem(info.Text, info.ID.ToString()));
			}
		}
	}
}

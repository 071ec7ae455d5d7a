using System;
using System.Web.UI.WebControls;

namespace RalbeTo.UI
{
	/// <summary>
	///		A Yes/No radio list whose value is a boolean.
	/// </summary>
	internal class YesNoRadioList : RadioButtonList
	{
		public YesNoRadioList()
		{
			this.RepeatDirection = RepeatDirection.Horizontal;
			this.Items.Add( new ListItem( InternalRM.Yes , bool.TrueString ) );
			this.Items.Add( new ListItem( InternalRM.No , bool.FalseString ) );
		}

		/// <summary>
		///		True when Yes is chosen.
		/// </summary>
		public new bool SelectedValue
		{
			get { return base.SelectedValue == bool.TrueString; }
			set { base.SelectedValue = value ? bool.TrueString : bool.FalseString; }
		}
	}
}

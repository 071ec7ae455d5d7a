/*
 * Shows a question with Yes and No buttons and raises Yes or No when the matching button posts
 * back. CreateChildControls builds both buttons and wires their clicks to private handlers, which
 * forward to the handlers stored in the control's Events list under static keys. The question
 * lives in ViewState so it survives a postback, and Render lays it out in a two-row table using
 * CreateEditFormBase's CSS classes.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace RalbeTo.UI
{
	/// <summary>
	///		Asks to confirm a delete: shows <see cref="Text"/> with Yes and No buttons.
	/// </summary>
	internal class ConfirmDelete : ControlBase, INamingContainer
	{
		private Button yesButton;
		private Button noButton;

		public ConfirmDelete()
		{
		}

		/// <summary>
		///		The question asked.
		/// </summary>
		public string Text
		{
			get
			{
				object text = ViewState[ "text" ];
				return text == null ? string.Empty : ( string ) text;
			}
			set { ViewState[ "text" ] = value; }
		}

		protected override void CreateChildControls()
		{
			yesButton = new Button();
			yesButton.ID = "yesButton";
			yesButton.Text = InternalRM.Yes;
			// Clicks skip page validation, so confirming or cancelling works even while other
			// inputs on the page are invalid.
			yesButton.CausesValidation = false;
			yesButton.Click += new EventHandler( yesButton_Click );
			Controls.Add( yesButton );

			noButton = new Button();
			noButton.ID = "noButton";
			noButton.Text = InternalRM.No;
			noButton.CausesValidation = false;
			noButton.Click += new EventHandler( noButton_Click );
			Controls.Add( noButton );
		}

		#region Events
		/// <summary>
		/// One static key per event, shared by all instances, finds its handlers in Events.
		/// </summary>
		private static object YesEvent = new object();
		public event EventHandler Yes
		{
			add { Events.AddHandler( YesEvent , value ); }
			remove { Events.RemoveHandler( YesEvent , value ); }
		}

		private static object NoEvent = new object();
		public event EventHandler No
		{
			add { Events.AddHandler( NoEvent , value ); }
			remove { Events.RemoveHandler( NoEvent , value ); }
		}

		private void yesButton_Click( object sender , EventArgs e )
		{
			// With no handler added, the click does nothing.
			EventHandler handler = ( EventHandler ) Events[ YesEvent ];
			if( handler != null )
				handler( this , EventArgs.Empty );
		}

		private void noButton_Click( object sender , EventArgs e )
		{
			EventHandler handler = ( EventHandler ) Events[ NoEvent ];
			if( handler != null )
				handler( this , EventArgs.Empty );
		}
		#endregion

		protected override void Render( HtmlTextWriter writer )
		{
			// Creates the buttons first if nothing else has built the child controls yet.
			EnsureChildControls();
			writer.Write( "<table cellpadding=\"0\" cellspacing=\"0\" class=\"{0}\">" , CreateEditFormBase.TableClass );
			writer.Write( "<tr><td class=\"{0}\">" , CreateEditFormBase.SingleControlCellClass );
			// Encoded so the question shows as literal text rather than markup.
			HttpUtility.HtmlEncode( Text , writer );
			writer.Write( "</td></tr><tr><td class=\"{0}\">" , CreateEditFormBase.ButtonsRowClass );
			yesButton.RenderControl( writer );
			writer.Write( "&nbsp;" );
			noButton.RenderControl( writer );
			writer.Write( "</td></tr></table>" );
		}
	}
}

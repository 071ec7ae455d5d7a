/*
 * Renders the details of the theme named in the query string as a table whose links all post back
 * to this control, and turns each postback into one of its events. Each event has a static key
 * object in the control's Events list, and Raise looks up the handler for a key and calls it with
 * a single id. Most commands pass the theme's ID. CSS sheet links instead pass the hash code of
 * the sheet's name, and layout links pass the hash of the layout's UniqueID, so a handler must
 * find that part again by the same hash. Unknown commands do nothing.
 */
using System;
using System.Web;
using System.Web.UI;
using RalbeTo.UI;
using RalbeTo.Forums.Components.Theme;

namespace RalbeTo.Forums.Admin.UI
{
	/// <summary>
	/// Summary of the theme named in the query string, with links to edit, copy, export or delete
	/// it and to edit each of its parts: CSS sheets and layouts (by the hash of their names), CSS
	/// parameters, text labels, BB codes, emoticons, embedded and linked images.
	/// </summary>
	internal class ForumThemeInfo : ControlBase, IPostBackEventHandler
	{
		public ForumThemeInfo()
		{
		}

		#region Events
		/// <summary>
		/// These keys are static and shared by all instances. Only their identity matters for the
		/// Events lookup.
		/// </summary>
		private static object CopyEvent = new object();
		private static object DeleteEvent = new object();
		private static object EditEvent = new object();
		private static object EditBBCodesEvent = new object();
		private static object EditCssParametersEvent = new object();
		private static object EditCssSheetEvent = new object();
		private static object EditEmbeddedImagesEvent = new object();
		private static object EditEmoticonsEvent = new object();
		private static object EditLayoutEvent = new object();
		private static object EditLinkedImagesEvent = new object();
		private static object EditTextLabelsEvent = new object();
		private static object ExportEvent = new object();

		public event DataObjectEventHandler Copy
		{
			add { Events.AddHandler(CopyEvent, value); }
			remove { Events.RemoveHandler(CopyEvent, value); }
		}
		public event DataObjectEventHandler Delete
		{
			add { Events.AddHandler(DeleteEvent, value); }
			remove { Events.RemoveHandler(DeleteEvent, value); }
		}
		public event DataObjectEventHandler Edit
		{
			add { Events.AddHandler(EditEvent, value); }
			remove { Events.RemoveHandler(EditEvent, value); }
		}
		public event DataObjectEventHandler EditBBCodes
		{
			add { Events.AddHandler(EditBBCodesEvent, value); }
			remove { Events.RemoveHandler(EditBBCodesEvent, value); }
		}
		public event DataObjectEventHandler EditCssParameters
		{
			add { Events.AddHandler(EditCssParametersEvent, value); }
			remove { Events.RemoveHandler(EditCssParametersEvent, value); }
		}
		public event DataObjectEventHandler EditCssSheet
		{
			add { Events.AddHandler(EditCssSheetEvent, value); }
			remove { Events.RemoveHandler(EditCssSheetEvent, value); }
		}
		public event DataObjectEventHandler EditEmbeddedImages
		{
			add { Events.AddHandler(EditEmbeddedImagesEvent, value); }
			remove { Events.RemoveHandler(EditEmbeddedImagesEvent, value); }
		}
		public event DataObjectEventHandler EditEmoticons
		{
			add { Events.AddHandler(EditEmoticonsEvent, value); }
			remove { Events.RemoveHandler(EditEmoticonsEvent, value); }
		}
		public event DataObjectEventHandler EditLayout
		{
			add { Events.AddHandler(EditLayoutEvent, value); }
			remove { Events.RemoveHandler(EditLayoutEvent, value); }
		}
		public event DataObjectEventHandler EditLinkedImages
		{
			add { Events.AddHandler(EditLinkedImagesEvent, value); }
			remove { Events.RemoveHandler(EditLinkedImagesEvent, value); }
		}
		public event DataObjectEventHandler EditTextLabels
		{
			add { Events.AddHandler(EditTextLabelsEvent, value); }
			remove { Events.RemoveHandler(EditTextLabelsEvent, value); }
		}
		public event DataObjectEventHandler Export
		{
			add { Events.AddHandler(ExportEvent, value); }
			remove { Events.RemoveHandler(ExportEvent, value); }
		}

		/// <summary>
		/// Does nothing when no handler is attached to key.
		/// </summary>
		private void Raise(object key, int id)
		{
			DataObjectEventHandler handler = (DataObjectEventHandler)Events[key];
			if (handler != null)
				handler(this, new DataObjectEventArg(id));
		}
		#endregion

		/// <summary>
		/// The theme shown, from the query string.
		/// </summary>
		private int ThemeID
		{
			// Read on every use, so it always follows the current request. Convert.ToInt32 gives 0
			// when the key is absent.
			get { return Convert.ToInt32(Context.Request[ForumContext.ForumThemeIDQueryStringKey]); }
		}

		#region IPostBackEventHandler
		/// <summary>
		/// The argument is the command, and for a CSS sheet or layout the hash of its name after a colon.
		/// </summary>
		void IPostBackEventHandler.RaisePostBackEvent(string eventArgument)
		{
			// Splits into at most two parts: the command and, for csssheet and layout, the hash.
			// For example, "layout:-1530" gives "layout" and "-1530", and a negative hash parses
			// back with its sign.
			string[] parms = eventArgument.Split(new char[] { ':' }, 2);
			switch (parms[0])
			{
				case "copy": Raise(CopyEvent, ThemeID); break;
				case "delete": Raise(DeleteEvent, ThemeID); break;
				case "edit": Raise(EditEvent, ThemeID); break;
				case "bbcodes": Raise(EditBBCodesEvent, ThemeID); break;
				case "cssparameters": Raise(EditCssParametersEvent, ThemeID); break;
				// The csssheet and layout commands pass the hash from the link rather than
				// ThemeID.
				case "csssheet": Raise(EditCssSheetEvent, Convert.ToInt32(parms[1])); break;
				case "embeddedimages": Raise(EditEmbeddedImagesEvent, ThemeID); break;
				case "emoticons": Raise(EditEmoticonsEvent, ThemeID); break;
				case "layout": Raise(EditLayoutEvent, Convert.ToInt32(parms[1])); break;
				case "linkedimages": Raise(EditLinkedImagesEvent, ThemeID); break;
				case "textlabels": Raise(EditTextLabelsEvent, ThemeID); break;
				case "export": Raise(ExportEvent, ThemeID); break;
			}
		}
		#endregion

		#region Render
		private string Link(string argument, string text)
		{
			// The text is encoded here, so RenderRow may write the returned markup raw.
			return String.Format("<a href=\"{0}\">{1}</a>", Page.GetPostBackClientHyperlink(this, argument), HttpUtility.HtmlEncode(text));
		}

		private void RenderRow(HtmlTextWriter writer, string label, string value)
		{
			// Writes label and value unencoded, so callers encode plain text themselves and may
			// pass markup built by Link.
			writer.Write("<tr><td class=\"{0}\">{1}</td><td class=\"{2}\">{3}</td></tr>", CreateEditFormBase.LabelCellClass, label, CreateEditFormBase.ControlCellClass, value);
		}

		/// <summary>
		/// After the details, the table has three more sections: part counts, CSS sheets and
		/// layouts.
		/// </summary>
		protected override void Render(HtmlTextWriter writer)
		{
			ForumTheme theme = ForumTheme.Load(ThemeID);
			// An ID with no matching theme shows a message instead of the table.
			if (theme == null)
			{
				writer.Write("<div class=\"{0}\">The theme was not found.</div>", ListBase.NoItemsMessageClass);
				return;
			}

			writer.Write("<table cellpadding=\"0\" cellspacing=\"0\" class=\"{0}\">", CreateEditFormBase.TableClass);
			writer.Write("<tr class=\"{0}\"><td colspan=\"2\">Theme Details</td></tr>", CreateEditFormBase.HeaderRowClass);
			RenderRow(writer, "Name", HttpUtility.HtmlEncode(theme.Name));
			RenderRow(writer, "Description", HttpUtility.HtmlEncode(theme.Description));
			RenderRow(writer, "Author", HttpUtility.HtmlEncode(theme.Author));
			RenderRow(writer, "Copyright", HttpUtility.HtmlEncode(theme.Copyright));
			// The action links go in the value cell, with a non-breaking space as the label.
			RenderRow(writer, "&nbsp;", String.Join(" | ", new string[] {
				Link("edit", "Edit"), Link("copy", "Copy"), Link("export", "Export"), Link("delete", "Delete") }));

			writer.Write("<tr class=\"{0}\"><td colspan=\"2\">Theme Parts</td></tr>", CreateEditFormBase.HeaderRowClass);
			RenderRow(writer, "CSS Parameters", Link("cssparameters", String.Format("{0} parameters", theme.CssParameters.Count)));
			RenderRow(writer, "Text Labels", Link("textlabels", String.Format("{0} labels", theme.TextLabels.Count)));
			RenderRow(writer, "BB Codes", Link("bbcodes", String.Format("{0} BB codes", theme.BBCodes.Count)));
			RenderRow(writer, "Emoticons", Link("emoticons", String.Format("{0} emoticons", theme.Emoticons.Count)));
			// Both image counts come from the one image collection, split into its embedded and
			// linked subsets.
			RenderRow(writer, "Embedded Images", Link("embeddedimages", String.Format("{0} images", theme.Images.GetEmbedded().Count)));
			RenderRow(writer, "Linked Images", Link("linkedimages", String.Format("{0} images", theme.Images.GetLinked().Count)));

			writer.Write("<tr class=\"{0}\"><td colspan=\"2\">CSS Sheets</td></tr>", CreateEditFormBase.HeaderRowClass);
			for (int i = 0; i < theme.CssSheets.Count; i++)
			{
				// The link shows the sheet's name and carries the hash of that name, and the
				// description goes in the value cell.
				RenderRow(writer, Link("csssheet:" + theme.CssSheets[i].Name.GetHashCode(), theme.CssSheets[i].Name), HttpUtility.HtmlEncode(theme.CssSheets[i].Description));
			}

			writer.Write("<tr class=\"{0}\"><td colspan=\"2\">Layouts</td></tr>", CreateEditFormBase.HeaderRowClass);
			for (int i = 0; i < theme.Layouts.Count; i++)
			{
				// The argument follows the hash of UniqueID, while the link text shows Name.
				RenderRow(writer, Link("layout:" + theme.Layouts[i].UniqueID.GetHashCode(), theme.Layouts[i].Name), HttpUtility.HtmlEncode(theme.Layouts[i].Description));
			}
			writer.Write("</table>");
		}
		#endregion
	}
}

/*
 * Upload form that turns a posted theme file into a new theme through ForumTheme.Import. Controls
 * are created in CreateChildControls and placed by hand in Render, inside a naming container so
 * their IDs stay unique. A click rejects a missing or empty upload and treats a null result from
 * Import as a file that is not a theme. Otherwise it raises Success with the new theme's ID.
 * Failures reach the validation summary as components carrying one broken rule.
 */
using System;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using RalbeTo.Core;
using RalbeTo.UI;
using RalbeTo.Forums.Components.Theme;

namespace RalbeTo.Forums.Admin.UI
{
	/// <summary>
	/// Uploads a theme file (as exported) and adds it to the themes; Success carries the new
	/// theme's id.
	/// </summary>
	internal class ImportForumTheme : ControlBase, INamingContainer
	{
		private HtmlInputFile fileBox;
		private Button importButton;
		private ComponentValidationSummary validationSummary;

		public ImportForumTheme()
		{
		}

		protected override void CreateChildControls()
		{
			fileBox = new HtmlInputFile();
			fileBox.ID = "fileBox";
			Controls.Add(fileBox);

			importButton = new Button();
			importButton.ID = "importButton";
			importButton.Text = "Import";
			importButton.Click += new EventHandler(importButton_Click);
			Controls.Add(importButton);

			validationSummary = new ComponentValidationSummary();
			Controls.Add(validationSummary);
		}

		private static object SuccessEvent = new object();
		public event DataObjectEventHandler Success
		{
			add { Events.AddHandler(SuccessEvent, value); }
			remove { Events.RemoveHandler(SuccessEvent, value); }
		}

		private void importButton_Click(object sender, EventArgs e)
		{
			// A missing upload and an empty one get the same message.
			if (fileBox.PostedFile == null || fileBox.PostedFile.ContentLength == 0)
			{
				RalbeTo.Context.Current.AddInvalidComponent(new DummyCom("Choose a theme file to import."));
				return;
			}
			ForumTheme theme = ForumTheme.Import(fileBox.PostedFile.InputStream);
			// A null return is the only failure this handler checks before raising Success.
			if (theme == null)
			{
				RalbeTo.Context.Current.AddInvalidComponent(new DummyCom("The file is not a forum theme."));
				return;
			}
			DataObjectEventHandler handler = (DataObjectEventHandler)Events[SuccessEvent];
			if (handler != null)
				handler(this, new DataObjectEventArg(theme.ID));
		}

		protected override void Render(HtmlTextWriter writer)
		{
			writer.Write("<table cellpadding=\"0\" cellspacing=\"0\" class=\"{0}\">", CreateEditFormBase.TableClass);
			writer.Write("<tr><td class=\"{0}\" colspan=\"2\">", CreateEditFormBase.ValidationSummaryRowClass);
			validationSummary.RenderControl(writer);
			writer.Write("</td></tr><tr><td class=\"{0}\">Theme File</td><td class=\"{1}\">", CreateEditFormBase.LabelCellClass, CreateEditFormBase.ControlCellClass);
			fileBox.RenderControl(writer);
			writer.Write("</td></tr><tr><td class=\"{0}\" colspan=\"2\">", CreateEditFormBase.ButtonsRowClass);
			importButton.RenderControl(writer);
			writer.Write("</td></tr></table>");
		}

		/// <summary>
		/// Carries one broken rule, so the summary shows why the import failed.
		/// </summary>
		private class DummyCom : ComponentBase
		{
			public DummyCom(string error)
			{
				BrokenRules.Assert("Import", error, true);
			}
		}
	}
}

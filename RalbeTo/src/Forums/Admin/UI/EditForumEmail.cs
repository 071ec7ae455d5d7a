/*
 * Plugs the email template editor into CreateEditFormBase. The row table maps labels to the named
 * controls, and CreateComponent loads the template by its database id. SetFromComponent fills the
 * form, and ExtractComponent writes subject and body back through the template's setters, where
 * trimming and the subject rules apply. The template name is shown but cannot be edited.
 */
using System;
using System.Web.UI.WebControls;
using RalbeTo.Core;
using RalbeTo.UI;
using RalbeTo.Components;

namespace RalbeTo.Forums.Admin.UI
{
	/// <summary>
	/// Edits the subject and body of one forum email template.
	/// </summary>
	internal class EditForumEmail
		: CreateEditFormBase
	{
		// Static controls
		private Label nameLbl = null;
		private TextBox subjectBox = null;
		private TextBox bodyBox = null;

		// Static rows
		private static CreateEditFormBase.CompositeRow[] _rows = new CreateEditFormBase.CompositeRow[]
		{
			new CreateEditFormBase.CompositeRow("Email Template Details", new string[]{}, new string[]{ }, new string[]{ }),
			new CreateEditFormBase.CompositeRow("Name", new string[]{ }, "nameLbl"),
			new CreateEditFormBase.CompositeRow("Subject", "Subject", new string[]{ }, "subjectBox"),
			new CreateEditFormBase.CompositeRow("Body", "Body", new string[]{ }, "bodyBox")
		};

		// Property overrides
		protected override CreateEditFormBase.CompositeRow[] Rows
		{
			get { return _rows; }
		}
		protected override void SetDefaultProperties(CreateEditMode mode)
		{
			bodyBox.TextMode = TextBoxMode.MultiLine;
			bodyBox.Height = new Unit("300px");
		}
		protected override void SetFromComponent(ComponentBase component)
		{
			EmailTemplate template = component as EmailTemplate;
			// The label writes its text as markup, so the name is HTML-encoded; subject and body
			// go into text boxes, which encode their own content.
			nameLbl.Text = System.Web.HttpUtility.HtmlEncode(template.Name);
			subjectBox.Text = template.Subject;
			bodyBox.Text = template.Body;
		}
		protected override ComponentBase ExtractComponent(ComponentBase component)
		{
			EmailTemplate template = (EmailTemplate)component;
			// Only subject and body are written back; the template's name and unique id are never
			// changed here.
			template.Subject = subjectBox.Text;
			template.Body = bodyBox.Text;
			return template;
		}
		protected override ComponentBase CreateComponent(int id)
		{
			return EmailTemplate.LoadEmailTemplate(id);
		}
	}
}

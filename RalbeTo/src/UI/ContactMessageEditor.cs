/*
 * Builds a contact form of a category list, return email, subject and multi-line body, each text
 * box guarded by a server-side required validator. On a valid postback sendButton_Click hands the
 * text to MessageService together with the licence key and version from Settings, then clears
 * subject and body and shows a one-time confirmation. Render writes the table itself, so every
 * child made in CreateChildControls must also be rendered there; a control added without a
 * matching call in Render or RenderRow never appears.
 */
using System;
using System.Configuration;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using RalbeTo.Core;
using RalbeTo.Messaging;

namespace RalbeTo.UI
{
	/// <summary>
	///		Sends a message to the vendor through its message web service: category, return email,
	///		subject and body, with the licence key and version of this installation.
	/// </summary>
	internal class ContactMessageEditor : ControlBase, INamingContainer
	{
		private DropDownList categoryBox;
		private TextBox emailBox;
		private TextBox subjectBox;
		private TextBox bodyBox;
		private RequiredFieldValidator emailReqVal;
		private RequiredFieldValidator subjectReqVal;
		private RequiredFieldValidator bodyReqVal;
		private ComponentValidationSummary validationSummary;
		private Button sendButton;
		private Literal resultLiteral;

		public ContactMessageEditor()
		{
		}

		protected override void CreateChildControls()
		{
			categoryBox = new DropDownList();
			categoryBox.ID = "categoryBox";
			// Text and value are both the enum member's name, which sendButton_Click turns back
			// with Enum.Parse; listing only these four keeps any other MessageCategory members out
			// of the choice.
			foreach (MessageCategory category in new MessageCategory[] { MessageCategory.General, MessageCategory.Support, MessageCategory.Sales, MessageCategory.Feature })
			{
				categoryBox.Items.Add(new ListItem(category.ToString(), category.ToString()));
			}
			Controls.Add(categoryBox);

			emailBox = new TextBox();
			emailBox.ID = "emailBox";
			emailBox.CssClass = CreateEditFormBase.TextBoxClass;
			Controls.Add(emailBox);

			subjectBox = new TextBox();
			subjectBox.ID = "subjectBox";
			subjectBox.CssClass = CreateEditFormBase.TextBoxClass;
			Controls.Add(subjectBox);

			bodyBox = new TextBox();
			bodyBox.ID = "bodyBox";
			bodyBox.TextMode = TextBoxMode.MultiLine;
			bodyBox.CssClass = CreateEditFormBase.TextAreaClass;
			Controls.Add(bodyBox);

			emailReqVal = CreateRequiredValidator("emailReqVal", emailBox, "Return email is a required field.");
			subjectReqVal = CreateRequiredValidator("subjectReqVal", subjectBox, "Subject is a required field.");
			bodyReqVal = CreateRequiredValidator("bodyReqVal", bodyBox, "Message is a required field.");

			validationSummary = new ComponentValidationSummary();
			Controls.Add(validationSummary);

			sendButton = new Button();
			sendButton.ID = "sendButton";
			sendButton.Text = "Send";
			sendButton.Click += new EventHandler(sendButton_Click);
			Controls.Add(sendButton);

			resultLiteral = new Literal();
			// No view state, so the confirmation shows only on the postback that sent the message.
			resultLiteral.EnableViewState = false;
			Controls.Add(resultLiteral);

			// Only on the first request: on a postback the box keeps what was posted, so the
			// user's edits are not overwritten. Guests get an empty box.
			if (!Page.IsPostBack && !RalbeTo.Security.User.CurrentUser.IsGuest)
			{
				emailBox.Text = RalbeTo.Security.User.CurrentUser.Email;
			}
		}

		private RequiredFieldValidator CreateRequiredValidator(string id, Control control, string message)
		{
			RequiredFieldValidator validator = new RequiredFieldValidator();
			validator.ID = id;
			validator.ControlToValidate = control.ID;
			validator.ErrorMessage = message;
			validator.Text = "*";
			// Checks run only on the server, so Page.IsValid in sendButton_Click is the only gate
			// before sending.
			validator.EnableClientScript = false;
			validator.Display = ValidatorDisplay.Dynamic;
			Controls.Add(validator);
			return validator;
		}

		/// <summary>
		///		Sends the message; the service's address comes from the appSettings key
		///		RalbeTo.Messaging.MessageService.Url when it is set.
		/// </summary>
		private void sendButton_Click(object sender, EventArgs e)
		{
			// False when any of the three required boxes is empty; then nothing is sent and the
			// summary lists the messages.
			if (!Page.IsValid)
				return;

			MessageService service = new MessageService();
			// Without the key the proxy keeps its own default address.
			if (ConfigurationSettings.AppSettings["RalbeTo.Messaging.MessageService.Url"] != null)
				service.Url = ConfigurationSettings.AppSettings["RalbeTo.Messaging.MessageService.Url"];

			// Subject and email are trimmed, the body is sent as typed. If the call throws, the
			// boxes are not cleared and no confirmation is shown.
			service.SendMessage(new Message(subjectBox.Text.Trim(), bodyBox.Text),
				(MessageCategory)Enum.Parse(typeof(MessageCategory), categoryBox.SelectedValue),
				emailBox.Text.Trim(), Settings.Current.License.Key, Settings.CurrentVersion);

			// Category and email stay filled so another message can be sent at once.
			subjectBox.Text = string.Empty;
			bodyBox.Text = string.Empty;
			resultLiteral.Text = "<div class=\"Message\">Your message has been sent.</div>";
		}

		protected override void Render(HtmlTextWriter writer)
		{
			writer.Write("<table cellpadding=\"0\" cellspacing=\"0\" class=\"{0}\">", CreateEditFormBase.TableClass);
			writer.Write("<tr><td class=\"{0}\" colspan=\"2\">", CreateEditFormBase.ValidationSummaryRowClass);
			validationSummary.RenderControl(writer);
			resultLiteral.RenderControl(writer);
			writer.Write("</td></tr>");
			RenderRow(writer, "Category", null, categoryBox);
			RenderRow(writer, "Return Email", emailReqVal, emailBox);
			RenderRow(writer, "Subject", subjectReqVal, subjectBox);
			RenderRow(writer, "Message", bodyReqVal, bodyBox);
			writer.Write("<tr><td class=\"{0}\" colspan=\"2\">", CreateEditFormBase.ButtonsRowClass);
			sendButton.RenderControl(writer);
			writer.Write("</td></tr></table>");
		}

		/// <summary>
		/// The validator's "*" follows the label; Category passes null because it has no validator.
		/// </summary>
		private void RenderRow(HtmlTextWriter writer, string label, Control validator, Control input)
		{
			writer.Write("<tr><td class=\"{0}\">{1}&nbsp;", CreateEditFormBase.LabelCellClass, label);
			if (validator != null)
				validator.RenderControl(writer);
			writer.Write("</td><td class=\"{0}\">", CreateEditFormBase.ControlCellClass);
			input.RenderControl(writer);
			writer.Write("</td></tr>");
		}
	}
}

/*
 * Edits a whole-number setting through a text box checked on the server by a CustomValidator that
 * accepts 0 to MaxValue. Subclasses narrow the range by overriding MaxValue, and the error message
 * names the setting.
 */
using System;
using System.Web.UI;
using System.Web.UI.WebControls;
using RalbeTo.Core.Settings;

namespace RalbeTo.UI.SettingsUI
{
	/// <summary>
	/// Edits a whole number setting that may not be negative (0 is allowed: it means "unlimited"
	/// for some settings).
	/// </summary>
	internal class PostiveIntegerEditor : ControlBase, INamingContainer, ISettingEditor
	{
		private string _name;
		private CustomValidator validInteger;
		private TextBox editor;

		public PostiveIntegerEditor(Setting setting)
		{
			_name = setting.Name;
		}

		/// <summary>
		/// Gets the largest value allowed.
		/// </summary>
		protected virtual int MaxValue
		{
			get { return int.MaxValue; }
		}

		protected override void CreateChildControls()
		{
			validInteger = new CustomValidator();
			editor = new TextBox();

			Controls.Add(validInteger);
			Controls.Add(editor);

			validInteger.ServerValidate += new ServerValidateEventHandler(validInteger_ServerValidate);

			editor.ID = "editorBox";
			editor.CssClass = "textBox";

			validInteger.ControlToValidate = editor.ID;
			validInteger.EnableClientScript = false;
			validInteger.ErrorMessage = (MaxValue == int.MaxValue)
				? String.Format("{0} must be a whole number of 0 or more.", _name)
				: String.Format("{0} must be a whole number from 0 to {1}.", _name, MaxValue);
			validInteger.Text = "*";
			validInteger.Display = ValidatorDisplay.Dynamic;

			base.CreateChildControls();
		}

		/// <summary>
		/// Only the text box is written; the validator still runs as a child, so a failure still
		/// makes Page.IsValid false.
		/// </summary>
		protected override void Render(HtmlTextWriter writer)
		{
			editor.RenderControl(writer);
		}

		#region ISettingEditor Members

		public string SettingValue
		{
			get
			{
				EnsureChildControls();
				return editor.Text.Trim();
			}

			set
			{
				EnsureChildControls();
				editor.Text = value;
			}
		}

		#endregion

		private void validInteger_ServerValidate(object source, ServerValidateEventArgs args)
		{
			int number;
			// The trimmed text must parse as an int: " 42 " passes, while "-1", "3.5" and, for a
			// maximum of 100, "101" fail. An empty box is never checked, as ValidateEmptyText
			// stays false.
			args.IsValid = int.TryParse(args.Value.Trim(), out number) && number >= 0 && number <= MaxValue;
		}
	}
}

/*
 * Setting editor made of a text box and a server-side validator that rejects text TimeSpan.Parse
 * cannot read; the setting value is the raw box text. Child controls are created lazily, so both
 * value accessors call EnsureChildControls before touching the box.
 */
using System;
using System.Web.UI;
using System.Web.UI.WebControls;
using RalbeTo.Core.Settings;

namespace RalbeTo.UI.SettingsUI
{
	internal class TimeSpanEditor : ControlBase, INamingContainer, ISettingEditor
	{
		private string _name;
		private CustomValidator validTimespan;
		private TextBox editor;

		public TimeSpanEditor(Setting setting)
		{
			_name = setting.Name;
		}

		protected override void CreateChildControls()
		{
			validTimespan = new CustomValidator();
			editor = new TextBox();

			Controls.Add(validTimespan);
			Controls.Add(editor);

			//Configure Validator

			validTimespan.ServerValidate += new ServerValidateEventHandler(validTimespan_ServerValidate);

			//Configure Editor
			editor.ID = "editorBox";
			editor.CssClass = "textBox";

			// ControlToValidate is resolved by ID inside this naming container, so the box's ID
			// must be set before this line.
			validTimespan.ControlToValidate = editor.ID;
			validTimespan.EnableClientScript = false;
			validTimespan.ErrorMessage =
				String.Format("{0} must be entered in the format \"Hours:Minutes:Seconds.\"", _name);
			validTimespan.Text = "*";
			validTimespan.Display = ValidatorDisplay.Dynamic;

			base.CreateChildControls();
		}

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
				return editor.Text;
			}

			set
			{
				EnsureChildControls();
				editor.Text = value.ToString();
			}
		}

		#endregion

		private void validTimespan_ServerValidate(object source, ServerValidateEventArgs args)
		{
			// Parse throws on malformed text, e.g. "1:30:00" passes while "90 minutes" fails; on
			// success IsValid keeps its default of true. Empty text skips this handler, as
			// CustomValidator does not validate empty input by default.
			try
			{
				TimeSpan.Parse(args.Value);
			}
			catch
			{
				args.IsValid = false;
			}
		}
	}
}

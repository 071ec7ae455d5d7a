/*
 * Builds a settings page as one HTML table: a validation summary row, a header row per category
 * from Settings.Current with one label-and-editor row per setting, then a Save button row. Each
 * editor is created by reflection from the setting's EditorType and stored by setting ID. The
 * first load pushes stored values into the editors, and a valid Save click pulls them back out. A
 * small read-only title/subtitle pair type is also declared here.
 */
using System;
using System.Web.UI;
using System.Web.UI.WebControls;
using RalbeTo.Core.Settings;

namespace RalbeTo.UI
{
	/// <summary>
	/// Read-only pair of strings set once by the constructor; a default instance has both fields
	/// null.
	/// </summary>
	public struct ActionDescription
	{
		private string _title;
		private string _subtitle;

		public ActionDescription(string title, string subtitle)
		{
			_title = title;
			_subtitle = subtitle;
		}

		public string Title
		{
			get { return _title; }
		}

		public string Subtitle
		{
			get { return _subtitle; }
		}
	}
}

namespace RalbeTo.UI.SettingsUI
{
	internal class SettingsEditor : ControlBase, INamingContainer
	{
		/// <summary>
		/// Maps each setting's ID to its editor control; filled by BuildSetting and walked both
		/// when loading and when saving values, so every stored control must implement
		/// ISettingEditor.
		/// </summary>
		private System.Collections.Hashtable editors;
		private System.Web.UI.WebControls.Button saveButton;
		private ComponentValidationSummary validationSummary;
		/// <summary>
		/// Set only inside the save click of the current request, so the saved message shows once
		/// and not on later postbacks.
		/// </summary>
		private bool saved = false;

		public SettingsEditor() : base() { }

		private void BuildValidationRow()
		{
			validationSummary = new ComponentValidationSummary();
			Controls.Add(new LiteralControl(String.Format("<tr class=\"{0}\"><td colspan=\"2\">", CreateEditFormBase.ValidationSummaryRowClass)));
			Controls.Add(validationSummary);
			Controls.Add(new LiteralControl("</td></tr>"));
		}

		private void BuildButtonRow()
		{
			saveButton = new System.Web.UI.WebControls.Button();
			Controls.Add(new LiteralControl(String.Format("<tr class=\"{0}\"><td colspan=\"2\">", CreateEditFormBase.ButtonsRowClass)));
			Controls.Add(saveButton);
			Controls.Add(new LiteralControl("</td></tr>"));
		}

		private void BuildSettingCategories()
		{
			editors = new System.Collections.Hashtable();

			foreach (Core.Settings.Category category in Settings.Current.SettingCategories)
			{
				BuildSettingsCategory(category);
			}
		}

		private void BuildSettingsCategory(Core.Settings.Category category)
		{
			Controls.Add(new LiteralControl(String.Format("<tr class=\"{0}\"><td colspan=\"2\">{1}</td></tr>", CreateEditFormBase.HeaderRowClass, category.Name)));

			foreach (Setting setting in category.Settings)
			{
				BuildSetting(setting);
			}
		}

		private void BuildSetting(Setting setting)
		{
			System.Web.UI.Control editor;

			Type t = setting.EditorType;

			try
			{
				// The editor type needs a public constructor taking the Setting; a constructor
				// that throws surfaces as TargetInvocationException, rethrown below with the
				// type's name.
				editor = Activator.CreateInstance(t, new object[] { setting }) as Control;
			}
			catch (System.Reflection.TargetInvocationException)
			{
				throw new ApplicationException(String.Format("Target Invocation Exception on type {0}", setting.EditorType));
			}
			catch
			{
				throw;
			}

			//wrap the editor in cells

			Controls.Add(new LiteralControl(String.Format("<tr><td class=\"{1}\">{0}</td><td class=\"{2}\">",
				setting.Name, CreateEditFormBase.LabelCellClass, CreateEditFormBase.ControlCellClass)));
			Controls.Add(editor);
			Controls.Add(new LiteralControl("</td></tr>"));

			//store reference to editor

			editors[setting.ID] = editor;
		}

		protected override void CreateChildControls()
		{
			Controls.Add(new LiteralControl(String.Format("<div class=\"{1}\"><table cellpadding=\"0\" cellspacing=\"0\" class=\"{0}\">", CreateEditFormBase.TableClass, CreateEditFormBase.DivClass)));
			BuildValidationRow();
			BuildSettingCategories();
			BuildButtonRow();
			Controls.Add(new LiteralControl("</table></div>"));

			// Wired on every build, not only the first, because on postback the button is
			// recreated and needs this handler for its Click event to be raised.
			saveButton.Click += new EventHandler(saveButton_Click);

			// Initialized lives in view state, so stored values are loaded only on the first
			// request; on postbacks the editors keep what the user posted.
			if (!Initialized)
			{
				saveButton.Text = "Save";

				foreach (Guid settingID in editors.Keys)
				{
					RalbeTo.Core.Settings.ISettingEditor editor = editors[settingID] as ISettingEditor;
					editor.SettingValue = Settings.Current.GetValue(settingID);
				}

				Initialized = true;
			}

			base.CreateChildControls();
		}

		[System.ComponentModel.Browsable(false)]
		[System.ComponentModel.Bindable(false)]
		private bool Initialized
		{
			get
			{
				// A missing key means not yet initialized: null gives false.
				object o = ViewState["initialized"];
				return (o != null && (bool)o);
			}

			set
			{
				ViewState["initialized"] = value;
			}
		}

		protected override void Render(HtmlTextWriter writer)
		{
			if (saved)
			{
				writer.Write("<div class=\"SavedMessage\">Settings have been saved.</div>");
			}

			base.Render(writer);
		}

		private void saveButton_Click(object sender, EventArgs e)
		{
			if (Page.IsValid)
			{
				foreach (Guid settingID in editors.Keys)
				{
					ISettingEditor editor = editors[settingID] as ISettingEditor;
					Settings.Current.SetValue(settingID, editor.SettingValue);
				}

				saved = true;
			}
		}
	}
}

/*
 * Drop-down editor listing an Application Default entry with value -1, then every theme from
 * ForumTheme.GetThemes keyed by its ID string; the setting value is the selected item's value.
 */
using System.Web.UI.WebControls;
using RalbeTo.Core.Settings;
using RalbeTo.Forums.Components.Theme;

namespace RalbeTo.UI.SettingsUI
{
	internal class ThemeEditor : DropDownList, ISettingEditor
	{
		public ThemeEditor(Setting setting)
			: base()
		{
			Items.Add(new ListItem("Application Default", "-1"));

			foreach (ForumTheme.ReadOnlyForumTheme theme in ForumTheme.GetThemes())
			{
				Items.Add(new ListItem(theme.Name, theme.ID.ToString()));
			}
		}

		#region ISettingEditor Members

		string ISettingEditor.SettingValue
		{
			get
			{
				return this.SelectedValue;
			}
			set
			{
				this.ClearSelection();

				ListItem li = Items.FindByValue(value);

				// Any value not among the item values, including null, falls back to index 0, the
				// -1 default entry.
				if (li == null)
				{
					//No theme assigned. Default to first (Application Default), which is safe.
					this.SelectedIndex = 0; // = "-1"
				}
				else
				{
					li.Selected = true;
				}
			}
		}

		#endregion
	}
}

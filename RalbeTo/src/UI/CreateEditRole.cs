/*
 * Binds a Role to a form of a name box and a check box list of permissions through the overrides
 * the base form calls. The list offers one item per PermissionAttribute found on the types of the
 * linked assemblies, keyed by its GUID in normalized form. Stored permissions get the same
 * normalization when their items are ticked, and the ticked values are written back on save.
 */
using System;
using System.Collections;
using System.Reflection;
using System.Web.UI.WebControls;
using RalbeTo.Core;
using RalbeTo.Security;

namespace RalbeTo.UI
{
	/// <summary>
	///		Creates or edits a role: its name and the permissions it holds, chosen from every
	///		<see cref="PermissionAttribute"/> declared in the linked assemblies.
	/// </summary>
	internal class CreateEditRole
		: CreateEditFormBase
	{
		// Static controls
		private TextBox nameBox = null;
		private CheckBoxList permissionsBox = null;

		// Static rows
		private static CreateEditFormBase.CompositeRow[] _rows = new CreateEditFormBase.CompositeRow[]
		{
			new CreateEditFormBase.CompositeRow("Role Details", new string[]{}, new string[]{ }, new string[]{ }),
			new CreateEditFormBase.CompositeRow("Name", "Name", new string[]{ }, "nameBox"),
			new CreateEditFormBase.CompositeRow("Permissions", new string[]{ }, "permissionsBox")
		};

		// Property overrides
		protected override CreateEditFormBase.CompositeRow[] Rows
		{
			get { return _rows; }
		}
		protected override void SetDefaultProperties(CreateEditMode mode)
		{
			// Cleared first so repeated calls do not add items twice. Only attributes declared
			// directly on a type count, since inherit is false.
			permissionsBox.Items.Clear();
			foreach (Assembly assembly in Globals.GetLinkedAssemblies())
			{
				foreach (Type type in assembly.GetTypes())
				{
					foreach (PermissionAttribute permission in type.GetCustomAttributes(typeof(PermissionAttribute), false))
					{
						ListItem item = new ListItem(permission.Name, new Guid(permission.UniqueID).ToString());
						item.Attributes["title"] = permission.Description;
						permissionsBox.Items.Add(item);
					}
				}
			}
		}
		protected override void SetFromComponent(ComponentBase component)
		{
			Role role = component as Role;
			nameBox.Text = role.Name;
			foreach (string permission in role.Permissions)
			{
				// Normalized like the item values, so case or braces in the stored string do not
				// matter. A stored permission with no matching item is skipped, and it is dropped
				// on the next save because only ticked items are written back.
				ListItem item = permissionsBox.Items.FindByValue(new Guid(permission).ToString());
				if (item != null)
				{
					item.Selected = true;
				}
			}
		}
		protected override ComponentBase ExtractComponent(ComponentBase component)
		{
			Role role = (Role)component;
			role.Name = nameBox.Text;
			ArrayList permissions = new ArrayList();
			foreach (ListItem item in permissionsBox.Items)
			{
				if (item.Selected)
				{
					permissions.Add(item.Value);
				}
			}
			role.Permissions = (string[])permissions.ToArray(typeof(string));
			return role;
		}
		protected override ComponentBase CreateComponent(int id)
		{
			if (id == Settings.Current.NullIntID)
			{
				return Role.NewRole();
			}
			return Role.LoadRole(id);
		}
	}
}

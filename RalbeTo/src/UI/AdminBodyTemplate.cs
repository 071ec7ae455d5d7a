/*
 * Renders the body of an admin page by filling one of two embedded text templates, a login layout
 * or a normal layout, chosen by the constructor flag. Child controls are rendered to a string and
 * passed in as Content, together with the page's title, subtitle and the current version. The
 * normal layout also gets a nested menu: categories hold items, and an item whose container type
 * matches the current page holds that page's actions. Each level is built as dictionaries and
 * lists for the template to walk. Display callbacks on categories and items can hide them, or
 * change their text, before any markup is made.
 */
using System;
using System.IO;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;

using RalbeTo;
using RalbeTo.Web;
using RalbeTo.Components.Theme;

namespace RalbeTo.UI
{
	internal class AdminBodyTemplate : ControlBase
	{
		/// <summary>
		/// Fixed at construction; Render reads it to pick the login or normal layout.
		/// </summary>
		private bool _loginPage = false;

		public AdminBodyTemplate(bool loginPage)
		{
			_loginPage = loginPage;
		}
		
		/// <summary>
		/// Renders the children into a buffer instead of the real writer, so their markup can be
		/// placed inside the template's Content slot.
		/// </summary>
		private string GetChildren()
		{
			StringWriter childrenWriter = new StringWriter();
			HtmlTextWriter subWriter = new HtmlTextWriter(childrenWriter);
			RenderChildren(subWriter);

			return childrenWriter.ToString();
		}

		/// <summary>
		/// Page must be an AdminPageBase here, or the casts below throw.
		/// </summary>
		private void RenderLoginPage(HtmlTextWriter writer)
		{
			if(_loginTemplate == null)
			{
				_loginTemplate = LoadTemplateFromResource(typeof(AdminBodyTemplate), "Login.Layout.txt");
			}

			// Keys in this table are the placeholder names the login template expects.
			System.Collections.IDictionary parameters = new System.Collections.Hashtable();

			parameters["ActionTitle"] = ((AdminPageBase)Page).Description.Title;
			parameters["ActionSubtitle"] = ((AdminPageBase)Page).Description.Subtitle;
			parameters["Content"] = GetChildren();
			parameters["Version"] = Settings.CurrentVersion;

			writer.Write(_loginTemplate.Apply(parameters));
		}

		private void RenderNormalPage(HtmlTextWriter writer)
		{
			if(_normalTemplate == null)
			{
				_normalTemplate = LoadTemplateFromResource(typeof(AdminBodyTemplate), "Normal.Layout.txt");
			}

			System.Collections.IDictionary parameters = new System.Collections.Hashtable();


			parameters["ActionTitle"] = ((AdminPageBase)Page).Description.Title;
			parameters["ActionSubtitle"] = ((AdminPageBase)Page).Description.Subtitle;

			// Children are rendered only with a valid license, except on EditSettings, which still
			// shows its content when the license is not valid.
			if(Settings.Current.License.IsValid || Page is RalbeTo.Forums.Admin.Pages.EditSettings)
			{
				parameters["Content"] = GetChildren();
			}
			else
			{
				parameters["Content"] = String.Empty;
			}

			parameters["Menu"] = GenerateMenu();
			parameters["Version"] = Settings.CurrentVersion;

			// Stays empty for a Full key; any other key type adds exactly one message, so the
			// template always receives a list.
			System.Collections.ArrayList messages = new System.Collections.ArrayList();
			if(Settings.Current.License.KeyType != RalbeTo.Licensing.LicenseKeyType.Full)
			{
				System.Collections.IDictionary msgParams = new System.Collections.Specialized.ListDictionary();

				if(Settings.Current.License.KeyType == RalbeTo.Licensing.LicenseKeyType.Demo)
				{
					// Zero counts as still in trial, so DaysLeft 0 shows "0 Days Left"; only a
					// negative count gives the expired text.
					if(Settings.Current.License.DaysLeft >= 0)
					{
						msgParams["Message"] = String.Format("<strong>RalbeTo Forums</strong> Trial Version ({0} Days Left)<br/> Purchase the full version at <a style=\"color:blue\" href=\"http://www.vendor.example/forums\">www.vendor.example/forums</a>.", Settings.Current.License.DaysLeft);
					}
					else
					{
						msgParams["Message"] = String.Format("Your trial period has expired. <br/> Purchase the full version of RalbeTo Forums at <a style=\"color:blue\" href=\"http://www.vendor.example/forums\">www.vendor.example/forums</a>.");
					}
				}
				else
				{
					msgParams["Message"] = String.Format("Your license is not valid. <br/>Purchase the full version of RalbeTo Forums at <a style=\"color:blue\" href=\"http://www.vendor.example/forums\">www.vendor.example/forums</a>.");
				}

				messages.Add(msgParams);
			}

			parameters["Messages"] = messages;

			writer.Write(_normalTemplate.Apply(parameters));
		}

		/// <summary>
		/// Shared by all instances and loaded on the first render of each kind, then reused.
		/// </summary>
		private static Template _loginTemplate = null;
		private static Template _normalTemplate = null;

		/// <summary>
		/// Keeps the category order and drops categories that GenerateMenuCategory returns as null,
		/// meaning hidden.
		/// </summary>
		private System.Collections.ArrayList GenerateMenu()
		{
			System.Collections.ArrayList retval = new System.Collections.ArrayList();

			for(int i=0; i<RalbeTo.Menu.MenuCategory.Categories.Count; i++)
			{
				System.Collections.IDictionary tmp = GenerateMenuCategory(RalbeTo.Menu.MenuCategory.Categories[i]);

				if(tmp != null)
				{
					retval.Add(tmp);
				}
			}

			return retval;
		}

		private System.Collections.IDictionary GenerateMenuCategory(RalbeTo.Menu.MenuCategory category)
		{
			System.Collections.IDictionary retval = new System.Collections.Hashtable();
			System.Collections.ArrayList menuItems = new System.Collections.ArrayList();
			RalbeTo.Menu.MenuDisplayEventArgs e = new RalbeTo.Menu.MenuDisplayEventArgs(category);

			// The callback may clear e.Display or rewrite Command, Name and Description before
			// they are read below.
			if(category.DisplayCallback != null)
			{
				category.DisplayCallback(category, e);
			}

			if(e.Display)
			{
				// An empty Command gives a plain div with no link; all values are HTML-encoded
				// before being placed in the markup.
				if(e.Command != String.Empty)
				{
					retval["Menu.Category"] = String.Format("<a href=\"{0}\" title=\"{1}\">{2}</a>", HttpUtility.HtmlEncode(e.Command), HttpUtility.HtmlEncode(e.Description), HttpUtility.HtmlEncode(e.Name));
				}
				else
				{
					retval["Menu.Category"] = String.Format("<div title=\"{0}\">{1}</div>", HttpUtility.HtmlEncode(e.Description), HttpUtility.HtmlEncode(e.Name));
				}

				for(int i=0; i<category.Items.Count; i++)
				{
					System.Collections.IDictionary tmp = GenerateMenuItem(category.Items[i]);
					
					if(tmp != null)
					{
						menuItems.Add(tmp);
					}
				}
			}
			else
			{
				// Returning null here makes GenerateMenu skip the whole category, items included.
				return null;
			}

			retval["Item"] = menuItems;

			return retval;
		}

		private System.Collections.IDictionary GenerateMenuItem(RalbeTo.Menu.MenuItem item)
		{
			System.Collections.IDictionary retval = new System.Collections.Hashtable();
			System.Collections.ArrayList actions = new System.Collections.ArrayList();
			RalbeTo.Menu.MenuDisplayEventArgs e = new RalbeTo.Menu.MenuDisplayEventArgs(item);

			if(item.DisplayCallback != null)
			{
				item.DisplayCallback(item, e);
			}

			if(e.Display)
			{
				if(e.Command != String.Empty)
				{
					retval["Menu.Item"] = String.Format("<a href=\"{0}\" title=\"{1}\">{2}</a>", HttpUtility.HtmlEncode(e.Command), HttpUtility.HtmlEncode(e.Description), HttpUtility.HtmlEncode(e.Name));
				}
				else
				{
					retval["Menu.Item"] = String.Format("<div title=\"{0}\">{1}</div>", HttpUtility.HtmlEncode(e.Description), HttpUtility.HtmlEncode(e.Name));
				}

				// Actions attach only to the item whose ContainerType is the current page's type
				// or a base of it; for every other item the "Action" key is absent, not an empty
				// list.
				if(Page is AdminPageBase && 
					(Page.GetType() == item.ContainerType || Page.GetType().IsSubclassOf(item.ContainerType)))
				{
					RalbeTo.Menu.MenuDisplayEventArgs[] pageActions = ((AdminPageBase)Page).GetActions();
					foreach(RalbeTo.Menu.MenuDisplayEventArgs action in pageActions)
					{
						System.Collections.IDictionary tmp = GenerateMenuAction(action);

						if(tmp != null)
						{
							actions.Add(tmp);
						}
					}

					retval["Action"] = actions;
				}
			}
			else
			{
				return null;
			}

			return retval;
		}

		/// <summary>
		/// No callback is run here; the action arguments come from the page as they are, and only
		/// their Display flag is checked.
		/// </summary>
		private System.Collections.IDictionary GenerateMenuAction(RalbeTo.Menu.MenuDisplayEventArgs e)
		{
			System.Collections.IDictionary retval = new System.Collections.Hashtable();

			if(e.Display)
			{
				if(e.Command != String.Empty)
				{
                    retval["Menu.Action"] = String.Format("<a href=\"{0}\" title=\"{1}\">{2}</a>", HttpUtility.HtmlEncode(e.Command), HttpUtility.HtmlEncode(e.Description), HttpUtility.HtmlEncode(e.Name));
				}
				else
				{
					retval["Menu.Action"] = String.Format("<div title=\"{0}\">{1}</div>", HttpUtility.HtmlEncode(e.Description), HttpUtility.HtmlEncode(e.Name));
				}
			}
			else
			{
				return null;
			}

			return retval;
		}

		/// <summary>
		/// Only the constructor flag decides the layout.
		/// </summary>
		protected override void Render(HtmlTextWriter writer)
		{
			if(_loginPage)
			{
				RenderLoginPage(writer);
			}
			else
			{
				RenderNormalPage(writer);
			}
		}
	}
}

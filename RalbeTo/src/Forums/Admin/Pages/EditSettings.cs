/*
 * Hosts a settings editor inside a post form, wrapped in the base page's Template. The page
 * declares one required permission through RequirePermissions.
 */
using System.ComponentModel;
using System.Web;
using System.Web.SessionState;
using RalbeTo.Forums;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using RalbeTo.Forums.Admin.UI;
using RalbeTo.UI;
using RalbeTo.UI.SettingsUI;
using RalbeTo.Menu;

namespace RalbeTo.Forums.Admin.Pages
{
		[PageLink("~\\admin\\settings.aspx")]
		[MenuItem("Settings", "Manage Settings", "65dc48cb-365e-42ae-baa2-b721981d1677", "592d25cb-bb8b-49e3-9c86-c2406ef734da", 0, DisplayCallbackType = typeof(AdminMenuHandler), DisplayCallbackName = "SettingsCallback")]
		internal class EditSettings : AdminPageBase
		{
			private SettingsEditor settingsEditor;
			HtmlForm pageForm;
	
			override protected void FrameworkInitialize() 
			{
				pageForm = new HtmlForm();
				pageForm.ID = "pageForm";
				pageForm.Method = "post";
				
				// The editor is created during FrameworkInitialize, so it is already in the tree
				// when its post data and events are processed on a postback.
				settingsEditor = new SettingsEditor();
				((IParserAccessor)pageForm).AddParsedSubObject(settingsEditor);

				((IParserAccessor)Template).AddParsedSubObject(pageForm); 
				this.AddParsedSubObject(Template);
			}

			internal override ActionDescription Description
			{
				get{return new ActionDescription("Settings", "Make changes to the settings");}
			}
			
			/// <summary>
			/// A new one-element array is built on each read, so callers cannot change what later
			/// reads return.
			/// </summary>
			protected override string[] RequirePermissions
			{
				get
				{
					return new string[]{"8b668062-7ae5-4129-a0e8-65a1a31967ec"};
				}
			}
		}
}

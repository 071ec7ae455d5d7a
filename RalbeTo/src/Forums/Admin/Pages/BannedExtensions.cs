/*
 * Admin page for managing file extensions banned from upload, built like the other banned-item
 * pages. A BannedExtensionsList editor sits in a posting form in the admin body template, guarded
 * by a page-specific permission.
 */
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using RalbeTo.UI;
using RalbeTo.Menu;
using RalbeTo.Forums.Admin.UI;

namespace RalbeTo.Forums.Admin.Pages {
    [MenuItem("Banned File Extensions", "Manage Banned File Extensions", "1ec3a4c8-c841-41b4-bf61-ddf0d7b43319", "ef59bd61-1269-44e9-b395-4d629c2c8054", 10300, DisplayCallbackType = typeof(AdminMenuHandler), DisplayCallbackName = "BannedExtensionsCallback")]
    [PageLink("~\\admin\\BannedExtensions.aspx")]
    internal class BannedExtensions : AdminPageBase {
        BannedExtensionsList bannedExtensionsEditor;
        HtmlForm pageForm = new HtmlForm();

        /// <summary>
        /// Nesting order is editor, form, Template, page; the Template getter creates the body
        /// template on this first read.
        /// </summary>
        protected override void FrameworkInitialize() {
            pageForm.ID = "pageForm";
            pageForm.Method = "post";

			bannedExtensionsEditor = new BannedExtensionsList();
			((IParserAccessor)pageForm).AddParsedSubObject(bannedExtensionsEditor);
           
            ((IParserAccessor)Template).AddParsedSubObject (pageForm);
            
            this.AddParsedSubObject(Template);
        }

        /// <summary>
        /// Returns an empty array, so the page offers no menu actions, the same result as the base
        /// default.
        /// </summary>
        internal override MenuDisplayEventArgs[] GetActions() {
            return new MenuDisplayEventArgs[0];
        }

        /// <summary>
        /// Checked in AdminPageBase.OnInit in addition to the site administrator permission;
        /// lacking either sends the user to the login page.
        /// </summary>
        protected override string[] RequirePermissions {
            get {
                return new string[] { "91e87d2f-3467-44ca-8af7-4606dc2b5d0d" };
            }
        }

        internal override ActionDescription Description {
            get {
                return new ActionDescription("Banned File Extensions", "Manage file extensions that are banned from being uploaded as attachments.");
            }
        }
    }
}

/*
 * Admin page for managing banned IP addresses, whose entries may use * and ? wildcards as the page
 * description states. A BannedIPsList editor sits in a posting form in the admin body template.
 */
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using RalbeTo.UI;
using RalbeTo.Menu;
using RalbeTo.Forums.Admin.UI;

namespace RalbeTo.Forums.Admin.Pages {
    [MenuItem("Banned IP Addresses", "Manage Banned IP Addresses", "2ae4fc3d-30df-4bf6-9db6-dfa299b8ce99", "819a86f3-d1ae-45f9-a23a-f9ba0f78f83f", 10200, DisplayCallbackType = typeof(AdminMenuHandler), DisplayCallbackName = "BannedIPsCallback")]
    [PageLink("~\\admin\\BannedIPs.aspx")]
    internal class BannedIPs : AdminPageBase {
        BannedIPsList bannedIPEditor;
        HtmlForm pageForm = new HtmlForm();
 
        /// <summary>
        /// Adds the editor to the form before the form goes into Template, and Template to the page
        /// last, so the whole tree is in place before the page's later lifecycle stages.
        /// </summary>
        protected override void FrameworkInitialize() {
            pageForm.ID = "pageForm";
            pageForm.Method = "post";

            bannedIPEditor = new BannedIPsList();
            
            ((IParserAccessor)pageForm).AddParsedSubObject (bannedIPEditor);
           
            ((IParserAccessor)Template).AddParsedSubObject (pageForm);
            
            this.AddParsedSubObject(Template);
        }

        /// <summary>
        /// Users lacking this permission, or the site administrator permission, are redirected to
        /// the login page during OnInit.
        /// </summary>
        protected override string[] RequirePermissions {
            get {
                return new string[] { "ccaa0506-68ee-406b-8ccb-441fd695a051" };
            }
        }

        internal override ActionDescription Description {
            get {
                return new ActionDescription ("Banned IP Addresses", "Manage banned ip addresses below; may contain wildcards (*, ?)");
            }
        }
    }
}

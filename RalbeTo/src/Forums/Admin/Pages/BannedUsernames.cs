/*
 * Admin page for managing banned usernames: a BannedUsernamesList editor wrapped in a posting form
 * and the shared admin body template. It is reachable only with the site administrator permission
 * plus the one returned by RequirePermissions.
 */
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using RalbeTo.UI;
using RalbeTo.Menu;
using RalbeTo.Forums.Admin.UI;

namespace RalbeTo.Forums.Admin.Pages {
    [MenuItem("Banned Usernames", "Manage Banned Usernames", "cb55aab3-845d-4009-9ad9-595bad41ca12", "819a86f3-d1ae-45f9-a23a-f9ba0f78f83f", 10000, DisplayCallbackType = typeof(AdminMenuHandler), DisplayCallbackName = "BannedUsernamesCallback")]
    [PageLink("~\\admin\\BannedUsernames.aspx")]
    internal class BannedUsernames : AdminPageBase { 
		BannedUsernamesList bannedUserEditor;
		HtmlForm pageForm = new HtmlForm ();

        /// <summary>
        /// The form's ID and post method are set before it is attached. Template is first read
        /// here, which creates the AdminBodyTemplate that Render later writes out.
        /// </summary>
        protected override void FrameworkInitialize() {
            pageForm.ID = "pageForm";
            pageForm.Method = "post";

			bannedUserEditor = new BannedUsernamesList ();
            
            ((IParserAccessor)pageForm).AddParsedSubObject (bannedUserEditor);
           
            ((IParserAccessor)Template).AddParsedSubObject (pageForm);
            
            this.AddParsedSubObject(Template);
        }

        protected override string[] RequirePermissions {
            get {
                return new string[] { "60ba25b3-b87c-42cc-906b-1b292d2f5e8a" };
            }
        }

        /// <summary>
        /// Overrides the base Description, which would otherwise throw NotSupportedException.
        /// </summary>
        internal override ActionDescription Description {
            get {
                return new ActionDescription ("Banned Usernames", "Manage banned usernames addresses below; may contain wildcards (*, ?)");
            }
        }
    }
}

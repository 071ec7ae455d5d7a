/*
 * Admin page for managing banned email addresses. It hosts a BannedEmailsList editor inside a
 * posting form inside the shared admin body template, and admits only users holding an extra
 * permission on top of site administrator.
 */
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using RalbeTo.Menu;
using RalbeTo.UI;

namespace RalbeTo.Forums.Admin.Pages {
    [MenuItem("Banned Emails", "Manage Banned Emails", "cf273f40-1f76-4c6d-bf5a-5cdd8adbb3bb", "819a86f3-d1ae-45f9-a23a-f9ba0f78f83f", 10100, DisplayCallbackType = typeof (AdminMenuHandler), DisplayCallbackName = "BannedEmailsCallback")]
    [PageLink("~\\admin\\BannedEmails.aspx")]
    internal class BannedEmails : AdminPageBase {
        BannedEmailsList bannedEmailsEditor;
        HtmlForm pageForm = new HtmlForm();
 
        /// <summary>
        /// Builds the control tree innermost first: editor into form, form into Template, Template
        /// into the page. Reading Template here also creates it, which Render relies on.
        /// </summary>
        protected override void FrameworkInitialize() {
            pageForm.ID = "pageForm";
            pageForm.Method = "post";

            bannedEmailsEditor = new BannedEmailsList();
            
            ((IParserAccessor)pageForm).AddParsedSubObject (bannedEmailsEditor);
           
            ((IParserAccessor)Template).AddParsedSubObject (pageForm);
            
            this.AddParsedSubObject(Template);
        }

        protected override string[] RequirePermissions {
            get {
                return new string[] { "dbedfccf-4502-48e3-b785-eae2f8fde715" };
            }
        }

       internal override RalbeTo.UI.ActionDescription Description {
            get {
                return new ActionDescription ("Banned Emails", "Manage banned email addresses below; may contain wildcards (*, ?)");
            }
        }
    }
}

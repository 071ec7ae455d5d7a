/*
 * Admin page that hosts a ContactMessageEditor in a posting form inside the admin body template,
 * for sending a contact message.
 */
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using RalbeTo.Security;
using RalbeTo.UI;
using RalbeTo.Menu;

namespace RalbeTo.Forums.Admin.Pages {
    [MenuItem("Contact", "Contact RalbeTo Inc.", "4cdfe878-20ef-4af9-9e2f-2c262a583e0a", "bc0de21b-7beb-4cf0-952b-59d2cefe0e6e")]
    [PageLink("~\\admin\\contact.aspx")]
    internal class ContactMessagePage : AdminPageBase {
        ContactMessageEditor messageEditor;
        HtmlForm pageForm = new HtmlForm();

        /// <summary>
        /// Same nesting as the other admin pages. With no RequirePermissions override, OnInit
        /// checks the site administrator permission alongside the base empty permission list.
        /// </summary>
        protected override void FrameworkInitialize() {
            pageForm.ID = "pageForm";
            pageForm.Method = "post";

            messageEditor = new ContactMessageEditor();
            
            ((IParserAccessor)pageForm).AddParsedSubObject (messageEditor);
           
            ((IParserAccessor)Template).AddParsedSubObject (pageForm);
            
            this.AddParsedSubObject(Template);
        }

        internal override ActionDescription Description {
			get {
				return new ActionDescription("Contact", "Send a message to RalbeTo Inc.");
			}
		}
    }
}

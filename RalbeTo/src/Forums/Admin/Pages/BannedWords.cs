/*
 * Admin page for banned words that switches views by the action query-string value: normally a
 * BannedWordsList editor, and with action=import an ImportBannedWord control. Both sit in one
 * posting form in the admin body template. The import control starts hidden and LoadHandler
 * reveals it. A successful import redirects back to the plain page URL, which shows the list
 * again.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using RalbeTo.UI;
using RalbeTo.Menu;
using RalbeTo.Forums.Admin.UI;

namespace RalbeTo.Forums.Admin.Pages {
    [MenuItem("Banned Words", "Manage Banned Words", "42b5c6a9-6e45-413c-9dde-4352080ebced", "ef59bd61-1269-44e9-b395-4d629c2c8054", 10000, DisplayCallbackType = typeof(AdminMenuHandler), DisplayCallbackName = "BannedWordsCallback")]
    [PageLink("~\\admin\\BannedWords.aspx")]
    internal class BannedWords : AdminPageBase {
        ImportBannedWord importBannedWord;
        BannedWordsList bannedWordsEditor;
        HtmlForm pageForm = new HtmlForm();

        protected override void FrameworkInitialize() {
            pageForm.ID = "pageForm";
            pageForm.Method = "post";

			importBannedWord = new ImportBannedWord ();
			// Hidden by default, so a request without action=import shows only the list.
			importBannedWord.Visible = false;

			((IParserAccessor)pageForm).AddParsedSubObject (importBannedWord);
			
			bannedWordsEditor = new BannedWordsList();
			((IParserAccessor)pageForm).AddParsedSubObject (bannedWordsEditor);
           
            ((IParserAccessor)Template).AddParsedSubObject (pageForm);
            
            this.AddParsedSubObject(Template);

			// Handlers are attached after the tree is built; the Load handler runs on every
			// request, postbacks included.
			importBannedWord.Success += new EventHandler (iBannedWord_Success);

			this.Load += new EventHandler (LoadHandler);
        }

		void LoadHandler (object sender, EventArgs e) {
			string action = Request.QueryString["action"];

			// The comparison is exact and case-sensitive, so action=Import keeps the list view.
			if (action == "import") {
				importBannedWord.Visible = true;
				bannedWordsEditor.Visible = false;
			}
		}
		
		void iBannedWord_Success (object sender, EventArgs e) {
			// Redirects to the page URL without a query string and ends the response, which leaves
			// import mode.
			Response.Redirect (BannedWords.GetPageUri (typeof (BannedWords)), true);
		}

        protected override string[] RequirePermissions {
            get {
                return new string[] { "59450de7-36e0-4269-8f8b-6164d29fd254" };
            }
        }

		internal override MenuDisplayEventArgs[] GetActions () {
			MenuDisplayEventArgs[] actions = new MenuDisplayEventArgs[2];

			// The export link points at export.aspx with export=bannedwords. The import link is
			// this page's own URI with action=import, the same value LoadHandler and Description
			// check.
			actions[0] = new MenuDisplayEventArgs("Export", "Export Banned Words To XML", String.Format("{0}?export=bannedwords", Globals.UriHelper("~\\export.aspx")), true);
			actions[1] = new MenuDisplayEventArgs ("Import", "Import Banned Words From XML", String.Format ("{0}?action=import", BannedWords.GetPageUri (typeof (BannedWords))), true);

			return actions;
		}

		internal override ActionDescription Description {
			get {
				string action = Request.QueryString["action"];

				if (action == "import") {
					return new ActionDescription ("Import Banned Words", "Import banned words from an xml file.");
				} else {
					return new ActionDescription ("Banned Words", "Manage words that are banned from being used in the Forums.");
				}
			}
		}
    }
}

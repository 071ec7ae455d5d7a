/*
 * Shows a fixed "An error has occurred." message inside a post form in the base page's Template,
 * with a matching fixed title and description. No detail about the actual error is shown.
 */
using System.Web.UI;
using System.Web.UI.HtmlControls;
using RalbeTo.UI;

namespace RalbeTo.Forums.Admin.Pages
{
		[PageLink("~\\admin\\error.aspx")]
		internal class ErrorPage : AdminPageBase
		{
			HtmlForm pageForm;
	
			override protected void FrameworkInitialize() 
			{
				pageForm = new HtmlForm();
				pageForm.ID = "pageForm";
				pageForm.Method = "post";
				
				((IParserAccessor)pageForm).AddParsedSubObject(new LiteralControl("<div class=\"Message\">An error has occurred.</div>"));

				((IParserAccessor)Template).AddParsedSubObject(pageForm); 
				this.AddParsedSubObject(Template);
			}

			internal override ActionDescription Description
			{
				get{return new ActionDescription("Error", "An error has occurred.");}
			}
		}
}

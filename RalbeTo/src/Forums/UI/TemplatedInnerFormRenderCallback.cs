/*
 * Delegate for callbacks that write output through a supplied HtmlTextWriter.
 */
namespace RalbeTo.Forums.UI
{
	using System.Web.UI;

	internal delegate void TemplatedInnerFormRenderCallback(HtmlTextWriter writer);
}

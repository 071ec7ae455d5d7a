using System;
using System.Web.UI;

namespace RalbeTo.Forums.UI
{
	/// <summary>
	/// The body of a forum page's form. Its children stay in the control tree, so they get their
	/// events and postbacks; the page renders them itself, into its layout section, through
	/// RenderCallback.
	/// </summary>
	internal class TemplatedInnerForm : Control, INamingContainer
	{
		/// <summary>
		/// Renders the form's content instead of the children; without it the children render in
		/// order.
		/// </summary>
		public event TemplatedInnerFormRenderCallback RenderCallback;

		public TemplatedInnerForm()
		{
		}

		/// <summary>
		/// Adds a child control; pages call it while they build their tree.
		/// </summary>
		public new void AddParsedSubObject(object obj)
		{
			base.AddParsedSubObject(obj);
		}

		protected override void Render(HtmlTextWriter writer)
		{
			if (RenderCallback != null)
				RenderCallback(writer);
			else
				RenderChildren(writer);
		}
	}
}

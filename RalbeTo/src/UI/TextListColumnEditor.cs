/*
 * Edits one list column value through a child TextBox. When ControlMode is Unset it shows the
 * value as HTML-encoded text, and otherwise it shows the input box. Width, Clear and Value each
 * call EnsureChildControls first, so the box exists before its text or width is touched.
 */
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace RalbeTo.UI
{
	internal class TextListColumnEditor : ListColumnControl, INamingContainer
	{
		private System.Web.UI.WebControls.TextBox editBox;

		public TextListColumnEditor(CreateEditMode controlMode) : base(controlMode)
		{ }

		protected override void CreateChildControls()
		{
			this.editBox = new TextBox();
			this.Controls.Add(this.editBox);

			base.CreateChildControls ();
		}

		protected override void Render(HtmlTextWriter writer)
		{
			if (ControlMode == CreateEditMode.Unset)
				HttpUtility.HtmlEncode( editBox.Text, writer );
			else
				editBox.RenderControl(writer);
		}

		private bool Initialized
		{
			get
			{
				object initialized = ViewState["initialized"];
				return (initialized != null && (bool)initialized == true);
			}
			set
			{
				ViewState["initialized"] = value;
			}
		}

		public override string Width
		{
		  set
		  {
			  EnsureChildControls();
			  
			  this.editBox.Width = new Unit(value);
		  }
		}

		public override void Clear()
		{
			EnsureChildControls();

			editBox.Text = string.Empty;
		}

		public override object Value
		{
		    get
		    {
					EnsureChildControls();

					return editBox.Text;
		    }
			set
			{
				EnsureChildControls();

				// The value must be a string or null; any other type fails the cast.
				editBox.Text = (string)value;
			}
		}
	}
}

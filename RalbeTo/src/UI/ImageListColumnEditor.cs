using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;

namespace RalbeTo.UI
{
	/// <summary>
	///		Shows an image of a list row, or a file box to upload a new one. The value set is the
	///		link of the current image; the value read is the file posted.
	/// </summary>
	internal class ImageListColumnEditor : ListColumnControl, INamingContainer
	{
		private HtmlInputFile fileBox;

		public ImageListColumnEditor( CreateEditMode controlMode ) : base( controlMode )
		{ }

		protected override void CreateChildControls()
		{
			this.fileBox = new HtmlInputFile();
			this.fileBox.ID = "fileBox";
			this.Controls.Add( this.fileBox );

			base.CreateChildControls();
		}

		/// <summary>
		///		Link of the current image, kept across postbacks.
		/// </summary>
		private string ImageLink
		{
			get { return ViewState[ "imageLink" ] as string; }
			set { ViewState[ "imageLink" ] = value; }
		}

		/// <summary>
		///		Unset mode shows the image only. Edit shows the image and the file box, Create the
		///		file box.
		/// </summary>
		protected override void Render( HtmlTextWriter writer )
		{
			if( ImageLink != null && ImageLink != string.Empty )
				writer.Write( "<img src=\"{0}\" alt=\"\" border=\"0\" />" , HttpUtility.HtmlAttributeEncode( ImageLink ) );
			if( ControlMode != CreateEditMode.Unset )
			{
				if( ControlMode == CreateEditMode.Edit )
					writer.Write( "<br />" );
				fileBox.RenderControl( writer );
			}
		}

		public override string Width
		{
			set
			{
				EnsureChildControls();

				fileBox.Style[ "width" ] = value;
			}
		}

		public override void Clear()
		{
			ImageLink = null;
		}

		/// <summary>
		///		Gets the posted file (empty when none was chosen); sets the link of the image shown.
		/// </summary>
		public override object Value
		{
			get
			{
				EnsureChildControls();

				return fileBox.PostedFile;
			}
			set
			{
				ImageLink = ( string ) value;
			}
		}
	}
}

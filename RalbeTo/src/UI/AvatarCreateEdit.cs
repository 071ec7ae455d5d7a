/*
 * Edits one avatar: a file upload box, a preview image and a delete checkbox, laid out through
 * either an embedded template or the current layout provider. SetAvatarID stores the current
 * avatar and its image ID in view state; OnPreRender uses the image ID to show or hide the
 * preview. Reading AvatarID applies the posted form. An uploaded image becomes a new avatar that
 * replaces the old one and raises NewAvatar. A checked delete box with no upload removes the
 * current avatar. The getter saves and deletes records, so each read acts on the posted data
 * again.
 */
using System;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using RalbeTo.Components.Theme;
using RalbeTo.Components;
using RalbeTo.Forums;

namespace RalbeTo.UI
{
	internal class AvatarCreateEdit : ControlBase, INamingContainer
	{
		/// <summary>
		/// Created in CreateChildControls; callers reach them only after EnsureChildControls.
		/// </summary>
		protected HtmlInputFile _uploadFile;
		protected HtmlImage _img;
		protected CheckBox _deleteAvatar;

		public AvatarCreateEdit()
		{
		}

		protected override void CreateChildControls()
		{
			_uploadFile = new HtmlInputFile();
			_img = new HtmlImage();
			_deleteAvatar = new CheckBox();

			Controls.Add(_uploadFile);
			Controls.Add(_img);
			Controls.Add(_deleteAvatar);

			// Fixed IDs inside this naming container let posted values map back to the same
			// controls.
			_uploadFile.ID = "uploadFileBox";
			_img.ID = "imageBox";
			_deleteAvatar.ID = "deleteAvatarBox";

			// Only a hint to the browser's file picker; the server checks the upload through
			// img.IsValid.
			_uploadFile.Accept = "image/jpeg, image/gif, image/png";

			_deleteAvatar.Text = "Delete Current Avatar";
		}

		/// <summary>
		/// Key for the handler in the Events list, shared by all instances.
		/// </summary>
		private static object NewAvatarEvent = new object();
		public event EventHandler NewAvatar
		{
			add
			{
				Events.AddHandler(NewAvatarEvent, value);
			}
			remove
			{
				Events.RemoveHandler(NewAvatarEvent, value);
			}
		}

		private static Template DefaultLayout = null;
		/// <summary>
		/// Both paths fill the same three parameter names; only the template source differs.
		/// </summary>
		protected override void Render(HtmlTextWriter writer)
		{
			System.Collections.IDictionary parameters = null;    

			if(RalbeTo.Context.Current.LayoutProvider == null)
			{
				if(DefaultLayout == null) 
				{
					DefaultLayout = LoadTemplateFromResource(typeof(AvatarCreateEdit), "AvatarCreateEdit.Layout.txt");
				}

				parameters = new System.Collections.Hashtable();
			}
			else
			{
				parameters = GetLayoutProvider().GetParameterSet();
			}

			AddToParameters(parameters, "ImageBox", _img);
			AddToParameters(parameters, "DeleteBox", _deleteAvatar);
			AddToParameters(parameters, "UploadBox", _uploadFile);

			if(RalbeTo.Context.Current.LayoutProvider == null)
			{
				writer.Write(DefaultLayout.Apply(parameters));
			}
			else
			{
				writer.Write(GetLayout("SD_AvatarEditor").ApplySection("Layout", parameters));
			}
		}

		public virtual int AvatarID
		{
			get 
			{
				return GetAvatarID();
			}
			set 
			{
				SetAvatarID(value);
			}
		}

		protected virtual int GetAvatarID()
		{
			EnsureChildControls();

			int id = Settings.Current.NullIntID;
			object val = ViewState["avatarID"];
			if(val != null) id = (int)val;
			
			// An upload counts only when a file was posted with nonzero length and a non-empty
			// name; otherwise the delete checkbox is considered.
			if(_uploadFile.PostedFile != null && _uploadFile.PostedFile.ContentLength != 0 && _uploadFile.PostedFile.FileName != String.Empty)
			{
				RalbeTo.Components.Image img = RalbeTo.Components.Image.NewImage();				
				// GetFileName keeps just the name, dropping any client-side folder path.
				img.Filename = System.IO.Path.GetFileName(_uploadFile.PostedFile.FileName);
				img.FileSize = _uploadFile.PostedFile.ContentLength;
				img.ContentType = _uploadFile.PostedFile.ContentType;

				if(img.IsValid)
				{
					img.SavedImage = RalbeTo.Components.Image.GetThumbnail(_uploadFile.PostedFile.InputStream, ForumApplication.AvatarWidth, ForumApplication.AvatarHeight);
				}

				// Checked again after the thumbnail step, so a rejection at either point is
				// reported through the context and returns NullIntID without saving anything.
				if(!img.IsValid)
				{
					RalbeTo.Context.Current.AddInvalidComponent(img);

					return Settings.Current.NullIntID;
				}

				img.Save();

                RalbeTo.Components.Avatar av = Avatar.NewAvatar();
				av.IsLibraryItem = false;
				av.Image = img;

				if(!av.IsValid) 
				{
					if(img.IsNew) RalbeTo.Components.Image.Delete(img.ID);

					throw new Exception("Invalid avatar -- this should NEVER happen");
				}

				// The previous avatar is removed only after the new one validated, and before the
				// new one is saved.
				if(id != Settings.Current.NullIntID)
				{
					Avatar.Delete(id, false);
				}

				av.Save();

				// Handlers run after the save and get EventArgs.Empty; the new ID reaches the
				// caller only as the return value.
				if(Events[NewAvatarEvent] != null)
				{
					((EventHandler)Events[NewAvatarEvent])(this, EventArgs.Empty);
				}

				return av.ID;
			}
			else
			{
				// Without an upload the checkbox acts only when an avatar exists, and the result
				// is NullIntID; view state is not changed here.
				if(id != Settings.Current.NullIntID && _deleteAvatar.Checked)
				{
					Avatar.Delete(id, false);

					return Settings.Current.NullIntID;
				}
				else
				{										
					return id;
				}
			}	
		}

		protected virtual void SetAvatarID(int id)
		{
			EnsureChildControls();

			// The image ID is kept only for a real avatar; a null ID clears it.
			ViewState["avatarID"] = id;

			if(id != Settings.Current.NullIntID)
			{
				ViewState["imageID"] = Avatar.GetImageID(id);
			}
			else
			{
				ViewState.Remove("imageID");
			}
		}		

		/// <summary>
		/// No stored image ID means no avatar, so the preview and delete box are hidden.
		/// </summary>
		protected override void OnPreRender(EventArgs e)
		{
			base.OnPreRender(e);
			object val = ViewState["imageID"];
			if(val == null) 
			{
				_img.Visible = false;
				_deleteAvatar.Visible = false;

				return;
			}
			
			_deleteAvatar.Visible = true;
			_img.Visible = true;

			// The image ID from view state goes into the avatarID query value, e.g. 42 gives
			// "...image.aspx?avatarID=42".
			_img.Src = String.Format("{0}?avatarID={1}", Globals.UriHelper("~\\image.aspx"), (int)val);
		}
	}
}

/*
 * Serves a theme image by the numeric ID in the requested file name. A linked image is sent to its
 * external address by redirect. A stored image is written as is, unless a thumbnail is requested
 * and the image is larger than 80 pixels on either side; then a scaled JPEG is written instead.
 */
using RalbeTo.Forums.Components.Theme;
using System;
using System.Drawing;
using System.IO;
using System.Web;
namespace RalbeTo.Forums.Components.Web
{
	public class ThemeImageHandler : IHttpHandler
	{
		public ThemeImageHandler()
		{
		}
		public void ProcessRequest(HttpContext context)
		{
			Context.Init();
			ForumContext.Init();
			ForumContext.Current.InitFromQueryString();
			ForumTheme theme = ForumTheme.ResolveThemeFromContext(context);
			// A name such as "7.png" looks up image 7; a non-numeric name makes Convert.ToInt32
			// throw.
			ThemeImage themeImage = theme.FindImage(Convert.ToInt32(Path.GetFileNameWithoutExtension(context.Request.Path)));
			if (themeImage == null)
			{
				return;
			}
			// A linked image has no bytes to send, so the client is redirected through
			// GetExternalLink.
			if (themeImage.ImageType == ThemeImage.ThemeImageType.Linked)
			{
				context.Response.Redirect(ForumApplication.Current.GetExternalLink(themeImage.Uri));
				return;
			}
			// In thumb mode, an image no larger than 80x80 falls through and is sent unchanged.
			if (context.Request["mode"] == "thumb")
			{
				using (MemoryStream stream = new MemoryStream(themeImage.Content))
				using (Bitmap bitmap = new Bitmap(stream))
				if (bitmap.Height > 80 | bitmap.Width > 80)
				{
					// Scaling keeps the aspect ratio. For a 200x100 image, scale = 0.4, giving
					// 80x40, always re-encoded as JPEG.
					float scale = 80f / (float)Math.Max(bitmap.Width, bitmap.Height);
					// The new sizes are truncated: a 250x90 image gives a scale of 0.32 and
					// becomes 80x28.
					using (Bitmap thumbnail = new Bitmap(bitmap, new Size((int)((float)bitmap.Width * scale), (int)((float)bitmap.Height * scale))))
					{
						context.Response.ContentType = "image/jpeg";
						thumbnail.Save(context.Response.OutputStream, System.Drawing.Imaging.ImageFormat.Jpeg);
					}
					return;
				}
			}
			context.Response.ContentType = themeImage.ContentType;
			context.Response.OutputStream.Write(themeImage.Content, 0, themeImage.Content.Length);
		}
		public bool IsReusable
		{
			get
			{
				return false;
			}
		}
	}
}

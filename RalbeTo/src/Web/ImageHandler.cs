/*
 * Sends a stored image as the response, chosen by an id or avatarID query value, and lets ASP.NET
 * cache the result. Anything that goes wrong while loading or writing is recorded. The client then
 * gets a generated JPEG carrying an error message instead, so the response is an image in every
 * case.
 */
using System;
using System.Drawing;
using System.Web;
using RalbeTo.Components;

namespace RalbeTo.Web {
	/// <summary>
	/// This class is used to get an image out of the database.
	/// </summary>
	public class ImageHandler:IHttpHandler {
		public ImageHandler() {
		}
		public void ProcessRequest(HttpContext context) {
			// With neither parameter present, control drops straight to the error image.
			if(context.Request.QueryString["id"] != null || context.Request.QueryString["avatarID"] != null) {
				try {
					Components.Image image	= null;
					// id wins when both parameters are given.
					if(context.Request.QueryString["id"] != null) {
						// A non-numeric value makes Convert.ToInt32 throw, which ends in the error
						// image.
						image	= Components.Image.LoadImage(Convert.ToInt32(context.Request.QueryString["id"]));
					} else {
						image	= Components.Image.LoadFromAvatarID(Convert.ToInt32(context.Request.QueryString["avatarID"]));
					}

					context.Response.ContentType	= image.ContentType;
					context.Response.OutputStream.Write(image.SavedImage, 0, image.SavedImage.Length);
					// Cached on the server for 90 minutes, with a separate entry for each id and
					// avatarID value.
					context.Response.Cache.SetCacheability(HttpCacheability.Server);
					context.Response.Cache.SetExpires(DateTime.Now.AddMinutes(90));
					context.Response.Cache.SetAllowResponseInBrowserHistory(true);
					context.Response.Cache.SetValidUntilExpires(true);
					context.Response.Cache.VaryByParams["id"]			= true;
					context.Response.Cache.VaryByParams["avatarID"]		= true;

					// Returning here skips the error image below.
					return;
				} catch(Exception err) {
					ExceptionTracker.RecordException(err);
				}
			}

			// Create an image with an error message on it
			using(System.Drawing.Image errorImage = new Bitmap(250, 70)) {
				using(Graphics g = Graphics.FromImage(errorImage)) {
					// The white fill matches the bitmap size, and the text is centred in the same
					// 250 by 70 rectangle.
					g.FillRectangle(Brushes.White, 0, 0, 250, 70);
					using(Font font = new Font("Verdana", 10, FontStyle.Bold)) {
						StringFormat format = new StringFormat(StringFormat.GenericDefault);
						format.Alignment		= StringAlignment.Center;
						format.LineAlignment	= StringAlignment.Center;
						format.FormatFlags		= format.FormatFlags | StringFormatFlags.FitBlackBox;
						g.DrawString("Error processing this request.", font, Brushes.Black, RectangleF.FromLTRB(0, 0, 250, 70), format);
					}

					context.Response.ContentType	= "image/jpeg";
					errorImage.Save(context.Response.OutputStream, Components.Image.JpegEncoder, Components.Image.JpegParams);
				}
			}
		}

		public bool IsReusable {
			get {
				return false;
			}
		}
	}
}

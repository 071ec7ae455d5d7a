using System;
using System.Web;
using System.IO;
using System.Globalization;

namespace RalbeTo.Forums.Admin.Pages.Images {
    public class ResourceImagesHandler : IHttpHandler {
        void IHttpHandler.ProcessRequest(HttpContext context) {
            // The resource name is the handler's namespace plus the file name without its
            // extension. For example, ".../images/editIcon.gif.aspx" looks up
            // "RalbeTo.Forums.Admin.Pages.Images.editIcon.gif".
            string resourceName = String.Format("{0}.{1}", this.GetType ().Namespace, Path.GetFileNameWithoutExtension(context.Request.Path));

            // The type comes from the resource's own extension (gif in "editIcon.gif.aspx"); any
            // extension other than jpg, jpeg, png or gif leaves ContentType null.
            context.Response.ContentType = GetContentType(Path.GetFileNameWithoutExtension(context.Request.Path));

            // GetManifestResourceStream returns null when no resource matches: that image is not found.
            using (Stream resStream = this.GetType().Assembly.GetManifestResourceStream(resourceName)) {
                if (resStream == null) {
                    context.Response.StatusCode = 404;
                    return;
                }
                byte[] imageData = new byte[resStream.Length];

                resStream.Read(imageData, 0, imageData.Length);

                context.Response.OutputStream.Write(imageData, 0, imageData.Length);
            }

            context.Response.Cache.SetCacheability(HttpCacheability.Public);
            // Expiry is 90 minutes from the server's local clock. The response is publicly
            // cacheable.
            context.Response.Cache.SetExpires(DateTime.Now.AddMinutes(90));
            context.Response.Cache.SetAllowResponseInBrowserHistory(false);
            context.Response.Cache.SetValidUntilExpires(true);
        }

        private string GetContentType(string filename) {
            switch (Path.GetExtension(filename).ToLower(CultureInfo.InvariantCulture)) {
                case ".jpeg":
                case ".jpg":
                    return "image/jpeg";

                case ".png":
                    return "image/png";

                case ".gif":
                    return "image/gif";

                default:
                    return null;
            }
        }

        /// <summary>
        /// A new handler instance is used for each request.
        /// </summary>
        public bool IsReusable {
            get { return false; }
        }
    }
}

/*
 * Base classes for pages. PageBase resolves a page type to its URL through PageLinkAttribute,
 * looks up layouts through the current context, and renders controls into parameter strings.
 * AdminPageBase adds the admin shell: OnInit redirects users lacking the required permissions to
 * the login page, the body template is built lazily, and only that template is rendered, so
 * subclasses must put their controls into Template.
 */
using System;
using System.IO;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Collections;
using RalbeTo.UI;
using RalbeTo.Components.Theme;
using RalbeTo.Menu;
using RalbeTo.Security;

namespace RalbeTo.UI {
    public class PageBase : Page {
		/// <summary>
		/// Reads only attributes declared on the type itself (inherit false) and uses the first
		/// one. E.g. typeof(BannedWords) yields "~\admin\BannedWords.aspx" passed through
		/// Globals.UriHelper; a type without the attribute throws.
		/// </summary>
		public static string GetPageUri (Type type) {
			PageLinkAttribute[] links = (PageLinkAttribute[]) type.GetCustomAttributes (typeof (PageLinkAttribute), false);

			if (links.Length == 0) {
				throw new Exception ("cannot find pagelinkattribute");
			}

			return Globals.UriHelper(links[0].HREF);
		}

        protected ILayoutProvider GetLayoutProvider() {
            if (RalbeTo.Context.Current == null) {
                return null;
            }

            return RalbeTo.Context.Current.LayoutProvider;
        }

        protected RalbeTo.Components.Theme.Layout GetLayout(string layoutID) {
            ILayoutProvider obj = GetLayoutProvider();

            if (obj == null) {
                return null;
            }

            return obj.GetLayout(layoutID);
        }

        /// <summary>
        /// Always sets the key, replacing any earlier value. It stores a visible control's rendered
        /// HTML, or an empty string for an invisible control or one that renders nothing.
        /// </summary>
        protected void AddToParameters(IDictionary parameters, string parameter, Control ctrl) {
            if (ctrl.Visible) {
                StringWriter temp = new StringWriter();
                HtmlTextWriter writer = new HtmlTextWriter(temp);

                ctrl.RenderControl(writer);

                string val = temp.ToString();

                if (val != String.Empty) {
                    parameters[parameter] = val;
                } else {
                    parameters[parameter] = String.Empty;
                }
            } else {
                parameters[parameter] = String.Empty;
            }
        }
    }

	[RalbeTo.Core.Permission ("Site Administrator", "The base ability required to use the control panel.", "38f3e04b-8d29-4002-9d43-fc21a4a79ae8")]
	public class AdminPageBase : PageBase, RalbeTo.Menu.IMenuItemContainer {
		public const string SiteAdministratorPermission = "38f3e04b-8d29-4002-9d43-fc21a4a79ae8";

		Control _bodyTemplate = null;

		public AdminPageBase () {
		}

		protected override void OnInit (EventArgs e) {
			// The login page is exempt, since redirecting it to itself would loop.
			if (! (this is RalbeTo.Forums.Admin.Pages.LoginPage)) {
				if (! RalbeTo.Security.User.CurrentUser.HasPermission (SiteAdministratorPermission) || ! RalbeTo.Security.User.CurrentUser.HasPermission (RequirePermissions)) {
					// The redirect ends the response, so base.OnInit never runs for a rejected
					// user.
					this.ForceLogin (false);
				}
			}

			base.OnInit (e);
		}

        protected virtual string[] RequirePermissions {
            get {
                return new string[0];
            }
        }

		protected void ForceLogin (bool backLink) {
			if (backLink) {
				// Passes the current URL, URL-encoded, as the login page's redirect query value.
				Response.Redirect (String.Format ("{0}?redirect={1}", PageBase.GetPageUri (typeof (RalbeTo.Forums.Admin.Pages.LoginPage)), this.Context.Server.UrlEncode (this.Request.Url.ToString ())), true);
			} else {
				Response.Redirect (PageBase.GetPageUri (typeof (RalbeTo.Forums.Admin.Pages.LoginPage)), true);
			}
		}

		protected Control Template {
			get { 
				// Created on first read; the flag tells AdminBodyTemplate whether this page is the
				// login page.
				if (_bodyTemplate == null) {
					_bodyTemplate = new AdminBodyTemplate ((this is RalbeTo.Forums.Admin.Pages.LoginPage));
				}

				return _bodyTemplate; 
			}
		}

		/// <summary>
		/// Writes only the body template, so _bodyTemplate must already exist, as it does once
		/// Template has been read.
		/// </summary>
		protected override void Render (HtmlTextWriter writer) {
			_bodyTemplate.RenderControl (writer);
		}

        internal virtual MenuDisplayEventArgs[] GetActions() {
            return new MenuDisplayEventArgs[0];
        }

        internal virtual ActionDescription Description {
			get {
				// Pages that do not override Description throw here.
				throw new NotSupportedException("Description not supported by this class.");
			}
        }
	}
}

using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Collections;
using RalbeTo.UI;
using RalbeTo.Components;
using RalbeTo.Security;
using RalbeTo.Forums.Components;

namespace RalbeTo.Forums.UI {
	/// <summary>
	/// Displays information about an IP address
	/// </summary>
	internal class IPInfo : ControlBase, IPostBackEventHandler {
		/// <summary>
		/// Creates a new IPInfo
		/// </summary>
		public IPInfo() {
		}

		/// <summary>
		/// Renders the control to the output stream
		/// </summary>
		/// <param name="writer"></param>
		protected override void Render( HtmlTextWriter writer ) {
			// Root skips the moderation check entirely; everyone else must be able to moderate at
			// the forum-wide level given by the null forum ID.
			if (!User.CurrentUser.IsRoot) {
				ForumPermission p = ForumPermission.GetForUser(User.CurrentUser.ID, Settings.Current.NullIntID);
				if (!p.CanModerate)
					throw new SecurityViolationException();
			}

			RalbeTo.Components.Theme.ILayoutProvider provider = GetLayoutProvider();
			IDictionary set = provider.GetParameterSet();

			// Determine the country of the IP and display it along with it
			try {
				// The lookup may throw or return no country; either way the bare IP is shown
				// instead.
				RalbeTo.Network.CountryCode cc = RalbeTo.Network.IPLookup.GetCountry(ForumContext.Current.IP);
				if (cc != null && cc.Country != null)
					set["IP"] = HttpUtility.HtmlEncode(String.Format("{0} [{1}]", ForumContext.Current.IP, cc));
				else
					set["IP"] = HttpUtility.HtmlEncode(ForumContext.Current.IP);
			} catch {
				// if we fail, don't complain just show the IP
				set["IP"] = HttpUtility.HtmlEncode(ForumContext.Current.IP);
			}

			set["IPPostsLink"] = HttpUtility.HtmlEncode(ForumContext.Current.BuildUrl(String.Format("{0}?{1}={2}", ForumApplication.Current.Pages["8a394417-f0e9-49eb-8589-a30f0ad6472f"], ForumContext.IPQueryStringKey, ForumContext.Current.IP)));

			// ban/unban link
			set["CanBan"] = User.CurrentUser.HasPermission("ccaa0506-68ee-406b-8ccb-441fd695a051");
			// Ban state is only worked out for users who may ban, so CannotUnban, Banned and the
			// links are absent from the parameter set otherwise.
			if (User.CurrentUser.HasPermission("ccaa0506-68ee-406b-8ccb-441fd695a051")) {
				BannedIP.BannedIPCollection bipc = BannedIP.GetAll();

				// An IP can count as banned with no entry of its own, covered by a wider ban; that
				// entry cannot be removed from here.
				if (bipc.FindByIP(ForumContext.Current.IP) == null && bipc.IsBanned(ForumContext.Current.IP)) {
					/* This happens with partial bans.  E.g. This would be true if the user is
					 * the root user but was not themself banned.
					 */
					set["CannotUnban"] = true;
				}
				else {
					set["CannotUnban"] = false;
					bool banned = bipc.IsBanned(ForumContext.Current.IP);
					set["Banned"] = banned;
					// Ban and unban post back the same "p:" argument; BanIP decides which action
					// to take from the current ban state.
					if (banned)
						set["UnbanLink"] = this.Page.GetPostBackClientHyperlink(this, "p:" + ForumContext.Current.IP);
					else
						set["BanLink"] = this.Page.GetPostBackClientHyperlink(this, "p:" + ForumContext.Current.IP);
				}
			}

			// Each account gets its own parameter set; guests get no profile link because they
			// have no profile.
			User.ReadOnlyUser[] users = Message.GetUsersPostingFromIP(ForumContext.Current.IP);
			set["HasIPUsers"] = users.Length > 0;
			if (users.Length > 0) {
				ArrayList userLinks = new ArrayList();
				foreach (User.ReadOnlyUser u in users) {
					IDictionary userSet = provider.GetParameterSet();
					userSet["Username"] = HttpUtility.HtmlEncode(u.Username);

					if (!u.IsGuest)
						userSet["ProfileLink"] = HttpUtility.HtmlEncode(ForumContext.Current.BuildUrl(String.Format("{0}?{1}={2}", ForumApplication.Current.Pages["457d0cac-f1c2-4062-965d-1dd4db9f80be"], ForumContext.UserIDQueryStringKey, u.ID)));

					userSet["UserPostsLink"] = HttpUtility.HtmlEncode(ForumContext.Current.BuildUrl(String.Format("{0}?{1}={2}", ForumApplication.Current.Pages["8a394417-f0e9-49eb-8589-a30f0ad6472f"], ForumContext.UserIDQueryStringKey, u.ID)));


					userLinks.Add(userSet);
				}

				set["IPUsers"] = userLinks;
			}

			writer.Write(provider.GetLayout("SD_IPInfo").ApplySection("Layout", set));
		}

		void IPostBackEventHandler.RaisePostBackEvent( string eventArgument ) {
			// Only the first ':' separates, so an IPv6 address stays whole. Unknown prefixes are ignored.
			string[] args = eventArgument.Split(new char[] { ':' }, 2);

			switch (args[0]) {
			case "p":
				this.BanIP(args[1]);
				break;
			}
		}

		/// <summary>
		/// Bans the selected IP
		/// </summary>
		/// <param name="ip">IP to ban</param>
		protected virtual void BanIP( string ip ) {
			// The permission is checked again here because a postback can arrive without the link
			// ever having been rendered.
			if (!User.CurrentUser.HasPermission("ccaa0506-68ee-406b-8ccb-441fd695a051"))
				throw new SecurityViolationException();

			BannedIP.BannedIPCollection bipc = BannedIP.GetAll();
			// Same partial-ban rule as in Render: nothing changes if the IP is banned only through
			// another entry.
			if (bipc.FindByIP(ip) == null && bipc.IsBanned(ip))
				/* This happens with partial bans.  E.g. This would be true if the user is
				 * the root user but was not themself banned.
				 */
				return;
			else {
				// With a direct entry present this acts as a toggle, deleting the ban and
				// returning before a new one is created.
				if (bipc.IsBanned(ip)) {
					// Delete
					BannedIP.Delete(bipc.FindByIP(ip).ID);
					return;
				}
			}

			// The IP becomes a wildcard pattern; it is saved only if it passes validation, and
			// otherwise nothing happens.
			BannedIP banned = BannedIP.NewBannedIP(new Wildcard(ip));
			if (banned.IsValid)
				banned.Save();
		}
	}
}

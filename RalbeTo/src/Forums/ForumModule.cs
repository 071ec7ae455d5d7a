/*
 * Hooks the ASP.NET pipeline for the forum application. Without a database connection, only a
 * redirect to the installation page is wired. Otherwise BeginRequest checks banned IPs, and
 * PreRequestHandlerExecute checks the license and, for Page handlers, creates Context and
 * ForumContext, picks the theme, and hooks page Init to load the hidden-field viewstate and
 * PreRender to save it. Errors are recorded and redirected to error pages, and the component
 * timers are created in Init and disposed in Dispose.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Data.SqlClient;
using RalbeTo.Components;
using RalbeTo.Forums.Admin.Pages;
using RalbeTo.Security;
using RalbeTo.Forums.Components.Theme;
using RalbeTo.UI;
using RalbeTo.Forums.Components;

namespace RalbeTo.Forums
{
	/// <summary>
	/// An <see cref="HttpModule">ASP.NET Framework Component</see> which
	/// handles many of the global operations of the Forum Application for
	/// each request.
	/// </summary>
	/// <remarks>
	/// If this <see cref="HttpModule"/> is removed from the ASP.NET pipeline
	/// for a particular application, functionality will be lost.
	/// </remarks>
	public class ForumModule : System.Web.IHttpModule
	{
		/// <summary>
		/// Returns an uninitialized instance of a <see cref="ForumModule"/>.
		/// </summary>
		public ForumModule()
		{
		}


		/// <summary>
		/// Initializes the module and sets up event handler hooks.
		/// </summary>
		/// <param name="context">An HttpApplication instance.</param>
		public void Init(HttpApplication context)
		{
			// Checked once per module instance, so every request that instance serves follows the
			// pre-install path until the connection is configured.
			if(Settings.Current.DBConnection == null)
			{
				context.BeginRequest += new EventHandler(this.PreInstall_BeginRequest);
				// Returning here skips the exception hook, the request hooks and the timers.
				return;
			}

			
			// Setup some needed hooks
			InternalThreadPool.UnhandledException += new UnhandledExceptionEventHandler(InternalThreadPool_UnhandledException);

			// Request event stuff
			context.BeginRequest += new EventHandler(this.context_BeginRequest);
			context.EndRequest += new EventHandler(this.context_EndRequest);

			// Runs after the handler has been chosen, so HttpContext.Current.Handler can be tested
			// for Page.
			context.PreRequestHandlerExecute += new EventHandler(context_PreRequestHandlerExecute);


			// Handle errors
			context.Error += new EventHandler(context_Error);

			// Need to create the coord for the timers
			ComponentCoordinator.Coordinator.CreateTimers();
		}


		/// <summary>
		/// Destroys the current module and disposes of its resources.
		/// </summary>
		public void Dispose()
		{
			// Clean up the timers
			ComponentCoordinator.Coordinator.DisposeTimers();
		}


		/// <summary>
		/// Runs on every request. The banned-IP check is skipped on that page itself, so the
		/// redirect to it cannot loop.
		/// </summary>
		private void context_BeginRequest(object sender, EventArgs e)
		{
			// Check if we are setup
			if(Settings.Current.Installing)
				throw new Exception();


			// Check to see if this IP is banned
			if(!ForumApplication.Current.IsInPage("77029158-4d31-4613-b8ea-79a339706624"))
			{
				HttpApplication app = sender as HttpApplication;

				// Grab a cached collection or insert a new one
				BannedIP.BannedIPCollection banned = Cache.Get("sd_BannedIP_ForumModule") as BannedIP.BannedIPCollection;
				// On a cache miss, every banned IP is loaded and cached for
				// Application.BannedIPCacheFactor.
				if(banned == null)
					banned = Cache.Insert("sd_BannedIP_ForumModule", BannedIP.GetAll(), Application.BannedIPCacheFactor) as BannedIP.BannedIPCollection;

				if(banned.IsBanned(IP.CurrentIP))
					app.Response.Redirect(ForumApplication.Current.Pages["77029158-4d31-4613-b8ea-79a339706624"]);
			}


		}

		private void context_PreRequestHandlerExecute(object sender, EventArgs e)
		{
			HttpApplication app = sender as HttpApplication;

			// Check to see if the software has expired
			if(ForumApplication.Current.IsInApplication() && !Settings.Current.License.IsValid)
			{
				// ClearContent discards the buffered output and End stops the request, so the
				// handler and the viewstate hook never run.
				app.Response.ClearContent();
				app.Response.Write("Trial period has expired. Purchase the full version of RalbeTo Forums at www.vendor.example/forums.");
				app.Response.End();
			}

			// Runs for every request, including those outside the forum application.
			this.InternalViewstateHook();
		}


		/// <summary>
		/// Setup the hooks for the internal viewstate.
		/// </summary>
		private void InternalViewstateHook()
		{
			// Bail for any pages not derrived from Page
			Page currentPage = HttpContext.Current.Handler as Page;
			// Non-Page handlers get no Context, so Context.Current stays null for them.
			if(currentPage == null)
				return;
			

			// Initialize the context
			Context.Init();

			// Init out state provider
			ForumContext.Init();

			// Handle the skin
			if(ForumApplication.Current.IsInApplication())
			{
				// Relies on Context.Init above. Outside the application, LayoutProvider stays
				// null.
				Context.Current.LayoutProvider = ForumTheme.ResolveThemeFromContext(HttpContext.Current, false);
			}

			// Page Init loads the viewstate before controls use it, and PreRender saves it after
			// they have changed it, so the two must stay in this order.
			currentPage.Init += new EventHandler(this.pg_Init);
			currentPage.PreRender += new EventHandler(this.pg_PreRender);
		}


		/// <summary>
		/// Hooks into the page manually to load the internal viewstate.
		/// </summary>
		/// <param name="sender">The page sending the event.</param>
		/// <param name="e">The event arguments.</param>
		private void pg_Init(object sender, EventArgs e)
		{
			Context.Current.LoadViewstate();

			ForumContext.Current.InitFromQueryString();
		}


		/// <summary>
		/// Hooks the pre-render of the page for the internal viewstate.
		/// </summary>
		/// <param name="sender">The page sending the event.</param>
		/// <param name="e">The event arguments.</param>
		private void pg_PreRender(object sender, EventArgs e)
		{
			// PreRender is the last stage before rendering in which a hidden field can still be
			// registered.
			Context.Current.SaveViewstate();
		}


		private void context_EndRequest(object sender, EventArgs e)
		{
		}


		/// <summary>
		/// Installing errors get a plain message and are not recorded. Admin pages redirect to
		/// ErrorPage, and other application pages redirect to the forum error page. Any remaining
		/// error, or a failure in the redirect logic, ends with generic text.
		/// </summary>
		private void context_Error(object sender, EventArgs e)
		{
			// Check if we are installing
			if(Settings.Current.Installing)
			{
				(sender as HttpApplication).Context.Server.ClearError();
				(sender as HttpApplication).Context.Response.ClearContent();
				(sender as HttpApplication).Response.Write("Application is installing, please try again later.");
				return;
			}


			// Record the error info
			ExceptionTracker.RecordException((sender as HttpApplication).Server.GetLastError());

			try
			{
				// Admin pages redirect unless the current URL already is ErrorPage, compared
				// case-insensitively, which prevents a redirect loop.
				if((sender as HttpApplication).Context.Handler is AdminPageBase)
				{
					// Make sure we don't start an infinite loop
					if(HttpContext.Current == null || HttpContext.Current.Request == null || HttpContext.Current.Request.Url == null ||
						PageBase.GetPageUri(typeof(ErrorPage)).ToLower() != HttpContext.Current.Request.Url.ToString().ToLower())
					{
						(sender as HttpApplication).Context.Server.ClearError();
						(sender as HttpApplication).Context.Response.Redirect(PageBase.GetPageUri(typeof(ErrorPage)), true);
						return;
					}
				}

				// Check to see if we are calling this from another page
				if(ForumApplication.Current.IsInApplication() && !ForumApplication.Current.IsInPage("6e64974a-fb8b-4eb7-9e8c-16693a691f66"))
				{
					(sender as HttpApplication).Context.Server.ClearError();
					(sender as HttpApplication).Context.Response.Redirect(ForumApplication.Current.Pages["6e64974a-fb8b-4eb7-9e8c-16693a691f66"], true);
					// The IsInPage test above keeps the error page itself from redirecting to
					// itself.
					return;
				}
			}
			catch
			{
			}

			// Default to some nice text
			(sender as HttpApplication).Server.ClearError();
			(sender as HttpApplication).Context.Response.ClearContent();
			(sender as HttpApplication).Response.Write("An error has occured.");
		}


		/// <summary>
		/// Records exceptions raised on the internal thread pool; an exception object that is not
		/// an Exception is ignored.
		/// </summary>
		private void InternalThreadPool_UnhandledException(object sender, UnhandledExceptionEventArgs e)
		{
			Exception ex = e.ExceptionObject as Exception;

			if(ex != null)
				ExceptionTracker.RecordException(ex);
		}


		/// <summary>
		/// Sends every request to the installation page while no connection is configured.
		/// </summary>
		private void PreInstall_BeginRequest(object sender, EventArgs e)
		{
			string currentUri = (sender as HttpApplication).Context.Request.Url.PathAndQuery;
			// Trace viewer requests pass through unchanged.
			if(currentUri.ToLower(System.Globalization.CultureInfo.InvariantCulture).IndexOf("trace.axd") != -1)
				return;

			string destUri = new Uri(Globals.UriHelper("~\\Installation\\index.aspx")).PathAndQuery;

			// The case-insensitive comparison of path and query skips the redirect when the
			// request is already for the installation page, which prevents a loop.
			if(string.Compare(currentUri, destUri, true) != 0)
				(sender as HttpApplication).Context.Response.Redirect(Globals.UriHelper("~\\Installation\\index.aspx"), true);
		}
	}
}

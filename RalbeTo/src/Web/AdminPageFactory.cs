/*
 * Handler factory that serves a request with a page class, rather than a page file, when the
 * request path matches a known page. On first use it scans the linked assemblies for Page
 * subclasses marked with PageLinkAttribute. It maps each one's lowercase URL path to its type. A
 * matching request gets a new instance of that type, and any other request falls back to ASP.NET's
 * normal page compilation.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Reflection;
using System.Web;
using System.Web.UI;
using RalbeTo.Components;
using RalbeTo.UI;

namespace RalbeTo.Web {

	/// <summary>
	/// Summary description for AdminPageFactory.
	/// </summary>
	public class AdminPageFactory:IHttpHandlerFactory {

		#region Constants
		/// <summary>
		/// Maps a lowercase URL path to a page Type; null until BuildPageMapping first runs.
		/// </summary>
		private static Hashtable _pageMapping	= null;
		#endregion

		#region Constructors

		/// <summary>
		/// Creates a new instance of the class.
		/// </summary>
		public AdminPageFactory() {
		}
		#endregion

		#region Methods

		/// <summary>
		/// Called when the handler is released.
		/// </summary>
		/// <param name="handler"></param>
		public void ReleaseHandler(IHttpHandler handler) {
			// Do nothing
		}

		/// <summary>
		/// Gets the page handler.
		/// </summary>
		/// <param name="context"></param>
		/// <param name="requestType"></param>
		/// <param name="url"></param>
		/// <param name="pathTranslated"></param>
		/// <returns></returns>
		public IHttpHandler GetHandler(HttpContext context, string requestType, string url, string pathTranslated) {
			IHttpHandler page	= GetPage(context.Request.Url);
			// A path with no mapped class is compiled from the page file as usual.
			return (page != null) ? page : PageParser.GetCompiledPageInstance(url, pathTranslated, context);
		}

		/// <summary>
		/// This is used to create an instance of the page.
		/// </summary>
		/// <param name="url"></param>
		/// <returns></returns>
		private static IHttpHandler GetPage(Uri url) {
			if(_pageMapping == null) {
				BuildPageMapping();
			}
			// Both the request path and the stored paths are lowered with the invariant culture,
			// so matching ignores case and the query string.
			string path			= new UriBuilder(url).Path.ToLower(CultureInfo.InvariantCulture);
			Type pageType		= _pageMapping[path] as Type;
			// The type needs a public parameterless constructor; a new instance is made for each
			// request.
			return (pageType != null) ? Activator.CreateInstance(pageType) as IHttpHandler : null;
		}

		/// <summary>
		/// This is used to build the page mapping collection.
		/// </summary>
		private static void BuildPageMapping() {
			// Filled before it is published, so a concurrent request never sees it half built.
			Hashtable mapping	= new Hashtable();
			foreach(Assembly assembly in Globals.GetLinkedAssemblies()) {
				Type[] types	= assembly.GetTypes();
				foreach(Type myType in types) {
					if(myType.IsSubclassOf(typeof(Page))) {
						PageLinkAttribute attr	= Attribute.GetCustomAttribute(myType, typeof(PageLinkAttribute)) as PageLinkAttribute;
						if(attr != null) {
							// If two classes give the same path, the one found later replaces the
							// earlier one.
							mapping[GetPath(PageBase.GetPageUri(myType))]	= myType;
						}
					}
				}
			}
			_pageMapping	= mapping;
		}

		/// <summary>
		/// This returns the path part of the specified uri.
		/// </summary>
		/// <param name="uri"></param>
		/// <returns></returns>
		private static string GetPath(string uri) {
			return new UriBuilder(uri).Path.ToLower(CultureInfo.InvariantCulture);
		}
		#endregion

	}
}

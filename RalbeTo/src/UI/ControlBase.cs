/*
 * Base control with helpers for templated output. It loads a template embedded in an assembly,
 * reads a layout through the current context's provider, evaluates a section with a fallback, and
 * renders a child control into a string for use as a template parameter.
 */
using System;
using System.Web.UI;
using System.IO;
using RalbeTo.Components.Theme;
using RalbeTo;

namespace RalbeTo.UI {
	/// <summary>
	///		Base class for all Framework services/controls.  Provides helper methods for templating control output.
	/// </summary>
	internal abstract class ControlBase : System.Web.UI.Control
	{
		#region Constructor
		public ControlBase()
		{
		}
		#endregion

		/// <summary>
		///		Loads a <see cref="Template"/> from a manifest resource
		/// </summary>
		/// <param name="type">
		///		<see cref="Type"/> of the Class whose namespace is
		///		the base for the embedded resource name.
		/// </param>
		/// <param name="name">
		///		The full name of the embedded resource, less the
		///		assembly namespace.
		/// </param>
		/// <returns>
		///		<see cref="RalbeTo.Components.Theme.Template"/>
		/// </returns>
		protected static Template LoadTemplateFromResource( Type type , string name )
		{
			// The resource name is qualified by the type's namespace, so a type in RalbeTo.UI with
			// name "List.html" reads resource "RalbeTo.UI.List.html".
			name = type.Namespace + "." + name;
			Template template = null;
			// A missing resource gives a null stream, which the StreamReader constructor rejects
			// with ArgumentNullException.
			using( Stream stream = type.Assembly.GetManifestResourceStream( name ) )
			using( TextReader reader = new StreamReader( stream ) )
			{
				template = new Template( reader.ReadToEnd() );
			}
			return template;
		}

		/// <summary>
		///		Utility method for evaluation a layout section
		/// </summary>
		protected string EvaluateSection( Layout layout , string sectionID , string name , System.Collections.IDictionary @params , string @default )
		{
			string section = layout.EvaluateSection( sectionID , name , @params );
			// Both null and empty sections fall back to the supplied default.
			if( section == null || section == string.Empty )
				return @default;
			else
				return section;
		}

		/// <summary>
		///		Retrieves the layout provider.
		/// </summary>
		protected ILayoutProvider GetLayoutProvider()
		{
			// Without a current context there is no provider; GetLayout passes this null on, so
			// callers must check for it.
			if( RalbeTo.Context.Current == null )
				return null;
			return RalbeTo.Context.Current.LayoutProvider;
		}
		/// <summary>
		///		Retrieves a layout from the layout provider.
		/// </summary>
		/// <param name="layoutID">ID of layout to get.</param>
		protected Layout GetLayout( string layoutID )
		{
			ILayoutProvider provider = GetLayoutProvider();
			if( provider == null )
				return null;
			return provider.GetLayout( layoutID );
		}

		protected void AddToParameters( System.Collections.IDictionary parameters , string parameter , Control ctrl )
		{
			// Rendering happens here, outside the normal render pass. The key is always written,
			// so a hidden control yields an empty string rather than a missing entry.
			if( ctrl.Visible )
			{
				StringWriter capture = new StringWriter();
				HtmlTextWriter writer = new HtmlTextWriter( capture );
				ctrl.RenderControl( writer );
				
				string html = capture.ToString();
				if( html != string.Empty )
					parameters[ parameter ] = html;
				else
					parameters[ parameter ] = string.Empty;
			}
			else
				parameters[ parameter ] = string.Empty;
		}
	}
}

using System;
using System.Collections;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using RalbeTo.Core;

namespace RalbeTo.UI
{
	/// <summary>
	///		Lists the error messages of the page's validators, followed by the broken rules of the
	///		components the request found invalid (<see cref="RalbeTo.Context.GetInvalidComponents"/>).
	/// </summary>
	internal class ComponentValidationSummary : ValidationSummary
	{
		public ComponentValidationSummary()
		{
			// Validation runs on the server only.
			EnableClientScript = false;
			DisplayMode = ValidationSummaryDisplayMode.BulletList;
		}

		protected override void Render( HtmlTextWriter writer )
		{
			base.Render( writer );

			if( RalbeTo.Context.Current == null || RalbeTo.Context.Current.AreComponentsValid )
				return;

			writer.Write( "<ul class=\"componentErrors\">" );
			foreach( ComponentBase component in RalbeTo.Context.Current.GetInvalidComponents() )
			{
				foreach( ComponentRules.BrokenRule rule in component.BrokenRules )
				{
					writer.Write( "<li>" );
					HttpUtility.HtmlEncode( rule.Description , writer );
					writer.Write( "</li>" );
				}
			}
			writer.Write( "</ul>" );
		}
	}
}

using System;
using RalbeTo.Components.Theme;

namespace RalbeTo.Forums.Components.Theme
{
	/// <summary>
	/// The parameter set of a forum theme's layouts: names no one has set ([sitename], [isguest],
	/// [label.X], [css.X], [image.X], [csssheet.X]) are resolved by the theme.
	/// </summary>
	public class ForumLayoutParameters : TemplateParameterSet
	{
		private ForumTheme _theme;

		public ForumLayoutParameters( ForumTheme theme )
		{
			this._theme = theme;
		}

		protected override object ResolveUnknownParameter( string key )
		{
			return this._theme.ResolveParameter( key, this );
		}
	}
}

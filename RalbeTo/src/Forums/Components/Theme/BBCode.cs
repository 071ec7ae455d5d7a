using System;
using System.Text.RegularExpressions;

namespace RalbeTo.Forums.Components.Theme
{
	/// <summary>
	/// One compiled BB code of a BBCodeDefinition: every match of its pattern becomes the open tag,
	/// the content and the close tag, with {0} in the tags standing for the attribute value.
	/// </summary>
	[Serializable]
	public class BBCode
	{
		private Regex _regex;
		private string _openTag;
		private string _closeTag;
		private bool _contentIsDefault;

		/// <param name="pattern">A pattern with the groups "content" and, optionally, "attr".</param>
		/// <param name="contentIsDefault">Whether {0} stands for the content when no attribute is given.</param>
		internal BBCode( string pattern, string openTag, string closeTag, bool contentIsDefault )
		{
			this._regex = new Regex( pattern, RegexOptions.IgnoreCase | RegexOptions.Singleline );
			this._openTag = openTag == null ? String.Empty : openTag;
			this._closeTag = closeTag == null ? String.Empty : closeTag;
			this._contentIsDefault = contentIsDefault;
		}

		/// <summary>
		/// Replaces the code in the input; nested codes are replaced from the innermost out.
		/// </summary>
		public string Apply( string input )
		{
			string last;
			do
			{
				last = input;
				input = this._regex.Replace( input, new MatchEvaluator( this.Replace ) );
			} while( input != last );
			return input;
		}

		private string Replace( Match m )
		{
			string content = m.Groups[ "content" ].Value;
			string attribute = String.Empty;
			if( m.Groups[ "attr" ].Success ) attribute = m.Groups[ "attr" ].Value;
			else if( this._contentIsDefault ) attribute = content;

			return this._openTag.Replace( "{0}", attribute ) + content + this._closeTag.Replace( "{0}", attribute );
		}
	}
}

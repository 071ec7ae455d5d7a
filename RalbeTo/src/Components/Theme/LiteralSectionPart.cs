/*
 * Emits fixed text unchanged, whatever the parameters.
 */
using System;
using System.Collections;

namespace RalbeTo.Components.Theme
{
	[Serializable()]
	internal class LiteralSectionPart : SectionPart
	{
		internal string _literal;

		public LiteralSectionPart(string literal)
		{
			_literal = literal;
		}

		/// <summary>
		/// An empty name means Template.Evaluate can find a literal only through an empty path
		/// segment.
		/// </summary>
		public override string Name
		{
			get { return string.Empty; }
		}

		public override string Apply(IDictionary parameters)
		{
			return _literal;
		}
	}
}

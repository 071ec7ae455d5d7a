/*
 * Shows or hides nested parts according to a flag parameter, optionally inverted.
 */
using System;
using System.Collections;

namespace RalbeTo.Components.Theme
{
	[Serializable()]
	internal class PanelSectionPart : SectionPart
	{
		private bool _inverse;
		private string _showOn;
		private SectionParts _parts;

		public PanelSectionPart(string showOn, bool inverse, SectionParts parts)
		{
			_showOn = showOn;
			_inverse = inverse;
			_parts = parts;
		}

		public override string Name
		{
			get { return _showOn; }
		}

		public SectionParts Parts
		{
			get { return _parts; }
		}

		public override string Apply(IDictionary parameters)
		{
			object flag = parameters[_showOn];

			// A missing flag or one of another type always yields empty output, even with inverse
			// set.
			if (flag == null || (!(flag is bool) && !(flag is string))) {
				return string.Empty;
			}

			bool show;
			if (flag is bool) {
				show = (bool) flag;
			} else {
				// A string counts as true when it is non-empty, so "" and an inverted "x" both
				// hide the parts.
				show = ((string) flag) != string.Empty;
			}

			if (_inverse) {
				show = !show;
			}

			if (show) {
				return _parts.Apply(parameters);
			} else {
				return string.Empty;
			}
		}
	}
}

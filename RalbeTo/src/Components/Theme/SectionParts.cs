/*
 * Holds an ordered list of template parts and renders them by concatenating each part's output.
 */
using System;
using System.Collections;
using System.Text;

namespace RalbeTo.Components.Theme
{
	[Serializable()]
	internal class SectionParts : IEnumerable
	{
		private ArrayList _parts = new ArrayList();

		public SectionParts()
		{ }

		public void AddSectionPart(SectionPart part)
		{
			// Adjacent literals are merged by appending to the previous part, so "a" then "b"
			// becomes one literal "ab".
			if (_parts.Count > 0 && part is LiteralSectionPart &&
				_parts[_parts.Count - 1] is LiteralSectionPart) {
				(_parts[_parts.Count - 1] as LiteralSectionPart)._literal += (part as LiteralSectionPart)._literal;
			} else {
				_parts.Add(part);
			}
		}

		public string Apply(IDictionary parameters)
		{
			StringBuilder sb = new StringBuilder();

			foreach (SectionPart part in _parts) {
				sb.Append(part.Apply(parameters));
			}
			
			return sb.ToString();
		}

		public IEnumerator GetEnumerator()
		{
			return _parts.GetEnumerator();
		}
	}
}

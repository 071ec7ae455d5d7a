/*
 * Repeats a nested parts list once for each dictionary in a collection.
 */
using System;
using System.Collections;
using System.Text;

namespace RalbeTo.Components.Theme
{
	[Serializable()]
	internal class EmbededLayoutSectionPart : SectionPart
	{
		private string _name;
		private SectionParts _parts;

		public EmbededLayoutSectionPart(string name, SectionParts parts)
		{
			_name = name;
			_parts = parts;
		}

		public override string Name
		{
			get { return _name; }
		}

		public SectionParts Parts
		{
			get { return _parts; }
		}

		public override string Apply(IDictionary parameters)
		{
			// The collection is looked up by this part's name; each item must be an IDictionary,
			// which becomes the only parameters the nested parts see.
			object ob = parameters[_name];

			if (ob == null || ! (ob is IEnumerable)) {
				return string.Empty;
			}

			StringBuilder sb = new StringBuilder();

			foreach (IDictionary dict in ob as IEnumerable) {
				sb.Append(_parts.Apply(dict));
			}

			return sb.ToString();
		}
	}
}

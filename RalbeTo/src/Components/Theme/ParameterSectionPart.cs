/*
 * Outputs the named parameter's ToString() result, or an empty string when the value is missing or
 * null.
 */
using System;
using System.Collections;

namespace RalbeTo.Components.Theme
{
	[Serializable()]
	internal class ParameterSectionPart : SectionPart
	{
		private string _parameter;

		public ParameterSectionPart(string parameter)
		{
			_parameter = parameter;
		}

		public override string Name
		{
			get { return _parameter; }
		}

		public override string Apply(IDictionary parameters)
		{
			object value = parameters[_parameter];

			if (value == null) {
				return string.Empty;
			}

			return value.ToString();
		}
	}
}

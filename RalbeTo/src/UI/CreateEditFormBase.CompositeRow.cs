using System;

namespace RalbeTo.UI
{
	internal abstract partial class CreateEditFormBase
	{
		internal partial class CompositeRow
		{
			/// <summary>
			/// A labelled row of one input, with the validators shown beside the label.
			/// </summary>
			public CompositeRow(string label, string[] validators, string input)
				: this(label, null, validators, input)
			{
			}

			/// <summary>
			/// A labelled row of one input that shows a component's broken rule on the given
			/// property.
			/// </summary>
			public CompositeRow(string label, string property, string[] validators, string input)
				: this(label, property == null ? new string[0] : new string[] { property }, validators, input == null ? new string[0] : new string[] { input })
			{
			}
		}
	}
}

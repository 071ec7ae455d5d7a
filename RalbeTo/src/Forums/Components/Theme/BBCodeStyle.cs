/*
 * Four BBCode tag forms numbered 0 to 3, where zero means Simple.
 */
namespace RalbeTo.Forums.Components.Theme
{
	public enum BBCodeStyle
	{
		Simple = 0,
		SingleAttribute = 1,
		FixedValueSingleAttribute = 2,
		SingleNamedAttribute = 3
	}
}

/*
 * Two date orderings, where the default value of zero means NewestFirst.
 */
namespace RalbeTo
{
	internal enum DateSortOrder
	{
		NewestFirst = 0,
		OldestFirst = 1
	}
}

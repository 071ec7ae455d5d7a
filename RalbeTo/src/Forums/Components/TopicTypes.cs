/*
 * Topic kinds stored as short in reverse order, Announcement 1 to Normal 3, so zero names no
 * member.
 */
namespace RalbeTo.Forums.Components
{
	public enum TopicTypes : short
	{
		Normal = 3,
		Sticky = 2,
		Announcement = 1
	}
}

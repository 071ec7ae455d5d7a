/*
 * Private message views, where None is zero and five named views follow as 1 to 5.
 */
namespace RalbeTo.Forums.Components
{
	public enum PrivateMessageView
	{
		None = 0,
		Inbox = 1,
		Sent = 2,
		Drafts = 3,
		Flagged = 4,
		Archived = 5
	}
}

/*
 * Private message editing modes, where the default value of zero means None.
 */
namespace RalbeTo.Forums.Components
{
	public enum PrivateMessageEditMode
	{
		None = 0,
		Forward = 1,
		Reply = 2,
		ReplyAll = 3,
		Edit = 4,
		Create = 5
	}
}

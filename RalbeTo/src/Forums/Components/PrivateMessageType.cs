/*
 * Private message direction, where Unset is 2, so a zero-initialized value reads as Received.
 */
namespace RalbeTo.Forums.Components
{
	public enum PrivateMessageType
	{
		Received = 0,
		Sent = 1,
		Unset = 2
	}
}

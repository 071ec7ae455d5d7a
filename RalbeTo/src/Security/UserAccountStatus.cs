/*
 * Account states with Unset at -1, so a zero-initialized value reads as Disapproved.
 */
namespace RalbeTo.Security
{
	public enum UserAccountStatus
	{
		Unset = -1,
		Disapproved = 0,
		Approved = 1,
		PendingApproval = 2,
		Banned = 3
	}
}

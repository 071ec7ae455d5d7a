/*
 * Sign-up policies, where the default value of zero means Closed.
 */
namespace RalbeTo.Security
{
	public enum UserSignUpMode
	{
		Closed = 0,
		Open = 1,
		PasswordEmailed = 2,
		ApprovalRequired = 3
	}
}

/*
 * Defines a single string constant, Admin, whose value is admin.
 */
namespace POSSvr
{
	public static class Claim
	{
		public const string Admin = "admin";
	}
}

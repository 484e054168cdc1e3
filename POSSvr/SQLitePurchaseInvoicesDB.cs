/*
 * Subclass of BasePurchaseInvoicesDB with only an empty constructor and no other members.
 */
namespace POSSvr
{
	internal class SQLitePurchaseInvoicesDB : BasePurchaseInvoicesDB
	{
		public SQLitePurchaseInvoicesDB()
		{
		}
	}
}

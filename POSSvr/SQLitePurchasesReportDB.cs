/*
 * Subclass of BasePurchasesReportDB with only an empty constructor and no other members.
 */
namespace POSSvr
{
	internal class SQLitePurchasesReportDB : BasePurchasesReportDB
	{
		public SQLitePurchasesReportDB()
		{
		}
	}
}

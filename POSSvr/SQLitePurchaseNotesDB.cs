/*
 * Subclass of BasePurchaseNotesDB with only an empty constructor and no other members.
 */
namespace POSSvr
{
	internal class SQLitePurchaseNotesDB : BasePurchaseNotesDB
	{
		public SQLitePurchaseNotesDB()
		{
		}
	}
}

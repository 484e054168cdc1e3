/*
 * Subclass of BaseOrdersDB with only an empty constructor and no other members.
 */
namespace POSSvr
{
	internal class SQLiteOrdersDB : BaseOrdersDB
	{
		public SQLiteOrdersDB()
		{
		}
	}
}

/*
 * Carries a table row, its schema and its id. GetPostUrl gives /dbase/db/table/ when the id is
 * null and appends the id otherwise.
 */
using POSLib;
using System.Data;

namespace POSSvr.Models
{
	public class DBaseItem
	{
		public object id = null;
		public string tableName = null;
		public DbTableSchema table = null;
		public DataRow itemData = null;

		public DBaseItem()
		{		
		}

		public string GetPostUrl()
		{
			if (id == null)
				return "/dbase/db/" + tableName + "/";
			else
				return "/dbase/db/" + tableName + "/" + id;
		}
	}
}

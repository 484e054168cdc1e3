/*
 * Cash table module bound to the cash schema; a request for exactly the invoice_id column reads
 * numero as invoice_id, filtered to tipo 9.
 */
using POSLib;
using System.Data.SQLite;

namespace POSSvr
{
  class DBaseCashDB : BaseDbModuleImpl
  {
    public DBaseCashDB() : base()
    {
      DbTableSchema table = Server.schema.tables["cash"];
      Init(Server.dbData, table);
    }

    protected override DbItems GetInternal(SearchOptions queryData, DbItem options = null)
    {
      if (queryData.columns == "invoice_id")
      {
        queryData.columns = "numero as invoice_id";
        queryData.AddFilter("tipo", "=", "9");
      }
      return base.GetInternal(queryData, options);
    }
  }
}

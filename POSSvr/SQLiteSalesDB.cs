/*
 * Abstract SQLite sales module whose CreateItem builds a Sale by handing the Nancy module to
 * SaleFactory.CreateSale.
 */
using Nancy;
using Newtonsoft.Json.Linq;
using System;
using System.Data.Common;
using System.Data.SQLite;

namespace POSSvr
{
    abstract class SQLiteSalesDB : BaseSalesDB, IBaseDbModule
    {
        public SQLiteSalesDB()
        {
        }

        public override DbItem CreateItem(INancyModule module)
        {
            Sale sale = new Sale();
            try
            {
                sale = SaleFactory.CreateSale(module);
            }
            catch (Exception e)
            {
                // Wraps any factory failure with the same message, keeping the original as the
                // inner exception.
                throw new Exception(e.Message, e);
            }
            return sale;
        }
    }
}

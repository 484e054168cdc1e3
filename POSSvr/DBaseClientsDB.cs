/*
 * Stores client records. It first turns the surcharge and intracom_client flags into a single reca
 * code and drops both flags. It then inserts when the id is null or not yet present in db2, and
 * updates otherwise.
 */
using POSLib;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace POSSvr
{
    class DBaseClientsDB : BaseDbModuleImpl, IBaseDbModule
    {
        protected override DbItem SetInternal(ref object id, DbItem itemData, DbItem options = null)
        {
            //BEGIN for O2O
            itemData["reca"] = "N";
            // A missing or null flag counts as false.
            if (DbItem.IsTrue(itemData["surcharge"]))
            {
                itemData["reca"] = "S";
            }
            if (DbItem.IsTrue(itemData["intracom_client"]))
            {
                // With both flags true, "E" wins over "S"; with neither, reca stays "N".
                itemData["reca"] = "E";
            }
            //END for O2O

            //BEGINS for o2o incompatibility
            itemData.Remove("surcharge");
            itemData.Remove("intracom_client");
            //ENDS for o2o incompatibility
            
            var saleData = new DbItem();
            if (id ==null || !dbData.db2.Exists(table,id)) {
                saleData = Insert(itemData, options);
            }
            else
            {
                saleData["id"] = id;
                // For updates, the result holds only the id and the UpdateId return value.
                saleData["updated"] = dbData.db2.UpdateId(table, id, itemData, options);
            }
            return saleData;
        }
    }

}

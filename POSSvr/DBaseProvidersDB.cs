/*
 * Saves providers, turning the boolean surcharge and intracom_provider fields into the single reca
 * code before storing.
 */
using POSLib;
using System;
using System.Collections.Generic;
using System.Data.SQLite;

namespace POSSvr
{
  class DBaseProvidersDB : BaseDbModuleImpl
  {
    protected override DbItem SetInternal(ref object id, DbItem itemData, DbItem options = null)
    {
      itemData["reca"] = "N";
      if (itemData["surcharge"].ToString().ToLower() == "true")
      {
        itemData["reca"] = "S";
      }
      if (itemData["intracom_provider"].ToString().ToLower() == "true")
      {
        itemData["reca"] = "I";
      }
      itemData.Remove("surcharge");
      itemData.Remove("intracom_provider");
      DbItem provider = new DbItem();
      // A missing id, or one not found in the table, leads to an insert; otherwise only the id and
      // the update result are returned.
      if (id == null || !dbData.db2.Exists(table, id))
      {
        provider = Insert(itemData, options);
      }
      else
      {
        provider["id"] = id;
        provider["updated"] = dbData.db2.UpdateId(table, id, itemData, options);
      }
      return provider;
    }

  }
}

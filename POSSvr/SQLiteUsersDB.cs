/*
 * SQLite users module that replaces a supplied plain-text password with a SecurePasswordHasher
 * hash before inserting or updating a row in the users table.
 */
using Nancy;
using Newtonsoft.Json.Linq;
using System.Data.Common;
using System.Data.SQLite;
using static POSSvr.Server;

namespace POSSvr
{
    class SQLiteUsersDB : BaseDbModuleImpl, IBaseDbModule
    {
        protected override DbItem InsertInternal(DbItem userData, DbItem options = null)
        {
            DbItem row = null;
            // A null or absent pwd is passed on unhashed. A present one is cast to string, hashed
            // and overwritten in userData itself.
            if (userData["pwd"] != null) {
                userData["pwd"] = SecurePasswordHasher.Hash((string)userData["pwd"]);
            }
            row = new DbItem()
            {
                ["id"] =  dbData.db.Insert(Server.schema.tables["users"], userData)
            };
            return row;
        }

        protected override DbItem UpdateIdInternal(object id, DbItem userData, DbItem options = null)
        {
            DbItem row = null;
            if (userData["pwd"] != null) {
                userData["pwd"] = SecurePasswordHasher.Hash((string)userData["pwd"]);
            }
            // The result echoes the id and carries UpdateId's return value under updated.
            row = new DbItem() {
                ["id"] =  id,
                ["updated"] = dbData.db.UpdateId (Server.schema.tables["users"], id,  userData)
            };
            return row;
        }
    }
}

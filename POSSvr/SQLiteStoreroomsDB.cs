/*
 * Manages storerooms together with the per-article stock rows that belong to each one. Inserting a
 * storeroom also creates a zero stock row for every existing article, and updating one adds zero
 * rows for any article that still has none. Deleting removes the storeroom's stock rows before the
 * storeroom itself, while reads pass the request unchanged to the module's table.
 */
using System;

namespace POSSvr
{
    class SQLiteStoreroomsDB : BaseDbModuleImpl, IBaseDbModule
    {
        public SQLiteStoreroomsDB() { }
        ~SQLiteStoreroomsDB() { }

        protected override DbItems GetInternal(SearchOptions queryData, DbItem options = null)
        {
            return (dbData.db.Get(table, queryData));
        }

        protected override DbItem InsertInternal(DbItem storeroomData, DbItem options = null)
        {
            DbItem item = null;
            // crear almacen
            item = new DbItem() { { "id", dbData.db.Insert(Server.schema.tables["storerooms"], storeroomData) } };

            // crear en stock de articulos
            DbItems articles = dbData.db.Get(Server.schema.tables["articles"]);
            foreach (DbItem itm in articles.items)
            {
                // Each article starts at stock 0 in the new storeroom, keyed by the id returned
                // from the storeroom insert.
                dbData.db.Insert(Server.schema.tables["stocks"], new DbItem
                {
                    {"article_id",itm["id"] },
                    {"storeroom_id",item["id"] },
                    {"stock",0 }
                });
            }
            return item;
        }

        protected override DbItem UpdateIdInternal(Object id, DbItem storeroomData, DbItem options = null)
        {
            DbItem item = null;
            DbItem itemArticle = null;

            // actualizar almacen
            item = new DbItem() { { "id", id }, { "updated", dbData.db.UpdateId(Server.schema.tables["storerooms"], id, storeroomData) } };
            // actualizar stock
            DbItems articles = dbData.db.Get(Server.schema.tables["articles"]);
            foreach (DbItem itm in articles.items)
            {
                itemArticle = itm;
                DbItems stockItem = dbData.db.Get(Server.schema.tables["stocks"], new SearchOptions
                {
                    filters = new DbCondition[]
                    {
                        new DbCondition { field="article_id",op="=",value=itemArticle["id"]},
                        new DbCondition { field="storeroom_id",op="=",value=id}
                    }
                });

                // Only articles with no stock row for this storeroom get one, so existing
                // quantities stay unchanged. For example, an article added after the storeroom was
                // created gets its zero row here.
                if(stockItem.count == 0)
                dbData.db.Insert(Server.schema.tables["stocks"], new DbItem
                {
                    {"article_id",itemArticle["id"] },
                    {"storeroom_id",id },
                    {"stock",0 }
                });
            }

            return item;
        }

        /// <summary>
        /// Stock rows are deleted first so that none are left pointing at a removed storeroom id.
        /// The returned value comes from the storeroom delete only.
        /// </summary>
        protected override long DeleteIdInternal(Object id, DbItem options = null)
        {
            // borrar todos los articulos de ese almacen
            dbData.db.Delete(Server.schema.tables["stocks"], new SearchOptions(new DbItem { {"storeroom_id",id } }));

            // borrar almacen
            return (dbData.db.DeleteId(Server.schema.tables["storerooms"], id, options));
        }
    }
}

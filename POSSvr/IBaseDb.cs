/*
 * Declares two data-access contracts over rows carried as DbItem values. IBaseDb names the table
 * schema in every call and also exposes connection, command, adapter and parameter factories plus
 * transaction control. IBaseDbModule offers the same query and write operations without a table
 * argument and adds GetDocument. Counting, fetching, updating and deleting each come in a by-id
 * form and a SearchOptions form.
 */
using Newtonsoft.Json;
using System.Data.Common;
using System.Data.SQLite;
using System.Runtime.Serialization.Json;

using Nancy;


namespace POSSvr
{
    public interface IBaseDb
    {
        DbConnection Connection();
        DbCommand Command(string command);
        DbDataAdapter DataAdapter(DbCommand cmd);
        DbParameter Parameter(string field, DbColumn dbCol, object value, DbParameterCollection parameters);
        /// <summary>
        /// The flag defaults to false, so a plain call opens the connection without requesting a
        /// transaction.
        /// </summary>
        void OpenConnection(bool withTransaction = false);
        void CloseConnection(bool forceClose = false);

        void Commit();
        void Rollback();

        bool Exists(DbTableSchema table, object id);
        long Count(DbTableSchema table, SearchOptions queryData, DbItem options = null);
        decimal Max(DbTableSchema table, string column, DbItem options = null);

        DbItem GetId(DbTableSchema table, object id, string columns = "*", DbItem options = null);
        DbItems Get(DbTableSchema table, SearchOptions queryData = null, DbItem options = null);
        /// <summary>
        /// The id is passed by ref, so an implementation can assign it and the caller then sees the
        /// id that results from the write.
        /// </summary>
        DbItem Set(DbTableSchema table, ref object id, DbItem itemData, DbItem options = null);
        object Insert(DbTableSchema table, DbItem itemData, DbItem options = null);

        /// <summary>
        /// Here both update forms return a long, whereas the module versions of update return a
        /// DbItem.
        /// </summary>
        long UpdateId(DbTableSchema table, object id, DbItem itemData, DbItem options = null);
        long Update(DbTableSchema table, SearchOptions queryData, DbItem itemData, DbItem options = null);

        long DeleteId(DbTableSchema table, object id, DbItem options = null);
        long Delete(DbTableSchema table, SearchOptions queryData, DbItem options = null);

        DbItem CreateItem(INancyModule module);
        DbItem CreateItem(string data);
    }
    public interface IBaseDbModule
    {
        DbCommand Command(string command);

        bool Exists(object id);
        long Count(SearchOptions queryData = null, DbItem options = null);
        decimal Max(string column, DbItem options = null);

        DbItem GetId(object id, string columns = "*", DbItem options = null);
        DbItems Get(SearchOptions queryData = null, DbItem options = null);

        DbItem Set(ref object id, DbItem data, DbItem options = null);
        DbItem Insert(DbItem data, DbItem options = null);

        DbItem UpdateId(object id, DbItem data, DbItem options = null);
        DbItem Update(SearchOptions queryData, DbItem data, DbItem options = null);

        long DeleteId(object id, DbItem options = null);
        long Delete(SearchOptions queryData, DbItem options = null);

        DbItem GetDocument(object id, DbItem data, DbItem options = null);

        DbItem CreateItem(INancyModule module);
        DbItem CreateItem(string data);
    }
}

/*
 * Gives table modules one or two database handles, held in a shared BaseDbData, behind a fixed
 * call pattern. Each public operation optionally takes dbData.transactionLock and calls its Synch
 * method. The Synch method opens the connections, calls the matching Internal method, and on any
 * exception logs it, attempts Rollback and rethrows; in every case it closes the connections in
 * finally. Subclasses override the Internal methods to do the work. Init must run first because it
 * sets table and mainDb. Reads open without a transaction and writes open with one; Commit is a
 * separate public call that no Synch method makes.
 */
using System;
using System.Data.Common;
using System.Linq;
using POSLib;

namespace POSSvr
{
    public abstract class BaseDbModule : BaseDBUtils, IBaseDbModule
    {
        /// <summary>
        /// Schema the module works on. After Init it is the schema named by source.main when the
        /// given schema has one, otherwise the given schema; it is not set when Init receives no
        /// table.
        /// </summary>
        protected DbTableSchema table;
        /// <summary>
        /// Shared state: db is always used, db2 is optional (every use is null-checked), and
        /// transactionLock serializes calls when synchronizeCalls is true.
        /// </summary>
        protected BaseDbData dbData;
        /// <summary>
        /// Handle chosen by GetMainDB from the table's source type; the default CountInternal and
        /// DeleteInternal run against it.
        /// </summary>
        protected IBaseDb mainDb;

        /// <summary>
        /// dbData is stored before the early return, so a module initialised without a table still
        /// has handles for Command. Its table and mainDb stay unset, and operations that use them
        /// cannot work.
        /// </summary>
        public void Init(BaseDbData dbData, DbTableSchema table = null)
        {
            this.dbData = dbData;
            if (table == null) return;
            if (table.source.main != null)
            {
                // A schema that names a main source is swapped for that main table from
                // Server.schema.tables, so every later query targets the main table rather than
                // the one passed in.
                this.table = Server.schema.tables[table.source.main];
            }
            else
            {
                this.table = table;
            }
            // This must follow the table assignment because GetMainDB reads the table's source
            // type.
            this.mainDb = GetMainDB();
        }

        /// <summary>
        /// Returns db for a "sqlite" source and db2 for any other. With no table, the
        /// null-conditional yields null and the comparison is false, so db2 is returned, and db2
        /// may itself be null.
        /// </summary>
        public IBaseDb GetMainDB()
        {
            if (this.table?.source.getType() == "sqlite") return dbData.db;
            else return dbData.db2;
        }

        /// <summary>
        /// Both handles get the same transaction flag; if db throws, db2 is not opened.
        /// </summary>
        public virtual void OpenConnection(bool withTransaction = false)
        {
            dbData.db.OpenConnection(withTransaction);
            dbData.db2?.OpenConnection(withTransaction);
        }
        /// <summary>
        /// Each close has its own try, so a failure on db still lets db2 close, and no error
        /// escapes. That matters because this runs in every Synch method's finally block and must
        /// not replace the original exception.
        /// </summary>
        public virtual void CloseConnection()
        {
            try
            {
                dbData.db.CloseConnection(false);
            }
            catch { }

            try
            {
                dbData.db2?.CloseConnection(false);
            }
            catch { }
        }


        public void Commit()
        {
            // Each commit is tried separately, so db2 still commits if db fails. The first error
            // is thrown once both were tried.
            Exception error = null;
            try
            {
                dbData.db.Commit();
            }
            catch (Exception e) { error = e; }

            try
            {
                dbData.db2?.Commit();
            }
            catch (Exception e) { error = error ?? e; }
            if (error != null) RethrowException(error);
        }

        /// <summary>
        /// Both rollbacks are attempted and all errors are swallowed, so a catch block can call
        /// this without losing the exception it is handling.
        /// </summary>
        public void Rollback()
        {
            try
            {
                dbData.db.Rollback();
            }
            catch { }

            try
            {
                dbData.db2?.Rollback();
            }
            catch { }
        }

        /// <summary>
        /// "*" returns the same instance unchanged. Any other value builds a new DbItem containing
        /// only the listed keys that exist, and absent keys are skipped. Example: "id,name" over
        /// {id:1, name:"x", price:2} gives {id:1, name:"x"}. The split does not trim, so "id, name"
        /// looks up " name" with a leading space and drops it.
        /// </summary>
        protected DbItem TrimColumns(string columns, DbItem dbItem)
        {
            if (columns == "*") return dbItem;
            DbItem item = new DbItem();
            string[] cols = columns.Split(",");
            foreach (string col in cols)
            {
                if (dbItem.ContainsKey(col))
                {
                    item[col] = dbItem[col];
                }
            }
            return item;
        }


        /// <summary>
        /// True by default; a subclass can set it false to run the Synch methods without taking
        /// transactionLock.
        /// </summary>
        protected bool synchronizeCalls = true;

        /// <summary>
        /// Every public operation below has this shape. The lock is a C# Monitor, which is
        /// re-entrant on the same thread, so an Internal method that calls another public method
        /// (as SetInternal calls Exists) does not deadlock.
        /// </summary>
        public virtual DbCommand Command(string command)
        {
            if (synchronizeCalls)
            {
                lock (this.dbData.transactionLock)
                {
                    return CommandSynch(command);
                }
            }
            else return CommandSynch(command);
        }
        /// <summary>
        /// Opens without a transaction. On failure the exception is logged, a rollback is attempted
        /// inside its own try, and then it is rethrown. CloseConnection always runs afterwards.
        /// </summary>
        protected virtual DbCommand CommandSynch(string command)
        {
            DbCommand res = null;
            try
            {
                OpenConnection();
                res = CommandInternal(command);
            }
            catch (Exception ex)
            {
                Server.Debug.WriteException("CommandSynch: exception", ex);
                try
                {
                    Rollback();
                }
                catch { }
                RethrowException(ex);
            }
            finally
            {
                CloseConnection();
            }
            return res;
        }
        /// <summary>
        /// Runs the raw command on dbData.db, not on mainDb, so it ignores the table's source type;
        /// options is unused.
        /// </summary>
        protected virtual DbCommand CommandInternal(string command, DbItem options = null)
        {
            return this.dbData.db.Command(command);
        }
        public virtual bool Exists(object id)
        {
            if (synchronizeCalls)
            {
                lock (this.dbData.transactionLock)
                {
                    return ExistsSynch(id);
                }
            }
            else return ExistsSynch(id);
        }
        protected virtual bool ExistsSynch(object id)
        {
            bool res = false;
            try
            {
                OpenConnection();
                res = ExistsInternal(id);
            }
            catch (Exception ex)
            {
                Server.Debug.WriteException("CommandSynch: exception", ex);
                try
                {
                    Rollback();
                }
                catch { }
                RethrowException(ex);
            }
            finally
            {
                CloseConnection();
            }
            return res;
        }
        /// <summary>
        /// Throws unless a subclass overrides it, so Exists and SetInternal need an override.
        /// </summary>
        protected virtual bool ExistsInternal(object id)
        {
            throw new NotImplementedException();
        }
        public virtual DbItem GetId(object id, string columns = "*", DbItem options = null)
        {
            if (synchronizeCalls)
            {
                lock (this.dbData.transactionLock)
                {
                    return GetIdSynch(id, columns, options);
                }
            }
            else return GetIdSynch(id, columns, options);
        }
        /// <summary>
        /// Read path: no transaction, same log, rollback, rethrow and close sequence as the other
        /// Synch methods.
        /// </summary>
        protected virtual DbItem GetIdSynch(object id, string columns, DbItem options = null)
        {
            DbItem res = null;
            try
            {
                OpenConnection();
                res = GetIdInternal(id, columns, options);
            }
            catch (Exception ex)
            {
                Server.Debug.WriteException("GetIdSynch: exception", ex);
                try
                {
                    Rollback();
                }
                catch { }
                RethrowException(ex);
            }
            finally
            {
                CloseConnection();
            }
            return res;
        }
        /// <summary>
        /// Throws unless overridden; GetDocumentSynch calls it twice, once with three columns and
        /// once with "*".
        /// </summary>
        protected virtual DbItem GetIdInternal(object id, string columns, DbItem options = null)
        {
            throw new NotImplementedException();
        }

        public virtual long Count(SearchOptions queryData, DbItem options = null)
        {
            if (synchronizeCalls)
            {
                lock (this.dbData.transactionLock)
                {
                    return CountSynch(queryData, options);
                }
            }
            else return CountSynch(queryData, options);
        }
        protected virtual long CountSynch(SearchOptions queryData, DbItem options = null)
        {
            // Starts at -1; the value only changes when CountInternal returns.
            long res = -1;
            try
            {
                OpenConnection();
                res = CountInternal(queryData, options);
            }
            catch (Exception ex)
            {
                Server.Debug.WriteException("CountSynch: exception", ex);
                try
                {
                    Rollback();
                }
                catch { }
                RethrowException(ex);
            }
            finally
            {
                CloseConnection();
            }
            return res;
        }
        /// <summary>
        /// The default already counts on mainDb for the module's table, so subclasses need not
        /// override it.
        /// </summary>
        protected virtual long CountInternal(SearchOptions queryData, DbItem options = null)
        {
            return this.mainDb.Count(table, queryData, options);
        }

        public virtual decimal Max(string column, DbItem options = null)
        {
            if (synchronizeCalls)
            {
                lock (this.dbData.transactionLock)
                {
                    return MaxSynch(column, options);
                }
            }
            else return MaxSynch(column, options);
        }
        protected virtual decimal MaxSynch(string column, DbItem options = null)
        {
            // Starts at -1, like the count and delete results.
            decimal res = -1;
            try
            {
                OpenConnection();
                res = MaxInternal(column, options);
            }
            catch (Exception ex)
            {
                Server.Debug.WriteException("MaxSynch: exception", ex);
                try
                {
                    Rollback();
                }
                catch { }
                RethrowException(ex);
            }
            finally
            {
                CloseConnection();
            }
            return res;
        }
        protected virtual decimal MaxInternal(string column, DbItem options = null)
        {
            throw new NotImplementedException();
        }

        public virtual DbItems Get(SearchOptions queryData, DbItem options = null)
        {
            if (synchronizeCalls)
            {
                lock (this.dbData.transactionLock)
                {
                    return GetSynch(queryData, options);
                }
            }
            else return GetSynch(queryData, options);
        }
        protected virtual DbItems GetSynch(SearchOptions queryData, DbItem options = null)
        {
            DbItems res = null;
            try
            {
                OpenConnection();
                res = GetInternal(queryData, options);
            }
            catch (Exception ex)
            {
                Server.Debug.WriteException("GetSynch: exception", ex);
                try
                {
                    Rollback();
                }
                catch { }
                RethrowException(ex);
            }
            finally
            {
                CloseConnection();
            }
            return res;
        }
        protected virtual DbItems GetInternal(SearchOptions queryData, DbItem options = null)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// id is passed by ref so that after an insert the caller receives the id the insert
        /// produced.
        /// </summary>
        public virtual DbItem Set(ref object id, DbItem data, DbItem options = null)
        {
            if (synchronizeCalls)
            {
                lock (this.dbData.transactionLock)
                {
                    return SetSynch(ref id, data, options);
                }
            }
            else return SetSynch(ref id, data, options);
        }
        /// <summary>
        /// Opens with a transaction because SetInternal may insert or update.
        /// </summary>
        protected virtual DbItem SetSynch(ref object id, DbItem data, DbItem options = null)
        {
            DbItem res = null;
            try
            {
                OpenConnection(true);
                res = SetInternal(ref id, data, options);
            }
            catch (Exception ex)
            {
                Server.Debug.WriteException("SetSynch: exception", ex);
                try
                {
                    Rollback();
                }
                catch { }
                RethrowException(ex);
            }
            finally
            {
                CloseConnection();
            }
            return res;
        }
        /// <summary>
        /// Inserts when id is null or no row has that id; otherwise updates that row. A given id
        /// with no row is written into data["id"], which mutates the caller's item, so the insert
        /// keeps that id. Example: id 5 not found sets data["id"] = 5, inserts, then sets id to
        /// ret["id"]. InsertInternal must return an item with an "id" key.
        /// </summary>
        protected virtual DbItem SetInternal(ref object id, DbItem data, DbItem options = null)
        {
            // Exists goes through the public path, so it re-takes the lock and runs ExistsSynch.
            // That includes ExistsSynch's own OpenConnection and its CloseConnection in finally,
            // all inside this outer operation.
            if ((id == null) || !Exists(id))
            {
                if (id != null)
                {
                    data["id"] = id;
                }
                DbItem ret = InsertInternal(data, options);
                id = ret["id"];
                return ret;
            }
            else return UpdateIdInternal(id, data, options);
        }

        public virtual DbItem Insert(DbItem data, DbItem options = null)
        {
            if (synchronizeCalls)
            {
                lock (this.dbData.transactionLock)
                {
                    return InsertSynch(data, options);
                }
            }
            else return InsertSynch(data, options);
        }
        /// <summary>
        /// Write path: opens with a transaction before InsertInternal.
        /// </summary>
        protected virtual DbItem InsertSynch(DbItem data, DbItem options = null)
        {
            DbItem res = null;
            try
            {
                OpenConnection(true);
                res = InsertInternal(data, options);
            }
            catch (Exception ex)
            {
                Server.Debug.WriteException("InsertSynch: exception", ex);
                try
                {
                    Rollback();
                }
                catch { }
                RethrowException(ex);
            }
            finally
            {
                CloseConnection();
            }
            return res;
        }
        protected virtual DbItem InsertInternal(DbItem data, DbItem options = null)
        {
            throw new NotImplementedException();
        }

        public virtual DbItem UpdateId(object id, DbItem data, DbItem options = null)
        {
            if (synchronizeCalls)
            {
                lock (this.dbData.transactionLock)
                {
                    return UpdateIdSynch(id, data, options);
                }
            }
            else return UpdateIdSynch(id, data, options);
        }
        protected virtual DbItem UpdateIdSynch(object id, DbItem data, DbItem options = null)
        {
            DbItem res = null;
            try
            {
                // Opens with a transaction because UpdateIdInternal writes.
                OpenConnection(true);
                res = UpdateIdInternal(id, data, options);
            }
            catch (Exception ex)
            {
                Server.Debug.WriteException("UpdateIdSynch: exception", ex);
                try
                {
                    Rollback();
                }
                catch { }
                RethrowException(ex);
            }
            finally
            {
                CloseConnection();
            }
            return res;
        }
        protected virtual DbItem UpdateIdInternal(object id, DbItem data, DbItem options = null)
        {
            throw new NotImplementedException();
        }

        public virtual DbItem Update(SearchOptions queryData, DbItem data, DbItem options = null)
        {
            if (synchronizeCalls)
            {
                lock (this.dbData.transactionLock)
                {
                    return UpdateSynch(queryData, data, options);
                }
            }
            else return UpdateSynch(queryData, data, options);
        }
        protected virtual DbItem UpdateSynch(SearchOptions queryData, DbItem data, DbItem options = null)
        {
            DbItem res = null;
            try
            {
                // Transaction opened for a write that can touch every row matching queryData.
                OpenConnection(true);
                res = UpdateInternal(queryData, data, options);
            }
            catch (Exception ex)
            {
                Server.Debug.WriteException("UpdateSynch: exception", ex);
                try
                {
                    Rollback();
                }
                catch { }
                RethrowException(ex);
            }
            finally
            {
                CloseConnection();
            }
            return res;
        }
        /// <summary>
        /// Throws unless overridden; BaseDbModuleImpl returns the handle's update result under
        /// "updated".
        /// </summary>
        protected virtual DbItem UpdateInternal(SearchOptions queryData, DbItem data, DbItem options = null)
        {
            throw new NotImplementedException();
        }

        public virtual long Delete(SearchOptions data, DbItem options = null)
        {
            if (synchronizeCalls)
            {
                lock (this.dbData.transactionLock)
                {
                    return DeleteSynch(data, options);
                }
            }
            else return DeleteSynch(data, options);
        }
        protected virtual long DeleteSynch(SearchOptions data, DbItem options = null)
        {
            // Starts at -1; the count of deleted rows replaces it only when DeleteInternal
            // returns.
            long res = -1;
            try
            {
                OpenConnection(true);
                res = DeleteInternal(data, options);
            }
            catch (Exception ex)
            {
                Server.Debug.WriteException("DeleteSynch: exception", ex);
                try
                {
                    Rollback();
                }
                catch { }
                RethrowException(ex);
            }
            finally
            {
                CloseConnection();
            }
            return res;
        }
        /// <summary>
        /// The default deletes through mainDb, so it uses the same handle as CountInternal.
        /// </summary>
        protected virtual long DeleteInternal(SearchOptions data, DbItem options = null)
        {
            return this.mainDb.Delete(table, data, options);
        }

        public virtual long DeleteId(object id, DbItem options = null)
        {
            if (synchronizeCalls)
            {
                lock (this.dbData.transactionLock)
                {
                    return DeleteIdSynch(id, options);
                }
            }
            else return DeleteIdSynch(id, options);
        }
        protected virtual long DeleteIdSynch(object id, DbItem options = null)
        {
            long res = -1;
            try
            {
                // Opens with a transaction for a single-row delete.
                OpenConnection(true);
                res = DeleteIdInternal(id, options);
            }
            catch (Exception ex)
            {
                Server.Debug.WriteException("DeleteIdSynch: exception", ex);
                try
                {
                    Rollback();
                }
                catch { }
                RethrowException(ex);
            }
            finally
            {
                CloseConnection();
            }
            return res;
        }
        protected virtual long DeleteIdInternal(object id, DbItem options = null)
        {
            throw new NotImplementedException();
        }

        public virtual DbItem GetDocument(object id, DbItem data = null, DbItem options = null)
        {
            if (synchronizeCalls)
            {
                lock (this.dbData.transactionLock)
                {
                    return GetDocumentSynch(id, data, options);
                }
            }
            else return GetDocumentSynch(id, data, options);
        }
        /// <summary>
        /// Opens without a transaction even though GetDocumentInternal may build a file. A null
        /// data becomes {rebuild: true}, so a call without data always regenerates. It first reads
        /// three columns. When there is no stored url, the file is missing, or rebuild is true, it
        /// reloads the full row and returns what GetDocumentInternal builds. Otherwise it returns
        /// only the stored document_url.
        /// </summary>
        protected virtual DbItem GetDocumentSynch(object id, DbItem data = null, DbItem options = null)
        {
            DbItem res = null;
            try
            {
                OpenConnection();

                // Check parameters
                if (data == null)
                {
                    data = new DbItem()
                    {
                        ["rebuild"] = true,
                    };
                }

                // Find id and type
                DbItem item = GetIdInternal(id, "document_type, document_url, server_path");
                // The empty check comes first so GetLocalPath and the string cast run only on a
                // non-empty url; a non-string url makes the cast throw, which goes through the
                // rollback path.
                if (DbItem.IsEmpty(item["document_url"]) || (!System.IO.File.Exists(Server.GetLocalPath((string)item["document_url"]))) || DbItem.IsTrue(data["rebuild"]))
                {
                    // The three-column item is replaced by the whole row, because
                    // GetDocumentInternal may need every field.
                    item = GetIdInternal(id, "*");

                    // data is never null here after the earlier replacement; a non-null
                    // document_type in data overrides the stored one for this build.
                    if (data?["document_type"] != null)
                    {
                        item["document_type"] = data["document_type"];
                    }
                    res = GetDocumentInternal(item);
                    // The result is stamped with the id and the type actually used, which may be
                    // the override.
                    res["id"] = id; res["document_type"] = item["document_type"];


                }
                else // Simply return url that already exists and is valid
                {
                    res = new DbItem()
                    {
                        ["document_url"] = item["document_url"],
                    };
                    // Returning inside try still runs the finally block, so the connection is
                    // closed on this path too.
                    return res;
                }
            }
            catch (Exception ex)
            {
                Server.Debug.WriteException("GetDocumentSynch: exception", ex);
                try
                {
                    Rollback();
                }
                catch { }
                RethrowException(ex);
            }
            finally
            {
                CloseConnection();
            }

            return res;
        }

        /// <summary>
        /// Throws unless overridden; it receives the full row with any document_type override
        /// already applied.
        /// </summary>
        protected virtual DbItem GetDocumentInternal(DbItem item)
        {
            throw new NotImplementedException();
        }

    }
}

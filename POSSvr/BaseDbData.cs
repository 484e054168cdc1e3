/*
 * Opens the server's SQLite database and, when the configured database type is "dbase", also opens
 * a secondary dBase store and keeps the first row of its dat0.dbf table in dat0. Load then
 * registers this instance as Server.dbData and runs server startup in a fixed order: optional
 * PreInstall, LoadSchema, a DbManager built over the schema and this instance, optional Install,
 * LoadData and LoadEnterprise.
 */
using System;
using System.Linq;
using System.Data;
using System.Data.Common;
using System.Windows.Forms;
using POSLib;

namespace POSSvr
{
    public class BaseDbData
    {
        public IBaseDb db = null;
        public IBaseDb db2 = null;
        public DataRow dat0 = null;
        public object transactionLock = new object();

        /// <summary>
        /// Runs the full load with the install steps enabled.
        /// </summary>
        public BaseDbData()
        {
            Load(true);
        }

        public BaseDbData(bool install)
        {
            Load(install);
        }

        public void Load(bool install)
        {
            try
            {
                // DatabaseFolder is joined to the file name directly, so it must end with a path
                // separator. A failure here is shown, logged and rethrown, which stops the whole
                // load.
                db = new SQLiteDB(Server.Config.Server.DatabaseFolder + "server.db");
            }
            catch (Exception exc)
            {
                POSLib.ServiceUtils.ShowMessage(Translator.Translate("error_loading_primary_db") + Server.Config.Server.DatabaseFolder + Translator.Translate("error_loading_primary_db_2") + exc.Message + ")", Translator.Translate("POS Server"));
                Server.Debug.WriteException("DbData: load: Can not load dBase data from path '" + Server.Config.Server.DatabaseFolder + "'.", exc);
                throw new Exception(exc.Message, exc);
            }
            if (Server.Config.databaseType == "dbase")
            {
                try
                {
                    // Secondary-store failures, including an empty dat0 table, are only shown and
                    // logged. Startup continues, and db2 may then be set while dat0 is still null.
                    db2 = new DBaseDB(Server.Config.Server.DatabaseSecondaryFolder);
                    LoadDat0();
                }
                catch (Exception exc)
                {
                    POSLib.ServiceUtils.ShowMessage(Translator.Translate("error_loading_secodary_db") + Server.Config.Server.DatabaseSecondaryFolder + Translator.Translate("error_loading_secodary_db_2") + exc.Message + ")", Translator.Translate("POS Server"));
                    Server.Debug.WriteException("DbData: load: Can not load dBase data from path '" + Server.Config.Server.DatabaseFolder + "'.", exc);
                }
            }
            // This must be assigned before the DbManager is built, because that constructor
            // receives Server.dbData.
            Server.dbData = this;
            if (install)
                Server.PreInstall();
            Server.LoadSchema();

            Server.db = new DbManager(Server.schema, Server.dbData);
            if (install)
            {
                Server.Install();
            }
            Server.LoadData();

            Server.LoadEnterprise();

        }

        
        /// <summary>
        /// Reads the whole dat0.dbf table through db2 and keeps only its first row in the field;
        /// the local DataTable of the same name shadows it. With no rows, Rows[0] throws, and the
        /// error is logged and rethrown to Load. The connection is closed in finally on every path.
        /// </summary>
        private void LoadDat0()
        {
            String selectQuery = "select * from " + Server.Config.Server.DatabaseSecondaryFolder + "dat0.dbf";
            DataTable dat0 = null;
            try
            {
                db2.OpenConnection(false);
                using (DbCommand cmd = db2.Command(selectQuery))
                using (DbDataAdapter adapter = db2.DataAdapter(cmd))
                {
                    dat0 = new DataTable();
                    adapter.Fill(dat0);
                    this.dat0 = dat0.Rows[0];
                }
            }
            catch (Exception exc)
            {
                Server.Debug.WriteException("DbData: LoadDat0 exception ", exc);                
                throw new Exception(exc.Message, exc);
            }
            finally
            {                
                db2.CloseConnection(false);
            }
        }


    }
}

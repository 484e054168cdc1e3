/*
 * Holds the point-of-sale server's process-wide state in static fields, together with the startup
 * steps that fill that state in. Init reads config.json, fills in default folders, opens the
 * SQLite log database, sets the language, decodes the licence or falls back to a demo one, and
 * then rewrites the config. The data-side steps depend on dbData and db, which are assigned
 * elsewhere: LoadSchema, PreInstall, Install, LoadData and LoadEnterprise all reach the data
 * database through them, and Install and LoadData also need schema to be loaded first. PreInstall
 * upgrades older database layouts in place with repeatable SQL, and Install seeds default rows
 * into empty tables. Nancy modules and cancellation tokens are kept per thread, and uploaded
 * images are written under the images folder after a containment check.
 */
using Microsoft.VisualBasic.FileIO;
using Nancy;
using Nancy.Conventions;
using Nancy.Json;
using Newtonsoft.Json;
using POSLib;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Globalization;
using System.Collections.Concurrent;
using System.Windows.Forms;
using Trace = System.Diagnostics.Trace;

namespace POSSvr
{
    /// <summary>
    /// Every member is static, so there is one copy of this state per process, shared by every
    /// request thread. That includes the config, the database handles and the loaded schemas.
    /// </summary>
    public static class Server
    {
        /// <summary>
        /// Init copies its own testing argument into this field. The parameter of the same name
        /// hides the field inside Init, which is why Init assigns it as Server.testing.
        /// </summary>
        public static bool testing = false;
        /// <summary>
        /// Sessions are keyed by a string. This is a plain Dictionary, not one of the concurrent
        /// collections used for the per-thread maps below.
        /// </summary>
        public static Dictionary<string, PosSession> sessions = new Dictionary<string, PosSession>();
        /// <summary>
        /// Init sets this to the config.json path under the install folder. TreatAndSave uses the
        /// same path both for the backup copy and for the rewrite, so TreatAndSave only works after
        /// Init has run.
        /// </summary>
        private static string configFile;
        /// <summary>
        /// This stays null when Init is called with logToDb false. Unload guards against that with
        /// a null-conditional call, but PreInstall passes dbLog straight into its probes.
        /// </summary>
        public static IBaseDb dbLog = null;
        /// <summary>
        /// This is never assigned in this class. Its db member is the data database used by the
        /// schema, upgrade and seeding steps, and its db2 member is the secondary connection those
        /// steps use for dbase tables.
        /// </summary>
        public static BaseDbData dbData;
        /// <summary>
        /// LoadLogSchema fills this from schemas\schema_log.json and loads it against dbLog.
        /// </summary>
        public static DbSchema logSchema = null;
        /// <summary>
        /// LoadSchema fills this, and Install, LoadData and LoadPrivileges look tables up in it by
        /// name. Those methods therefore need LoadSchema to run first.
        /// </summary>
        public static DbSchema schema = null;
        /// <summary>
        /// Init assigns this once, and it is used only as the first argument to License.Decode.
        /// </summary>
        public static string key;
        /// <summary>
        /// Init replaces this wholesale on each call by deserialising config.json, then normalises
        /// its folders and database type. TreatAndSave serialises it back to the same file.
        /// </summary>
        public static ServerConfig Config;
        /// <summary>
        /// This is null when config.json holds no licence, or when decoding fails and the demo
        /// check does not apply. Otherwise it holds either the decoded licence or the demo licence
        /// built by CheckDemoPeriod.
        /// </summary>
        public static License License;
        /// <summary>
        /// This is a plain Dictionary from one string to another, shared by all threads through the
        /// static class.
        /// </summary>
        public static Dictionary<string, string> loggedInUsers = new Dictionary<string, string>();
        /// <summary>
        /// This maps each privilege name to its database id. LoadPrivileges fills it, and
        /// getPrivilege reads it.
        /// </summary>
        public static Dictionary<string, long> m_privileges = new Dictionary<string, long>();

        /// <summary>
        /// Inside this class the name Debug binds to this field and not to
        /// System.Diagnostics.Debug. Init creates it after the log folder is settled, so any call
        /// through it before that point finds null.
        /// </summary>
        public static TraceServer Debug;

        /// <summary>
        /// This holds the single enterprise row. LoadEnterprise reads it from the database,
        /// SaveEnterprise writes it to a file and back to the table, and Install fills in
        /// placeholder values when it is still null.
        /// </summary>
        public static DbItem enterprise;

        /// <summary>
        /// This is indexed by table name, as in db["users"], and returns a module with Get, Insert,
        /// Count, Update and Set. It is not assigned in this class, but Install and LoadEnterprise
        /// depend on it.
        /// </summary>
        public static DbManager db;

        /// <summary>
        /// A ConcurrentDictionary lets different request threads set and read their own entries at
        /// the same time without extra locking.
        /// </summary>
        private static ConcurrentDictionary<int, INancyModule> nancyModules = new ConcurrentDictionary<int, INancyModule>();
        /// <summary>
        /// Each entry is keyed by managed thread id and read back by GetCancelationToken on the
        /// same thread.
        /// </summary>
        private static  ConcurrentDictionary<int, CancellationToken> cancellationTokens = new  ConcurrentDictionary<int, CancellationToken>();

        /// <summary>
        /// This is a P/Invoke into the Windows Installer library. The value comes back through the
        /// StringBuilder, and len carries the buffer size in and the needed size out, which is why
        /// it is passed by ref.
        /// </summary>
        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        private static extern int MsiGetProductInfo(string product, string property, [Out] StringBuilder valueBuf, ref int len);

        #region implementation in IIS
        /// <summary>
        /// Modules and cancellation tokens are keyed by managed thread id. This assumes one request
        /// per thread at a time, and a value stays in place until the same thread overwrites it.
        /// </summary>
        public static INancyModule GetNancyModule()
        {
            // No code here removes entries. A key that ContainsKey finds is therefore still
            // present when the indexer reads it on the next line.
            if (!nancyModules.ContainsKey(Thread.CurrentThread.ManagedThreadId))
                return null;
            return nancyModules[Thread.CurrentThread.ManagedThreadId];
        }
        public static void SetNancyModule(INancyModule module)
        {
            // The indexer overwrites any earlier module left by a previous request on the same
            // thread, so the last Set wins.
            nancyModules[Thread.CurrentThread.ManagedThreadId] = module;          
        }
        public static void SetCancelationToken(CancellationToken ct)
        {
            // A later request on the same thread replaces the token stored by an earlier one.
            cancellationTokens[Thread.CurrentThread.ManagedThreadId] = ct;
        }
        /// <summary>
        /// A thread with no registered token gets CancellationToken.None's equivalent, which is
        /// never cancelled.
        /// </summary>
        public static CancellationToken GetCancelationToken()
        {
            if (!cancellationTokens.ContainsKey(Thread.CurrentThread.ManagedThreadId))
                return new CancellationToken();
            return cancellationTokens[Thread.CurrentThread.ManagedThreadId];
        }
        #endregion
        /// <summary>
        /// logToDb false skips opening the log database and loading its schema, which leaves dbLog
        /// null. testing is only recorded into the static field.
        /// </summary>
        public static void Init(bool logToDb = true, bool testing = false)
        {
            // The Server prefix is required because the parameter has the same name as the field.
            Server.testing = testing;

            // Nancy's JSON size limit is raised to 409,600 characters (1024 × 400) so larger
            // payloads, such as base64 image uploads, can be serialised.
            JsonSettings.MaxJsonLength = 1024*400; 
            // PDFsharp draws the documents with the fonts this resolver finds; it is set once per
            // process.
            if (PdfSharp.Fonts.GlobalFontSettings.FontResolver == null)
            {
                PdfSharp.Fonts.GlobalFontSettings.FontResolver = new LiberationFontResolver();
            }

            string installDir = PosUtils.GetInstallDir(); //On web and service executable folder
            Trace.WriteLine("POSServer: Init: serverFolder: " + installDir);
            // A missing or unreadable config.json throws out of Init, because nothing here catches
            // it. The folder defaults below are never applied in that case.
            configFile = installDir + "\\config\\config.json";
            // Any field absent from the JSON keeps the default given by ServerConfig. The null and
            // empty checks that follow rely on this.
            Config = JsonConvert.DeserializeObject<ServerConfig>(File.ReadAllText(configFile));
            // Any ServerFolder value in config.json is replaced by the actual install folder. The
            // saved config therefore always records where the server is really running.
            Config.Server.ServerFolder = installDir;

            // Empty and null are both treated as unset. The default sits under the install folder,
            // which this code expects to end with a separator.
            if (Config.Server.DatabaseFolder == "" || Config.Server.DatabaseFolder == null)
            {
                // For example, a server folder of C:\POS\ gives C:\POS\db\. Because this value
                // already ends with a backslash, the trailing-separator step below leaves it as it
                // is.
                Config.Server.DatabaseFolder = Config.Server.ServerFolder + "db\\";
            }

            // A null DatabaseSecondaryFolder, as a config that sets it to null gives, counts as unset.
            if (!string.IsNullOrEmpty(Config.Server.DatabaseSecondaryFolder) && Config.Server.DatabaseSecondaryFolder[Config.Server.DatabaseSecondaryFolder.Length - 1] != '\\')
            {
                // For example, D:\backup becomes D:\backup\. A value that already ends in a
                // backslash is left unchanged.
                Config.Server.DatabaseSecondaryFolder += "\\";
            }

            // A trailing backslash is appended so later code can concatenate file names directly
            // onto the folder.
            if (Config.Server.DatabaseFolder != "" && Config.Server.DatabaseFolder[Config.Server.DatabaseFolder.Length - 1] != '\\')
            {
                // DatabaseFolder is non-null here because of the default set above. A relative
                // value such as data becomes data\, and TreatSqliteDb later makes it absolute
                // under the server folder.
                Config.Server.DatabaseFolder += "\\";
            }
            // The later checks compare against the lower-case words "sqlite" and "dbase", so a
            // value written as "SQLite" in the config still matches. A config without databaseType
            // throws here.
            Config.databaseType = Config.databaseType.ToLower();

            if (Config.Server.ImagesFolder == "" || Config.Server.ImagesFolder == null)
            {
                // This default is only a starting point. TreatImagesUrl later forces the folder to
                // the img folder when images are local, or to empty when they are remote.
                Config.Server.ImagesFolder = Config.Server.ServerFolder + "img\\";
                Trace.WriteLine("POSServer: Init: ImagesFolder: " + Config.Server.ImagesFolder);
            }

            if (Config.Server.LogFolder == "" || Config.Server.LogFolder == null)
            {
                // A configured LogFolder is used as given, with no trailing separator added,
                // unlike the database folders above.
                Config.Server.LogFolder = Config.Server.ServerFolder + "log\\";
                Trace.WriteLine("POSServer: Init: LogFolder: " + Config.Server.LogFolder);
            }

          
            // The trace logger is built only after LogFolder has its default, because it writes
            // into that folder.
            Debug = new TraceServer(Config.Server.LogFolder);

            // The log database path is fixed under the server folder's "log" directory,
            // independent of the configured LogFolder.
            if (logToDb)
            {
                // The log database file is opened through SQLite whatever databaseType says,
                // because only the data database follows the configured type.
                dbLog = new SQLiteDB(Config.Server.ServerFolder + "log\\log.db");
                dbLog.OpenConnection(false);
                // The connection is opened first because LoadLogSchema loads the schema against
                // this connection.
                LoadLogSchema();
            }

            key = "LICENSE_KEY_PLACEHOLDER";

            // An empty language follows the current UI culture. An explicit language also switches
            // this thread's UI culture, so culture-aware formatting follows it. A null language
            // takes the else branch and fails in CultureInfo.
            if (Config.language == "")
            {
                // The UI culture name, such as "en-US", is passed as is, so the translation
                // language follows the account or machine running the server.
                Translator.SetLanguage(Thread.CurrentThread.CurrentUICulture.Name);
            }
            else
            {
                Translator.SetLanguage(Config.language);
                // Only the thread running Init gets this culture. Request threads keep their own
                // culture unless other code sets it.
                Thread.CurrentThread.CurrentUICulture = new CultureInfo(Config.language);
            }

            // With no licence in the config, License stays null and no demo period is checked.
            // Only a licence string that fails to decode falls back to the demo.
            if (Config.license != null)
            {
                // Decode returns null for a licence string it cannot read, and the code below
                // treats that null as the signal to try the demo period.
                License = License.Decode(key, Config.license);
                if (License != null)
                {
                    // The database type is lower-cased to match Config.databaseType, which Init
                    // also lower-cases, so the two compare directly.
                    License.dbType = License.dbType.ToLower();
                } else
                {
                    CheckDemoPeriod();
                }
            }

            // The config is always saved at startup, which writes a backup and normalises the file
            // on disk.
            TreatAndSave(true);

            // This message is written through the TraceServer created above, so it lands in the
            // configured log folder.
            Debug.WriteLine("PosServer: load done!");
        }

        /// <summary>
        /// The demo licence applies only while the install folder is under 60 days old by creation
        /// time. It is built with an expiry 30 days after install, so days 30 to 59 still get a
        /// licence object whose expiry date has already passed. Any failure leaves License null.
        /// </summary>
        static void CheckDemoPeriod()
        {
            // The empty catch leaves License as it was, which is null on the path from Init. The
            // server then runs with no licence.
            try
            {
                // The demo clock starts from the creation time of the install folder, so
                // re-creating the folder restarts it.
                DateTime installTime = Directory.GetCreationTime(PosUtils.GetInstallDir());
                Debug.WriteLine("PosServer: installTime: " + PosServerUtils.ToISOString(installTime));
                // TimeSpan.Days truncates, so 59 days and 23 hours still counts as 59.
                int days = (DateTime.Now - installTime).Days;
                // For example, an install made 45 days ago passes this test. It gets a licence
                // whose expiry, day 30, is already 15 days in the past.
                if (days < 60)
                {
                    // The expiry is computed from the install time rather than from now, so
                    // restarting the server never pushes the demo expiry forward.
                    License = new License("", "", "", "any", 3, installTime.AddDays(30), true);
                }
            }catch (Exception)
            {
            }
        }
        /// <summary>
        /// Web paths map onto the server folder by swapping '/' for '\'. For example, "img/a.png"
        /// becomes ServerFolder + "img\a.png". No leading-slash trimming is done.
        /// </summary>
        public static string GetLocalPath(string webPath)
        {
            // A null webPath throws on Replace. An input that uses backslashes already is returned
            // unchanged apart from the prefix.
            return Config.Server.ServerFolder + webPath.Replace('/', '\\');
        }

        /// <summary>
        /// A relative database folder is made absolute under the server folder. The return value
        /// tells TreatAndSave whether the config needs saving.
        /// </summary>
        static bool TreatSqliteDb()
        {
            bool updated = false;
            // A value such as D:\data\ is rooted and is kept. A value such as data\ is not rooted,
            // so on a server folder of C:\POS\ it becomes C:\POS\data\.
            if (!Path.IsPathRooted(Config.Server.DatabaseFolder))
            {            
                Config.Server.DatabaseFolder = Config.Server.ServerFolder + Config.Server.DatabaseFolder;
                updated = true;
            }
            
            return updated;
        }

        static void LoadPrivileges()
        {
            // This reads every row of the privileges table through the schema description. The
            // casts below expect name to come back as a string and id as a long, and any other
            // type throws InvalidCastException.
            DbItems privileges = dbData.db.Get(schema.tables["privileges"]);
            foreach (DbItem privilege in privileges.items)
            {
                // A privilege name seen twice keeps the id from the last row.
                m_privileges[(string)privilege["name"]] = (long)privilege["id"];
            }
        }
        /// <summary>
        /// An unknown privilege name gives an empty string rather than throwing.
        /// </summary>
        public static string getPrivilege(string name)
        {
            // The stored id is turned into text, so privilege 3 comes back as "3", ready to be
            // placed into a string.
            if (m_privileges.ContainsKey(name))
                return m_privileges[name].ToString();
            return "";
        }
        static void LoadLogSchema()
        {
            // The log schema file is always the SQLite one, matching the fixed SQLiteDB used for
            // the log in Init.
            String schemaFile = "schemas\\schema_log.json";
            String file = Config.Server.ServerFolder + schemaFile;

            try
            {
                string content = File.ReadAllText(file);
                logSchema = JsonConvert.DeserializeObject<DbSchema>(content);
                // The raw JSON text is kept on the schema object alongside the parsed form.
                logSchema.content = content;
                // This loads the table definitions against the open log connection, which is why
                // Init opens dbLog before calling this method.
                logSchema.Load(dbLog);
            }
            catch (Exception e)
            {
                // A log schema that cannot be read or loaded is fatal. The process exits with -1
                // after showing the message.
                ServiceUtils.ShowMessage(Translator.Translate("error_loading_schema_file") + file + "' (" + e.Message + System.Environment.NewLine + e.StackTrace + ")", Translator.Translate("POS Server"));
                Environment.Exit(-1);
            }
        }

        /// <summary>
        /// The config file is rewritten only when forced or when one of the treat steps changed a
        /// value. A timestamped copy of the previous file is kept first. Failures are logged, not
        /// thrown.
        /// </summary>
        public static void TreatAndSave(bool force = false)
        {
            // The non-short-circuit | runs both treat steps on every call.
            if (!(TreatImagesUrl() | TreatSqliteDb()) && !force)
            {
                // Nothing changed and no save was forced, so the file on disk is left untouched
                // and no backup is made.
                return;
            }
            try
            {
                // The whole Config is serialised, including ServerFolder and the normalised
                // folders, so what is written reflects the values after Init's defaults and the
                // treat steps.
                string json = JsonConvert.SerializeObject(Config, Formatting.Indented);
                DateTime serverTime = DateTime.Now;
                // The sortable "s" timestamp has its colons replaced because Windows file names
                // cannot hold ':'. For example, 2020-01-02T03:04:05 becomes 2020-01-02T03_04_05.
                string datestr = serverTime.ToString("s").Replace(":", "_");
                // The backup sits beside config.json, with the timestamp placed between the file
                // name and ".bak.json". Each save that happens in a different second therefore
                // leaves a separate backup.
                string bakFile = configFile + "." + datestr + ".bak.json";
                // The backup is copied before the overwrite, so a failed write still leaves the
                // previous content recoverable. The overwrite flag lets two saves within the same
                // second reuse one backup name.
                File.Copy(configFile, bakFile, true);
                // If the copy above throws, for example because config.json is missing, this write
                // is skipped too, because both are in the same try block.
                File.WriteAllText(configFile, json);
            }catch (Exception ex)
            {
                // Errors are only logged, so Init and other callers carry on with the in-memory
                // Config even if the file was not rewritten.
                Debug.WriteException("PosServer: TreatAndSave: exception while saving bak", ex);
            }
        }

        /// <summary>
        /// Returns true when any image setting changed. Local images are pinned to the server's img
        /// folder and the "/img/" URL. Remote images clear the folder. Either way the URL gains a
        /// trailing '/'.
        /// </summary>
        static bool TreatImagesUrl()
        {
            bool updated = false;
            // This flag decides between the two branches. Here the URL is used only for the
            // trailing-slash rule, and IsLocalUrl is not consulted.
            if (Config.Server.ImagesUrlIsLocal)
            {
                // This is an exact, case-sensitive string comparison. A folder that differs only
                // in letter case from ServerFolder + img\ is still rewritten and flagged as
                // updated.
                if (Config.Server.ImagesFolder != Config.Server.ServerFolder + "img\\")
                {
                    Config.Server.ImagesFolder = Config.Server.ServerFolder + "img\\";
                    updated = true;
                }
                // Local images are always served from /img/, whatever URL the config held before.
                if (Config.Server.ImagesUrl != "/img/")
                {
                    Config.Server.ImagesUrl = "/img/";
                    updated = true;
                }
                Debug.WriteLine("PosServer: Save: imageFolder: " + Config.Server.ImagesFolder);
            }
            else
            {
                // A null ImagesFolder is also unequal to "", so it too is set to empty and marked
                // as updated.
                if (Config.Server.ImagesFolder != "")
                {
                    Config.Server.ImagesFolder = "";
                    updated = true;
                }
            }

            // This throws when ImagesUrl is empty, because it indexes the last character.
            if (Config.Server.ImagesUrl[Config.Server.ImagesUrl.Length - 1] != '/')
            {
                // For example, images becomes images/. A URL that already ends in '/' is left
                // alone and does not mark the config as updated.
                Config.Server.ImagesUrl += '/';
                updated = true;
            }
            return updated;
        }

        /// <summary>
        /// This only detects http and https anywhere in the string. Every other value counts as
        /// local.
        /// </summary>
        public static bool IsLocalUrl(string folder)
        {
            if (folder.Contains("http://") || folder.Contains("https://"))
            {
                return false;
            }
            return true;
        }

        static bool IsFullPath(string imagesUrl)
        {
            // The result is true only when the path names an existing directory at the time of the
            // call. A file path or a missing folder gives false.
            return Directory.Exists(imagesUrl);
        }

        internal static string SaveImage(DbItem uploadImageData)
        {
            // The base is normalised the same way as the target paths so the prefix test in
            // IsInsideFolder compares like with like. Both are absolute and have "." and ".."
            // segments resolved.
            String baseDir = Path.GetFullPath(Config.Server.ImagesFolder + "\\");
            // For example, with ImagesFolder C:\POS\img\, subfolder art and file name a.png, the
            // folder becomes C:\POS\img\art and the file path becomes C:\POS\img\art\a.png.
            // GetFullPath collapses the doubled backslash. A null subfolder adds nothing to the
            // path.
            String dirpath = Path.GetFullPath(Config.Server.ImagesFolder + "\\" + uploadImageData["subfolder"]);
            String filepath = Path.GetFullPath(dirpath + "\\" + uploadImageData["fileName"]);
            // Both the folder and the final file are checked, because either the subfolder or the
            // file name can carry ".." segments that climb out of the images folder.
            if (!IsInsideFolder(baseDir, dirpath) || !IsInsideFolder(baseDir, filepath))
            {
                // This throws before any folder is created or any byte is written, so a rejected
                // upload leaves the disk unchanged.
                throw new ArgumentException("Image path is outside the images folder");
            }
            // The URL always joins its parts with '/' no matter what separators the subfolder
            // holds. ImagesUrl is expected to end in '/', which TreatImagesUrl enforces.
            String imageUrl = Config.Server.ImagesUrl + uploadImageData["subfolder"] + '/' + uploadImageData["fileName"];
            // Missing intermediate folders are created as well. An existing folder is not an
            // error.
            Directory.CreateDirectory(dirpath);
            String[] base64Marker = { ";base64," };
            // The payload is expected to be a data URL. Everything after the first ";base64,"
            // marker is decoded. Input without the marker throws IndexOutOfRange here, before
            // anything is written.
            string imageDataRaw = ((string)uploadImageData["imageData"]).Split(base64Marker, StringSplitOptions.None)[1];
            // Invalid base64 throws a FormatException at this point. The subfolder has already
            // been created by then, but the file has not.
            Byte[] imageData = Convert.FromBase64String(imageDataRaw);
            // An existing file at the same path is overwritten without any warning.
            File.WriteAllBytes(filepath, imageData);
            // The served URL is dropped from the static-content cache so the next request returns
            // the newly written bytes instead of a cached copy.
            StaticContentConventionBuilder.RemoveFile(imageUrl, new FileInfo(Assembly.GetExecutingAssembly().Location).DirectoryName);

            return imageUrl;
        }

        /// <summary>
        /// A trailing separator is forced on both sides, so a sibling folder that merely shares a
        /// prefix is not accepted. For example, with base "C:\img\", the path "C:\img2\a.png"
        /// becomes "C:\img2\a.png\" and does not start with "C:\img\". The base itself, "C:\img",
        /// becomes "C:\img\" and does match.
        /// </summary>
        private static bool IsInsideFolder(string baseDir, string fullPath)
        {
            if (!baseDir.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                baseDir += Path.DirectorySeparatorChar;
            }
            // For example, the file C:\img\a.png becomes C:\img\a.png\ and starts with C:\img\, so
            // it is accepted.
            string candidate = fullPath.EndsWith(Path.DirectorySeparatorChar.ToString()) ? fullPath : fullPath + Path.DirectorySeparatorChar;
            // The comparison ignores case to match Windows path semantics.
            return candidate.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Exactly one enterprise row is required. Zero or several rows show a message and end the
        /// process.
        /// </summary>
        public static void LoadEnterprise()
        {
            try
            {
                // This reads every enterprise row. The count check that follows is what enforces
                // the single-row rule.
                DbItems enterprises = db["enterprises"].Get();
                if (enterprises.count != 1)
                {
                    throw new Exception("enterprises_incorrect_number: " + enterprises.count);
                }
                // The in-memory row becomes the one that SaveEnterprise later writes back.
                enterprise = enterprises.items[0];
            }
            catch (Exception exc)
            {
                Debug.WriteException("PosServer: There has been an error while loading enterprises", exc);
                ServiceUtils.ShowMessage(Translator.Translate("error_loading_enterprise_file") + "(" + exc.Message + ")", Translator.Translate("POS Server"));
                // Any load failure ends the process with -1 once the message is shown, so the
                // server never runs without an enterprise.
                Environment.Exit(-1);
            }
        }

        public static void SaveEnterprise()
        {
            // A JSON copy of the enterprise is kept under the config folder, alongside
            // config.json.
            String file = Config.Server.ServerFolder + "config\\enterprise.json";
            try
            {
                // The file is written before the table. If the database update then fails, the
                // file already holds the new values, and the error is only shown and logged.
                File.WriteAllText(file, enterprise.ToString());
                // The row is matched by the id held in memory, so enterprise must first have been
                // loaded or installed with a valid id.
                db["enterprises"].UpdateId(enterprise["id"], enterprise);
            }
            catch (Exception e)
            {
                Debug.WriteException("PosServer: There has been an error while saving enterprise file " + file, e);
                POSLib.ServiceUtils.ShowMessage(Translator.Translate("error_saving_enterprise_file") + file + "' (" + e.Message + ")", Translator.Translate("POS Server"));
            }
        }

        /// <summary>
        /// These are idempotent upgrade steps run on every start. Each one checks for the old shape
        /// first, or uses IF [NOT] EXISTS, so re-running them on an upgraded database does nothing.
        /// The order matters: renames come before the CREATE ... IF NOT EXISTS statements that use
        /// the new names, and table rebuilds run after the columns they copy have been added.
        /// </summary>
        public static void PreInstall()
        {
            // Existing articles get the new column with a default of true. Articles keep price
            // updates switched on unless changed later.
            if (!dbFieldExists(dbData.db, "articles", "update_prices"))
            {
                ExecuteCommand(dbData.db, "ALTER TABLE articles ADD COLUMN update_prices BOOLEAN DEFAULT true;");
            }
            // The old camel-case table is renamed before points_of_sales is created below.
            // Otherwise an empty new table would be created and the rename would then fail on the
            // name clash.
            if (dbTableExists(dbData.db, "pointsOfSales"))
            {
                ExecuteCommand(dbData.db, "ALTER TABLE pointsOfSales rename to points_of_sales");
            }

            // Any table named cash is dropped on every start, along with whatever rows it holds.
            ExecuteCommand(dbData.db, "DROP TABLE IF EXISTS cash");
            // On a database that already has payments, this does nothing. Later steps rename
            // point_of_sale_id to pos_id and add total_amount and bank_account_id.
            ExecuteCommand(dbData.db, @"CREATE TABLE  IF NOT EXISTS payments (
											id               INTEGER      PRIMARY KEY
																		  UNIQUE
																		  NOT NULL,
											invoice_id       INTEGER      REFERENCES invoices (id) ON DELETE RESTRICT
																										   ON UPDATE RESTRICT
																		  NOT NULL,
											user_id          INTEGER      REFERENCES users (id) 
																		  NOT NULL,
											client_id        INTEGER      REFERENCES clients (id) ON DELETE CASCADE,
											pos_id           INTEGER      REFERENCES points_of_sales (id) ON DELETE RESTRICT,
											given_amount     DECIMAL      NOT NULL
																		  DEFAULT (0),
											payed_amount     DECIMAL      NOT NULL,
											type             VARCHAR (10) NOT NULL,
											date             DATETIME     DEFAULT (CURRENT_TIMESTAMP),
											cash_payment     BOOLEAN      DEFAULT (1) 
																		  NOT NULL
										);");
            // Referencing weighing_servers before that table is created is accepted here, because
            // SQLite checks foreign keys only when rows are changed, not when a table is declared.
            ExecuteCommand(dbData.db, @"CREATE TABLE IF NOT EXISTS points_of_sales (
											id CHAR PRIMARY KEY UNIQUE, 
											name TEXT, storeroom_id CHAR(1), 
											default_client_id INTEGER,
											weighing_id INTEGER REFERENCES weighing_servers (id) ON DELETE SET NULL ON UPDATE CASCADE);");
            
            // This adds the column to points_of_sales tables that predate weighing servers. A
            // table just created above already has it, so the probe finds it and nothing runs.
            if (!dbFieldExists(dbData.db, "points_of_sales", "weighing_id"))
            {
                ExecuteCommand(dbData.db, "ALTER TABLE points_of_sales ADD COLUMN weighing_id INTEGER REFERENCES weighing_servers (id) ON DELETE SET NULL ON UPDATE CASCADE");
            }

            if (dbTableExists(dbData.db, "sold_articles"))
            {
                // This renaming must come before the articles_sold steps further down, which probe
                // and rebuild the table under its new name.
                ExecuteCommand(dbData.db, "ALTER TABLE sold_articles rename to articles_sold");
            }
            if (dbTableExists(dbData.db, "userPrivileges"))
            {
                ExecuteCommand(dbData.db, "ALTER TABLE userPrivileges rename to user_privileges");
            }

            // The server column defaults to localhost, so a weighing server row only needs a name
            // and a port.
            ExecuteCommand(dbData.db, @"CREATE TABLE IF NOT EXISTS weighing_servers (
											id     INTEGER      PRIMARY KEY NOT NULL,
											name   TEXT         NOT NULL,
											server VARCHAR(25)  NOT NULL DEFAULT localhost,
											port   INTEGER      NOT NULL);");
            
            // The invoices column is TEXT and NOT NULL, so each billing keeps its invoices in a
            // single text value rather than in a link table.
            ExecuteCommand(dbData.db, @"CREATE TABLE IF NOT EXISTS billings (
											id          INTEGER  PRIMARY KEY
																 UNIQUE
																 NOT NULL,
											date        DATETIME NOT NULL,
											description TEXT,
											invoices    TEXT     NOT NULL,
											user_id     INTEGER  REFERENCES users (id) 
																 NOT NULL
										);");

            // There is no IF EXISTS here. On databases that lack the old view, this fails, and
            // ExecuteCommand swallows and logs the error.
            ExecuteCommand(dbData.db, "DROP VIEW userPrivilegesExtended");
            // The view joins user_privileges to privileges by id, so every grant row carries the
            // privilege's columns beside it.
            ExecuteCommand(dbData.db, "CREATE VIEW IF NOT EXISTS user_privileges_extended AS select * from user_privileges inner join privileges on user_privileges.privilege_id = privileges.id");
            ExecuteCommand(dbData.db, "DROP TABLE IF EXISTS defaultUserPrivileges");
            // Like the user privileges view above, this DROP has no IF EXISTS, so it only takes
            // effect on databases that still have the old view.
            ExecuteCommand(dbData.db, "DROP VIEW articlesExtended");
            // Inner joins leave out any article that lacks a matching prices row or a matching
            // stocks row.
            ExecuteCommand(dbData.db, @"CREATE VIEW IF NOT EXISTS articles_extended AS 
											SELECT * FROM articles
											   INNER JOIN
											   prices ON articles.id = prices.article_id
											   INNER JOIN
											   stocks on articles.id = stocks.article_id");
            
            ExecuteCommand(dbData.db, "DROP VIEW invoicesExtended");
            // Left joins keep invoices that have no client or no point of sale, and give them null
            // client_name or pos_name.
            ExecuteCommand(dbData.db, @"CREATE VIEW IF NOT EXISTS invoices_extended AS 
											SELECT invoices.*, clients.name AS client_name, points_of_sales.name AS pos_name FROM invoices LEFT JOIN clients ON invoices.client_id = clients.id 
												LEFT JOIN points_of_sales ON invoices.pos_id = points_of_sales.id");
            ExecuteCommand(dbData.db, "DROP VIEW notesExtended");
            // This follows the same pattern as invoices_extended, so notes without a client or a
            // point of sale still appear.
            ExecuteCommand(dbData.db, @"CREATE VIEW IF NOT EXISTS notes_extended AS 
											SELECT notes.*, clients.name AS client_name, points_of_sales.name AS pos_name FROM notes LEFT JOIN clients ON notes.client_id = clients.id 
												LEFT JOIN points_of_sales ON notes.pos_id = points_of_sales.id");
            
            // SQLite cannot rename or retype columns in place here, so the table is rebuilt. Rows
            // are copied to a temp table, the table is recreated, and the data is copied back.
            // Foreign keys are turned off during the rebuild so dropping the referenced table does
            // not cascade or fail.
            if (dbFieldExists(dbData.db, "taxes", "tax"))
            {
                ExecuteCommand(dbData.db, @"PRAGMA foreign_keys = 0;
											DROP TABLE IF EXISTS sqlitestudio_temp_table;
											CREATE TABLE sqlitestudio_temp_table AS SELECT* FROM taxes;

											DROP TABLE taxes;

											CREATE TABLE taxes(
												id          INTEGER      PRIMARY KEY UNIQUE NOT NULL,
												name        VARCHAR(50)  UNIQUE NOT NULL,
												tax100      DECIMAL      NOT NULL,
												surcharge100 DECIMAL      NOT NULL
											);

											INSERT INTO taxes(id,name,tax100,surcharge100)
												  SELECT id,name,tax,surcharge FROM sqlitestudio_temp_table;

											DROP TABLE sqlitestudio_temp_table;

											PRAGMA foreign_keys = 1");
            }

            // The same rebuild pattern runs on the log database. The legacy userId column maps
            // onto user.
            if (dbFieldExists(dbLog, "operations", "userId"))
            {
                ExecuteCommand(dbLog, @"PRAGMA foreign_keys = 0;
										DROP TABLE IF EXISTS sqlitestudio_temp_table_ops;
										CREATE TABLE sqlitestudio_temp_table_ops AS SELECT*
																					  FROM operations;

										DROP TABLE operations;

										CREATE TABLE operations(
											id        INTEGER      PRIMARY KEY UNIQUE NOT NULL,
											operation VARCHAR(10),
											time      DATETIME     DEFAULT(CURRENT_TIMESTAMP),
											user      VARCHAR(25),
											tableName VARCHAR(15),
											data      TEXT,
											result    TEXT
										);

										INSERT INTO operations(
																   id,
																   operation,
																   time,
																   user,
																   tableName,
																   data,
																   result
															   )
												   SELECT id,
														  operation,
														  time,
														  userId,
														  tableName,
														  data,
														  result
													 FROM sqlitestudio_temp_table_ops;

										DROP TABLE sqlitestudio_temp_table_ops;

										PRAGMA foreign_keys = 1;");
            }
            // A freshly created table already matches the newest layout, including document_type
            // with a default of standard_doc.
            ExecuteCommand(dbData.db, @"CREATE TABLE IF NOT EXISTS orders (
                                        id                 INTEGER      PRIMARY KEY AUTOINCREMENT
                                                                        UNIQUE
                                                                        NOT NULL,
                                        number             DECIMAL      NOT NULL
                                                                        UNIQUE,
                                        code               VARCHAR (50) NOT NULL
                                                                        UNIQUE,
                                        user_id            INTEGER      NOT NULL
                                                                        REFERENCES users (id),
                                        client_id          INTEGER      NOT NULL,
                                        pos_id             CHAR         NOT NULL
                                                                        REFERENCES points_of_sales (id),
                                        date               DATETIME     NOT NULL
                                                                        DEFAULT (CURRENT_TIMESTAMP),
                                        delivery_date      DATETIME,
                                        discount100        DECIMAL,
                                        total              DECIMAL      NOT NULL
                                                                        DEFAULT (0),
                                        comment            TEXT,
                                        document_url       TEXT,
                                        server_path        TEXT,
                                        serie_id           INTEGER,
                                        update_prices      BOOLEAN      DEFAULT (1) 
                                                                        NOT NULL,
                                        external_reference TEXT,
                                        articles_pending   INTEGER      NOT NULL
                                                                        DEFAULT (-1),
                                        served             BOOLEAN      DEFAULT (0) 
                                                                        NOT NULL,
                                        document_type      VARCHAR (20) DEFAULT ('standard_doc') 
                                                                        NOT NULL,
                                        discount           DECIMAL      NOT NULL
                                                                        DEFAULT (0),
                                        basis              DECIMAL      NOT NULL
                                                                        DEFAULT (0),
                                        tax                DECIMAL      NOT NULL
                                                                        DEFAULT (0),
                                        surcharge          DECIMAL      NOT NULL
                                                                        DEFAULT (0),
                                        retention          DECIMAL      NOT NULL
                                                                        DEFAULT (0) 
									);");
            // A table created by the statement above already has these columns. These checks serve
            // only databases whose orders table predates them.
            if (!dbFieldExists(dbData.db, "orders", "document_type"))
            {
                // Older order rows get order_std here. Install later maps order_std and
                // order_ticket onto the newer document type names.
                ExecuteCommand(dbData.db, "ALTER TABLE orders ADD COLUMN document_type VARCHAR(20) DEFAULT('order_std') NOT NULL");
            }
            if (!dbFieldExists(dbData.db, "orders", "discount100"))
            {
                ExecuteCommand(dbData.db, "ALTER TABLE orders ADD COLUMN discount100 DECIMAL NOT NULL DEFAULT(0)");
            }

            if (!dbFieldExists(dbData.db, "orders", "serie_id"))
            {
                ExecuteCommand(dbData.db, "ALTER TABLE orders ADD COLUMN serie_id INTEGER");
            }

            // The link to orders uses ON DELETE CASCADE, so deleting an order removes the article
            // lines tied to it.
            if (!dbFieldExists(dbData.db, "articles_sold", "order_id"))
            {
                ExecuteCommand(dbData.db, "ALTER TABLE articles_sold ADD COLUMN order_id INTEGER REFERENCES orders (id) ON DELETE CASCADE;");
            }


            if (dbTableExists(dbData.db, "articles_mov"))
            {
                // If an articles_sold table already exists by this point, the rename fails.
                // ExecuteCommand then logs it, and both tables are left in place.
                ExecuteCommand(dbData.db, "ALTER TABLE articles_mov rename to articles_sold");
            }

            if (dbTableExists(dbData.db, "articles_order"))
            {
                ExecuteCommand(dbData.db, "ALTER TABLE articles_order rename to articles_ordered");
            }

            if (dbTableExists(dbData.db, "articles_order_action"))
            {
                ExecuteCommand(dbData.db, "ALTER TABLE articles_order_action rename to articles_ordered_action");
            }

            // On a fresh database this table is created with an id column. The article_ordered_id
            // rebuild further down then renames that column in the same run.
            ExecuteCommand(dbData.db, @"CREATE TABLE IF NOT EXISTS articles_ordered (
											id           INTEGER  PRIMARY KEY AUTOINCREMENT UNIQUE NOT NULL,
											client_id    INTEGER  REFERENCES clients (id) NOT NULL,
											order_id     INTEGER  REFERENCES orders (id) ON DELETE CASCADE,
											article_id   INTEGER  REFERENCES articles (id) ON DELETE RESTRICT NOT NULL,
											code         TEXT     NOT NULL,
											name         TEXT     NOT NULL,
											tax100       DECIMAL  NOT NULL,
											surcharge100 DECIMAL  NOT NULL DEFAULT (0),
											discount100  DECIMAL  DEFAULT (0) NOT NULL,
											price        DECIMAL  NOT NULL,
											count        DECIMAL  NOT NULL,
											served       DECIMAL  NOT NULL DEFAULT(0),
											base         DECIMAL  NOT NULL,
											discount     DECIMAL  NOT NULL,
											tax          DECIMAL  NOT NULL,
											surcharge    DECIMAL  NOT NULL,
											comment      TEXT,
											date         DATETIME DEFAULT (CURRENT_TIMESTAMP) 
																	  NOT NULL
										);");

            // New databases already get article_ordered_id here. The rename step that follows
            // applies only to older tables that still have article_order_id.
            ExecuteCommand(dbData.db, @"CREATE TABLE IF NOT EXISTS articles_ordered_action (
											id               INTEGER  PRIMARY KEY
																	  NOT NULL,
											article_ordered_id INTEGER  NOT NULL,
											order_id         INTEGER REFERENCES orders (id) ON DELETE CASCADE,
											note_id          INTEGER,
											invoice_id       INTEGER,
											user_id          INTEGER  NOT NULL
																	  REFERENCES users (id) ON DELETE RESTRICT,
											served           DECIMAL  NOT NULL,
											date             DATETIME DEFAULT (CURRENT_TIMESTAMP) 
										);");

            // The column article_order_id is renamed to article_ordered_id by rebuilding the table
            // and copying the data.
            if (dbFieldExists(dbData.db, "articles_ordered_action", "article_order_id"))
            {
                // The new layout also adds article_id. Its old values are copied across, so the
                // source table must already have that column.
                ExecuteCommand(dbData.db, @"PRAGMA foreign_keys = 0;

                                DROP TABLE IF EXISTS sqlitestudio_temp_table;

								CREATE TABLE sqlitestudio_temp_table AS SELECT *
																			FROM articles_ordered_action;

				DROP TABLE articles_ordered_action;

				CREATE TABLE articles_ordered_action (
					id                 INTEGER  PRIMARY KEY
											NOT NULL,
					article_ordered_id INTEGER  NOT NULL,
					article_id         INTEGER,
					order_id           INTEGER,
					note_id            INTEGER,
					invoice_id         INTEGER,
					user_id            INTEGER  NOT NULL
											REFERENCES users (id) ON DELETE RESTRICT,
					served             DECIMAL  NOT NULL,
					date               DATETIME DEFAULT (CURRENT_TIMESTAMP) 
				);

				INSERT INTO articles_ordered_action (
														id,
														article_ordered_id,
														article_id,
														order_id,
														note_id,
														invoice_id,
														user_id,
														served,
														date
													)
													SELECT id,
															article_order_id,
															article_id,
															order_id,
															note_id,
															invoice_id,
															user_id,
															served,
															date
													FROM sqlitestudio_temp_table;

				DROP TABLE sqlitestudio_temp_table;

				PRAGMA foreign_keys = 1;
				");
            }

            // This restores the order link on tables that were created without it.
            if (!dbFieldExists(dbData.db, "articles_ordered_action", "order_id"))
            {
                ExecuteCommand(dbData.db, "ALTER TABLE articles_ordered_action ADD COLUMN order_id INTEGER REFERENCES orders (id) ON DELETE CASCADE;");
            }

            if (!dbFieldExists(dbData.db, "articles_ordered_action", "article_id"))
            {
                ExecuteCommand(dbData.db, "ALTER TABLE articles_ordered_action ADD COLUMN article_id INTEGER;");
            }

            // The client_id column becomes default_client_id through a rebuild.
            if (dbFieldExists(dbData.db, "points_of_sales", "client_id"))
            {
                ExecuteCommand(dbData.db, @"PRAGMA foreign_keys = 0;    
											DROP TABLE IF EXISTS points_of_sales_temp_table;
											CREATE TABLE points_of_sales_temp_table AS SELECT *
																						  FROM points_of_sales;
											DROP TABLE points_of_sales;

											CREATE TABLE points_of_sales(
												id                CHAR    PRIMARY KEY
				
																	  UNIQUE
				
																	  NOT NULL,
												name              TEXT    NOT NULL,
												storeroom_id      INTEGER NOT NULL,
												default_client_id INTEGER,
												weighing_id       INTEGER REFERENCES weighing_servers(id) ON DELETE SET NULL
				
																	  ON UPDATE CASCADE
											);

											INSERT INTO points_of_sales(
																			id,
																			name,
																			storeroom_id,
																			default_client_id,
																			weighing_id
																		)
																		SELECT id,
																			   name,
																			   storeroom_id,
																			   client_id,
																			   weighing_id
																		  FROM points_of_sales_temp_table;

											DROP TABLE points_of_sales_temp_table;

											PRAGMA foreign_keys = 1; ");
            }

            // Existing rows get a discount of 0, so totals stored before this column existed stay
            // the same.
            if (!dbFieldExists(dbData.db, "notes", "discount"))
            {
                ExecuteCommand(dbData.db, "ALTER TABLE notes ADD COLUMN discount DECIMAL NOT NULL DEFAULT (0);");
            }
            if (!dbFieldExists(dbData.db, "invoices", "discount"))
            {
                ExecuteCommand(dbData.db, "ALTER TABLE invoices ADD COLUMN discount DECIMAL NOT NULL DEFAULT (0);");
            }

            // The five amount columns are added together, keyed on discount alone, so a table that
            // has discount but lacks the others is left unchanged.
            if (!dbFieldExists(dbData.db, "orders", "discount"))
            {
                // The five columns are added one statement at a time. A failure in one is logged,
                // and the remaining statements are still attempted.
                ExecuteCommand(dbData.db, "ALTER TABLE orders ADD COLUMN discount DECIMAL NOT NULL DEFAULT (0);");
                ExecuteCommand(dbData.db, "ALTER TABLE orders ADD COLUMN basis DECIMAL NOT NULL DEFAULT (0);");
                ExecuteCommand(dbData.db, "ALTER TABLE orders ADD COLUMN tax DECIMAL NOT NULL DEFAULT (0);");
                ExecuteCommand(dbData.db, "ALTER TABLE orders ADD COLUMN surcharge DECIMAL NOT NULL DEFAULT (0);");
                ExecuteCommand(dbData.db, "ALTER TABLE orders ADD COLUMN retention DECIMAL NOT NULL DEFAULT (0);");
            }

            // This table starts with an id column and no tax100. The steps below add tax100 and
            // then rebuild the key as article_purchased_id.
            ExecuteCommand(dbData.db, @"CREATE TABLE IF NOT EXISTS articles_purchased (
													id          INTEGER  PRIMARY KEY AUTOINCREMENT
																		 UNIQUE
																		 NOT NULL,
													provider_id INTEGER  REFERENCES providers (id) 
																		 NOT NULL,
													note_id     INTEGER  REFERENCES purchase_notes (id) ON DELETE NO ACTION,
													invoice_id  INTEGER  REFERENCES purchase_invoices (id),
													article_id  INTEGER  REFERENCES articles (id) ON DELETE RESTRICT
																							  ON UPDATE CASCADE
																		 NOT NULL,
													code        TEXT     NOT NULL,
													name        TEXT     NOT NULL,
													discount100 DECIMAL  DEFAULT (0) 
																		 NOT NULL,
													price       DECIMAL  NOT NULL,
													count       DECIMAL  NOT NULL,
													discount    DECIMAL  NOT NULL,
													basis       DECIMAL  NOT NULL,
													tax         DECIMAL  NOT NULL,
													surcharge   DECIMAL  NOT NULL,
													total       DECIMAL  NOT NULL,
													date        DATETIME DEFAULT (CURRENT_TIMESTAMP) 
																		 NOT NULL,
													comment     TEXT
												);");

            // Purchase notes link to purchase_invoices through invoice_id, mirroring how
            // articles_purchased links to both.
            ExecuteCommand(dbData.db, @"CREATE TABLE IF NOT EXISTS purchase_notes (
												id             INTEGER      PRIMARY KEY AUTOINCREMENT
																			UNIQUE
																			NOT NULL,
												code           VARCHAR (50) NOT NULL
																			UNIQUE,
												user_id        INTEGER      REFERENCES users (id) ON DELETE RESTRICT
																			NOT NULL,
												provider_id    INTEGER      REFERENCES providers (id) ON DELETE NO ACTION
																			NOT NULL,
												pos_id         CHAR         NOT NULL
																			REFERENCES points_of_sales (id) ON DELETE RESTRICT,
												invoice_id     INTEGER      REFERENCES purchase_invoices (id),
												date           DATETIME     NOT NULL
																			DEFAULT (CURRENT_TIMESTAMP),
												reception_date DATETIME,
												discount100    DECIMAL      DEFAULT (0),
												discount       DECIMAL      DEFAULT (0) 
																			NOT NULL,
												basis          DECIMAL      NOT NULL
																			DEFAULT (0),
												tax            DECIMAL      NOT NULL
																			DEFAULT (0),
												surcharge      DECIMAL      NOT NULL
																			DEFAULT (0),
												retention      DECIMAL      DEFAULT (0),
												total          DECIMAL      NOT NULL
																			DEFAULT (0),
												comment        TEXT,
												server_path    TEXT,
												document_type  VARCHAR (20) DEFAULT ('standard_doc'),
												document_url   TEXT
											);");

            ExecuteCommand(dbData.db, @"CREATE TABLE IF NOT EXISTS purchase_invoices (
											id            INTEGER      PRIMARY KEY AUTOINCREMENT
																	   UNIQUE
																	   NOT NULL,
											code          VARCHAR (50) NOT NULL
																	   UNIQUE,
											user_id       INTEGER      REFERENCES users (id) ON DELETE RESTRICT
																	   NOT NULL,
											provider_id   INTEGER      NOT NULL
																	   REFERENCES providers (id),
											pos_id        CHAR         NOT NULL
																	   REFERENCES points_of_sales (id) ON DELETE RESTRICT,
											date          DATETIME     NOT NULL
																	   DEFAULT (CURRENT_TIMESTAMP),
											delivery_date DATETIME,
											discount100   DECIMAL      DEFAULT (0),
											discount      DECIMAL      NOT NULL
																	   DEFAULT (0),
											basis         DECIMAL      NOT NULL
																	   DEFAULT (0),
											tax           DECIMAL      NOT NULL
																	   DEFAULT (0),
											surcharge     DECIMAL      NOT NULL
																	   DEFAULT (0),
											retention     DECIMAL      DEFAULT (0),
											total         DECIMAL      NOT NULL
																	   DEFAULT (0),
											comment       TEXT,
											server_path   TEXT,
											document_url  TEXT,
											document_type VARCHAR (20) DEFAULT ('standard_doc') 
										);");

            // The view adds provider_name and pos_name through left joins, so notes with no
            // matching provider or point of sale still appear with null names.
            ExecuteCommand(dbData.db, @"CREATE VIEW IF NOT EXISTS purchase_notes_extended AS
											SELECT purchase_notes.*,
												   providers.name AS provider_name,
												   points_of_sales.name AS pos_name
											  FROM purchase_notes
												   LEFT JOIN
												   providers ON purchase_notes.provider_id = providers.id
												   LEFT JOIN
												   points_of_sales ON purchase_notes.pos_id = points_of_sales.id;
													");
            ExecuteCommand(dbData.db, @"CREATE VIEW IF NOT EXISTS purchase_invoices_extended AS
											SELECT purchase_invoices.*, providers.name AS provider_name, points_of_sales.name AS pos_name
											FROM purchase_invoices
												LEFT JOIN providers ON purchase_invoices.provider_id = providers.id 
												LEFT JOIN points_of_sales ON purchase_invoices.pos_id = points_of_sales.id");

            // The BIC and IBAN columns are NOT NULL, so every stored account must carry both.
            ExecuteCommand(dbData.db, @"CREATE TABLE IF NOT EXISTS bank_accounts(
                                            id        INTEGER PRIMARY KEY
                                                              NOT NULL,
                                            name      TEXT    NOT NULL,
                                            bank_name TEXT    NOT NULL,
                                            BIC       TEXT    NOT NULL,
                                            IBAN      TEXT    NOT NULL
                                        );");

            // Rows that predate tax100 get 21 as their rate.
            if (!dbFieldExists(dbData.db, "articles_sold", "tax100"))
            {
                ExecuteCommand(dbData.db, "ALTER TABLE articles_sold ADD COLUMN tax100 DECIMAL NOT NULL DEFAULT(21)");
            }

            // Purchased lines need tax100 before the article_purchased_id rebuild below, because
            // that rebuild copies the column.
            if (!dbFieldExists(dbData.db, "articles_purchased", "tax100"))
            {
                ExecuteCommand(dbData.db, "ALTER TABLE articles_purchased ADD COLUMN tax100 DECIMAL NOT NULL DEFAULT(21)");
            }

            // The rebuild renames the key from id to article_sold_id and copies tax100 and
            // price_forced. The tax100 step above must therefore run first, and the old table must
            // already hold price_forced.
            if (!dbFieldExists(dbData.db, "articles_sold", "article_sold_id"))
            {
                ExecuteCommand(dbData.db, @"
                    PRAGMA foreign_keys = 0;

                    DROP TABLE IF EXISTS sqlitestudio_temp_table;

                    CREATE TABLE sqlitestudio_temp_table AS SELECT *
                                                                FROM articles_sold;

                    DROP TABLE articles_sold;

                    CREATE TABLE articles_sold (
                        article_sold_id INTEGER  PRIMARY KEY AUTOINCREMENT
                                                    UNIQUE
                                                    NOT NULL,
                        client_id       INTEGER  REFERENCES clients (id) 
                                                    NOT NULL,
                        order_id        INTEGER  REFERENCES orders (id) ON DELETE SET NULL
                                                                        ON UPDATE CASCADE,
                        note_id         INTEGER  REFERENCES notes (id) ON DELETE SET NULL
                                                                        ON UPDATE CASCADE,
                        invoice_id      INTEGER  REFERENCES invoices (id) ON DELETE SET NULL
                                                                            ON UPDATE CASCADE,
                        article_id      INTEGER  REFERENCES articles (id) ON DELETE RESTRICT
                                                                            ON UPDATE CASCADE
                                                    NOT NULL,
                        code            TEXT     NOT NULL,
                        name            TEXT     NOT NULL,
                        discount100     DECIMAL  DEFAULT (0) 
                                                    NOT NULL,
                        tax100          DECIMAL  NOT NULL,
                        price_forced    BOOLEAN  NOT NULL
                                                    DEFAULT (0),
                        price           DECIMAL  NOT NULL,
                        count           DECIMAL  NOT NULL,
                        discount        DECIMAL  NOT NULL,
                        basis           DECIMAL  NOT NULL,
                        tax             DECIMAL  NOT NULL,
                        surcharge       DECIMAL  NOT NULL,
                        total           DECIMAL  NOT NULL,
                        date            DATETIME DEFAULT (CURRENT_TIMESTAMP) 
                                                    NOT NULL,
                        comment         TEXT
                    );

                    INSERT INTO articles_sold (
                                                    article_sold_id,
                                                    client_id,
                                                    order_id,
                                                    note_id,
                                                    invoice_id,
                                                    article_id,
                                                    code,
                                                    name,
                                                    discount100,
                                                    tax100,
                                                    price_forced,
                                                    price,
                                                    count,
                                                    discount,
                                                    basis,
                                                    tax,
                                                    surcharge,
                                                    total,
                                                    date,
                                                    comment
                                                )
                                                SELECT id,
                                                        client_id,
                                                        order_id,
                                                        note_id,
                                                        invoice_id,
                                                        article_id,
                                                        code,
                                                        name,
                                                        discount100,
                                                        tax100,
                                                        price_forced,
                                                        price,
                                                        count,
                                                        discount,
                                                        basis,
                                                        tax,
                                                        surcharge,
                                                        total,
                                                        date,
                                                        comment
                                                FROM sqlitestudio_temp_table;

                    DROP TABLE sqlitestudio_temp_table;

                    PRAGMA foreign_keys = 1;
                ");
            }

            if (!dbFieldExists(dbData.db, "articles_purchased", "article_purchased_id"))
            {
                // This is the purchase-side counterpart of the articles_sold rebuild. The key id
                // becomes article_purchased_id, and the note and invoice links switch to SET NULL
                // on delete.
                ExecuteCommand(dbData.db, @"
                    PRAGMA foreign_keys = 0;

                    CREATE TABLE sqlitestudio_temp_table AS SELECT *
                                                              FROM articles_purchased;

                    DROP TABLE articles_purchased;

                    CREATE TABLE articles_purchased (
                        article_purchased_id INTEGER  PRIMARY KEY AUTOINCREMENT
                                                      UNIQUE
                                                      NOT NULL,
                        provider_id          INTEGER  REFERENCES providers (id) 
                                                      NOT NULL,
                        note_id              INTEGER  REFERENCES purchase_notes (id) ON DELETE SET NULL
                                                                                     ON UPDATE CASCADE,
                        invoice_id           INTEGER  REFERENCES purchase_invoices (id) ON DELETE SET NULL
                                                                                        ON UPDATE CASCADE,
                        article_id           INTEGER  REFERENCES articles (id) ON DELETE RESTRICT
                                                                               ON UPDATE CASCADE
                                                      NOT NULL,
                        code                 TEXT     NOT NULL,
                        name                 TEXT     NOT NULL,
                        discount100          DECIMAL  DEFAULT (0) 
                                                      NOT NULL,
                        tax100               DECIMAL  NOT NULL,
                        price                DECIMAL  NOT NULL,
                        count                DECIMAL  NOT NULL,
                        discount             DECIMAL  NOT NULL,
                        basis                DECIMAL  NOT NULL,
                        tax                  DECIMAL  NOT NULL,
                        surcharge            DECIMAL  NOT NULL,
                        total                DECIMAL  NOT NULL,
                        date                 DATETIME DEFAULT (CURRENT_TIMESTAMP) 
                                                      NOT NULL,
                        comment              TEXT
                    );

                    INSERT INTO articles_purchased (
                                                       article_purchased_id,
                                                       provider_id,
                                                       note_id,
                                                       invoice_id,
                                                       article_id,
                                                       code,
                                                       name,
                                                       discount100,
                                                       tax100,
                                                       price,
                                                       count,
                                                       discount,
                                                       basis,
                                                       tax,
                                                       surcharge,
                                                       total,
                                                       date,
                                                       comment
                                                   )
                                                   SELECT id,
                                                          provider_id,
                                                          note_id,
                                                          invoice_id,
                                                          article_id,
                                                          code,
                                                          name,
                                                          discount100,
                                                          tax100,
                                                          price,
                                                          count,
                                                          discount,
                                                          basis,
                                                          tax,
                                                          surcharge,
                                                          total,
                                                          date,
                                                          comment
                                                     FROM sqlitestudio_temp_table;

                    DROP TABLE sqlitestudio_temp_table;

                    PRAGMA foreign_keys = 1;");
            }


            // Both articles_ordered columns must exist before the article_ordered_id rebuild
            // below, because that rebuild selects them from the old table.
            if (!dbFieldExists(dbData.db, "articles_ordered", "order_code"))
            {
                ExecuteCommand(dbData.db, "ALTER TABLE articles_ordered ADD COLUMN order_code TEXT REFERENCES orders(code)");
            }

            if (!dbFieldExists(dbData.db, "articles_ordered", "update_order_price"))
            {
                ExecuteCommand(dbData.db, "ALTER TABLE articles_ordered ADD COLUMN update_order_price BOOLEAN  NOT NULL DEFAULT (0) ");
            }

            // On a fresh database this branch runs right after the table is created with id, and
            // it carries the column over as article_ordered_id.
            if (!dbFieldExists(dbData.db, "articles_ordered", "article_ordered_id"))
            {
                ExecuteCommand(dbData.db, @"
                    PRAGMA foreign_keys = 0;

                    CREATE TABLE sqlitestudio_temp_table AS SELECT*
                                                              FROM articles_ordered;

                    DROP TABLE articles_ordered;

                    CREATE TABLE articles_ordered(
                        article_ordered_id INTEGER      PRIMARY KEY AUTOINCREMENT
            
                                                        UNIQUE
            
                                                        NOT NULL,
                        client_id          INTEGER      REFERENCES clients(id)
            
                                                        NOT NULL,
                        order_id           INTEGER      REFERENCES orders(id) ON DELETE CASCADE
            
                                                        NOT NULL,
                        order_code         VARCHAR(20) REFERENCES orders(code),
                        article_id         INTEGER      REFERENCES articles(id) ON DELETE RESTRICT
            
                                                                                 ON UPDATE CASCADE
            
                                                        NOT NULL,
                        code               TEXT         NOT NULL,
                        name               TEXT         NOT NULL,
                        discount100        DECIMAL      DEFAULT(0)
            
                                                        NOT NULL,
                        price_forced       BOOLEAN      NOT NULL
            
                                                        DEFAULT(0),
                        price              DECIMAL      NOT NULL,
                        count              DECIMAL      NOT NULL,
                        served             DECIMAL      NOT NULL
            
                                                        DEFAULT(0),
                        discount           DECIMAL      NOT NULL,
                        basis              DECIMAL      NOT NULL,
                        tax                DECIMAL      NOT NULL,
                        surcharge          DECIMAL      NOT NULL,
                        total              DECIMAL      NOT NULL,
                        date               DATETIME     DEFAULT(CURRENT_TIMESTAMP)
            
                                                        NOT NULL,
                        comment            TEXT,
                        update_order_price BOOLEAN      NOT NULL
            
                                                        DEFAULT(0)
                    );

                    INSERT INTO articles_ordered(
                                                     article_ordered_id,
                                                     client_id,
                                                     order_id,
                                                     order_code,
                                                     article_id,
                                                     code,
                                                     name,
                                                     discount100,
                                                     price_forced,
                                                     price,
                                                     count,
                                                     served,
                                                     discount,
                                                     basis,
                                                     tax,
                                                     surcharge,
                                                     total,
                                                     date,
                                                     comment,
                                                     update_order_price
                                                 )
                                     SELECT id,
                                            client_id,
                                            order_id,
                                            order_code,
                                            article_id,
                                            code,
                                            name,
                                            discount100,
                                            price_forced,
                                            price,
                                            count,
                                            served,
                                            discount,
                                            basis,
                                            tax,
                                            surcharge,
                                            total,
                                            date,
                                            comment,
                                            update_order_price
                                       FROM sqlitestudio_temp_table;

                    DROP TABLE sqlitestudio_temp_table;

                    PRAGMA foreign_keys = 1;");
            }

            // The column comercial_name is carried over as trade_mark during the rebuild.
            if (dbFieldExists(dbData.db, "clients", "comercial_name"))
            {
                ExecuteCommand(dbData.db, @"PRAGMA foreign_keys = 0;

                                            CREATE TABLE clients_temp_table AS SELECT *
                                                                                      FROM clients;

                                            DROP TABLE clients;

                                            CREATE TABLE clients (
                                                id                   INTEGER      PRIMARY KEY
                                                                                  UNIQUE
                                                                                  NOT NULL,
                                                name                 TEXT         NOT NULL
                                                                                  UNIQUE,
                                                fiscal_id            VARCHAR (20) NOT NULL,
                                                trade_mark           TEXT,
                                                address              TEXT         NOT NULL
                                                                                  UNIQUE,
                                                address2             TEXT,
                                                city                 VARCHAR (20) NOT NULL,
                                                postal_code          VARCHAR (20) NOT NULL,
                                                state                VARCHAR (20) NOT NULL,
                                                country              VARCHAR (20) NOT NULL,
                                                phone1               VARCHAR (20) NOT NULL,
                                                phone2               VARCHAR (20),
                                                email                VARCHAR (30) NOT NULL
                                                                                  UNIQUE,
                                                rate_id              INTEGER      DEFAULT (1) 
                                                                                  REFERENCES rates (id) ON DELETE RESTRICT
                                                                                                        ON UPDATE CASCADE
                                                                                  NOT NULL,
                                                surcharge            BOOLEAN      DEFAULT false,
                                                deferment_of_payment INTEGER      NOT NULL
                                                                                  DEFAULT (0),
                                                day_of_payment       INTEGER      DEFAULT (1) 
                                                                                  NOT NULL,
                                                sale_spot            BOOLEAN      DEFAULT false,
                                                serie_id             INTEGER      REFERENCES series (id) ON DELETE RESTRICT
                                                                                  DEFAULT (0) 
                                                                                  NOT NULL,
                                                intracom_client      BOOLEAN      DEFAULT false,
                                                retention100         INTEGER      DEFAULT (0),
                                                discount100          INTEGER      DEFAULT (0) 
                                            );

                                            INSERT INTO clients (
                                                                    id,
                                                                    name,
                                                                    fiscal_id,
                                                                    trade_mark,
                                                                    address,
                                                                    address2,
                                                                    city,
                                                                    postal_code,
                                                                    state,
                                                                    country,
                                                                    phone1,
                                                                    phone2,
                                                                    email,
                                                                    rate_id,
                                                                    surcharge,
                                                                    deferment_of_payment,
                                                                    day_of_payment,
                                                                    sale_spot,
                                                                    serie_id,
                                                                    intracom_client,
                                                                    retention100,
                                                                    discount100
                                                                )
                                                                SELECT id,
                                                                       name,
                                                                       fiscal_id,
                                                                       comercial_name,
                                                                       address,
                                                                       address2,
                                                                       city,
                                                                       postal_code,
                                                                       state,
                                                                       country,
                                                                       phone1,
                                                                       phone2,
                                                                       email,
                                                                       rate_id,
                                                                       surcharge,
                                                                       deferment_of_payment,
                                                                       day_of_payment,
                                                                       sale_spot,
                                                                       serie_id,
                                                                       intracom_client,
                                                                       retention100,
                                                                       discount100
                                                                  FROM clients_temp_table;

                                            DROP TABLE clients_temp_table;

                                            PRAGMA foreign_keys = 1;");
            }

            // The old comercial_name values land in a column spelled trace_mark, which is the name
            // the new providers table uses.
            if (dbFieldExists(dbData.db, "providers", "comercial_name"))
            {
                ExecuteCommand(dbData.db, @"PRAGMA foreign_keys = 0;

                                            CREATE TABLE providers_temp_table AS SELECT *
                                                                                      FROM providers;

                                            DROP TABLE providers;

                                            CREATE TABLE providers (
                                                id          INTEGER      PRIMARY KEY
                                                                         UNIQUE
                                                                         NOT NULL,
                                                name        TEXT         UNIQUE
                                                                         NOT NULL,
                                                trace_mark  TEXT,
                                                fiscal_id   VARCHAR (20) NOT NULL,
                                                address     TEXT         NOT NULL,
                                                city        VARCHAR (20) NOT NULL,
                                                postal_code VARCHAR (10) NOT NULL,
                                                state       VARCHAR (20) NOT NULL,
                                                country     VARCHAR (20),
                                                phone1      VARCHAR (20) NOT NULL,
                                                phone2      VARCHAR (20),
                                                email       TEXT         NOT NULL
                                            );

                                            INSERT INTO providers (
                                                                      id,
                                                                      name,
                                                                      trace_mark,
                                                                      fiscal_id,
                                                                      address,
                                                                      city,
                                                                      postal_code,
                                                                      state,
                                                                      country,
                                                                      phone1,
                                                                      phone2,
                                                                      email
                                                                  )
                                                                  SELECT id,
                                                                         name,
                                                                         comercial_name,
                                                                         fiscal_id,
                                                                         address,
                                                                         city,
                                                                         postal_code,
                                                                         state,
                                                                         country,
                                                                         phone1,
                                                                         phone2,
                                                                         email
                                                                    FROM providers_temp_table;

                                            DROP TABLE providers_temp_table;

                                            PRAGMA foreign_keys = 1;
                                            ");
            }


            // The column point_of_sale_id is carried over as pos_id during the rebuild.
            if (dbFieldExists(dbData.db, "payments", "point_of_sale_id"))
            {
                ExecuteCommand(dbData.db, @"PRAGMA foreign_keys = 0;

                                            CREATE TABLE payments_temp_table AS SELECT *
                                                                                      FROM payments;

                                            DROP TABLE payments;

                                            CREATE TABLE payments (
                                                id           INTEGER      PRIMARY KEY
                                                                          UNIQUE
                                                                          NOT NULL,
                                                order_id     INTEGER      REFERENCES orders (id),
                                                note_id      INTEGER      REFERENCES notes (id),
                                                invoice_id   INTEGER      REFERENCES invoices (id) ON DELETE RESTRICT
                                                                                                   ON UPDATE RESTRICT,
                                                user_id      INTEGER      REFERENCES users (id) 
                                                                          NOT NULL,
                                                client_id    INTEGER      REFERENCES clients (id) ON DELETE CASCADE,
                                                pos_id       INTEGER      REFERENCES points_of_sales (id) ON DELETE RESTRICT,
                                                given_amount DECIMAL      NOT NULL
                                                                          DEFAULT (0),
                                                payed_amount DECIMAL      NOT NULL,
                                                type         VARCHAR (10) NOT NULL,
                                                date         DATETIME     DEFAULT (CURRENT_TIMESTAMP),
                                                cash_payment BOOLEAN      DEFAULT (1) 
                                            );

                                            INSERT INTO payments (
                                                                     id,
                                                                     order_id,
                                                                     note_id,
                                                                     invoice_id,
                                                                     user_id,
                                                                     client_id,
                                                                     pos_id,
                                                                     given_amount,
                                                                     payed_amount,
                                                                     type,
                                                                     date,
                                                                     cash_payment
                                                                 )
                                                                 SELECT id,
                                                                        order_id,
                                                                        note_id,
                                                                        invoice_id,
                                                                        user_id,
                                                                        client_id,
                                                                        point_of_sale_id,
                                                                        given_amount,
                                                                        payed_amount,
                                                                        type,
                                                                        date,
                                                                        cash_payment
                                                                   FROM payments_temp_table;

                                            DROP TABLE payments_temp_table;

                                            PRAGMA foreign_keys = 1;

                                            ");
            }

            // This probe runs against the log database, not the data database.
            if (!dbFieldExists(dbLog, "operations", "search"))
            {
                ExecuteCommand(dbLog, "ALTER TABLE operations ADD COLUMN search TEXT;");
            }

            // Existing payments get a total of 0 rather than a computed amount.
            if (!dbFieldExists(dbData.db, "payments", "total_amount"))
            {
                ExecuteCommand(dbData.db, "ALTER TABLE payments ADD COLUMN total_amount DECIMAL NOT NULL DEFAULT(0); ");
            }

            if (!dbTableExists(dbData.db, "bank_accounts"))
            {
                ExecuteCommand(dbData.db, @"CREATE TABLE bank_accounts (
                                            id        INTEGER PRIMARY KEY
                                                              NOT NULL,
                                            name      TEXT    NOT NULL,
                                            bank_name TEXT    NOT NULL,
                                            BIC       TEXT    NOT NULL,
                                            IBAN      TEXT    NOT NULL");
            }

            if (!dbFieldExists(dbData.db, "payments", "bank_account_id"))
            {
                // The link to bank_accounts uses ON DELETE RESTRICT, so an account cannot be
                // deleted while any payment refers to it.
                ExecuteCommand(dbData.db, "ALTER TABLE payments ADD COLUMN bank_account_id INTEGER REFERENCES bank_accounts (id) ON DELETE RESTRICT; ");
            }

            if (!dbFieldExists(dbData.db, "providers", "intracom_provider"))
            {
                ExecuteCommand(dbData.db, "ALTER TABLE providers ADD COLUMN intracom_provider BOOLEAN DEFAULT false ");
            }

            if (!dbFieldExists(dbData.db, "providers", "surcharge"))
            {
                ExecuteCommand(dbData.db, "ALTER TABLE providers ADD COLUMN surcharge BOOLEAN DEFAULT false");
            }
            
            if (!dbFieldExists(dbData.db, "providers", "retention100"))
            {
                ExecuteCommand(dbData.db, "ALTER TABLE providers ADD COLUMN retention100 DECIMAL DEFAULT (0); ");
            }

            // LoadEnterprise and the end of Install both need this table. Install seeds its single
            // row when the table is empty.
            if (!dbTableExists(dbData.db, "enterprises"))
            {
                ExecuteCommand(dbData.db, @"CREATE TABLE enterprises (
                                                id           INTEGER PRIMARY KEY
                                                                     NOT NULL,
                                                fiscal_id    TEXT    UNIQUE,
                                                name         TEXT    UNIQUE,
                                                trade_mark   TEXT    UNIQUE,
                                                address      TEXT,
                                                postal_code  TEXT,
                                                city         TEXT,
                                                province     TEXT,
                                                country      TEXT,
                                                phone        TEXT,
                                                fax          TEXT,
                                                email        TEXT,
                                                web          TEXT,
                                                retention100 INTEGER
                                            );");
            }

            if (!dbFieldExists(dbData.db, "families", "parent_id"))
            {
                // The reference back to families lets one family sit under another.
                ExecuteCommand(dbData.db, @"ALTER TABLE families ADD COLUMN parent_id INTEGER REFERENCES families(id)");
            }

            if (!dbFieldExists(dbData.db, "points_of_sales", "family_id"))
            {
                ExecuteCommand(dbData.db, @"ALTER TABLE points_of_sales ADD COLUMN family_id INTEGER");
            }

            // If it's installing with DBASE we need modify DBF fields that the old pos system won't allow User modification 
            if (Config.databaseType == "dbase")
            {
                // These extra steps run only when the configured database type, lower-cased by
                // Init, is dbase.
                PreInstallDbase();
            }
        }

        /// <summary>
        /// These are the upgrade steps for the dbase backend. The DBF tables gain their columns
        /// through the secondary connection, and the SQLite points_of_sales table is rebuilt with a
        /// text storeroom_id.
        /// </summary>
        private static void PreInstallDbase()
        {
            // ALMA.dbf and facfin.dbf live on the secondary connection. The column types use dBase
            // notation: N(5) is a numeric field five wide, and C(35) is a character field 35 wide.
            if (!dbFieldExists(dbData.db2, "ALMA.dbf", "serie_id"))
            {
                ExecuteCommand(dbData.db2, "ALTER TABLE ALMA.dbf ADD COLUMN serie_id N(5)");
            }

            if (!dbFieldExists(dbData.db2, "facfin.dbf", "cam5"))
            {
                ExecuteCommand(dbData.db2, "ALTER TABLE facfin.dbf ADD COLUMN cam5 C(35)");
            }

            // To correctly save the POS id in the old POS, in the new POS, the storeroom_id needs to be string and NOT integer
            if (!CheckIfFieldIsString(dbData.db, "points_of_sales", "storeroom_id"))
            {
                // Besides making storeroom_id TEXT, this rebuild declares id as INTEGER. The
                // existing id and storeroom_id values are copied across unchanged.
                ExecuteCommand(dbData.db, @"
                            PRAGMA foreign_keys = 0;

                            CREATE TABLE sqlitestudio_temp_points_of_sales AS SELECT * FROM points_of_sales;

                            DROP TABLE points_of_sales;

                            CREATE TABLE points_of_sales (
                                id                INTEGER PRIMARY KEY
                                                          UNIQUE
                                                          NOT NULL,
                                name              TEXT    NOT NULL,
                                storeroom_id      TEXT    NOT NULL,
                                default_client_id INTEGER,
                                weighing_id       INTEGER REFERENCES points_of_sales (id) ON DELETE SET NULL
                                                                                          ON UPDATE CASCADE
                            );

                            INSERT INTO points_of_sales (
                                                            id,
                                                            name,
                                                            storeroom_id,
                                                            default_client_id,
                                                            weighing_id
                                                        )
                                                        SELECT id,
                                                               name,
                                                               storeroom_id,
                                                               default_client_id,
                                                               weighing_id
                                                          FROM sqlitestudio_temp_points_of_sales;

                            DROP TABLE sqlitestudio_temp_points_of_sales;

                            PRAGMA foreign_keys = 1;
                            ");
            }
        }


        /// <summary>
        /// This probes for a column by selecting it and treating any exception as "absent". A
        /// missing table, a locked file or a connection error therefore all read as false, and the
        /// caller may then try to add the column.
        /// </summary>
        public static bool dbFieldExists(IBaseDb db, String tableName, String fieldName)
            {
                bool found = true;
                try
                {
                    db.OpenConnection(false);
                    // Only the column is selected, so the probe succeeds on an empty table as long
                    // as the column exists.
                    using (DbCommand cmd = db.Command("select " + fieldName + " from " + tableName))
                    {
                        DbDataReader reader = cmd.ExecuteReader();
                        // The reader is closed before the command is disposed, and the connection
                        // is closed in the finally block, so each probe leaves the connection
                        // shut.
                        reader.Close();
                    }
                } catch (Exception)
                {
                    found = false;
                }
                finally
                {
                    // This also runs when OpenConnection itself failed, so CloseConnection has to
                    // be safe to call on a connection that never opened.
                    db.CloseConnection(false);
                }
                return found;
            }

        /// <summary>
        /// Existence is decided by whether "select *" on the table succeeds. Any failure, not only
        /// a missing table, yields false.
        /// </summary>
        public static bool dbTableExists(IBaseDb db, String tableName)
        {
            bool found = true;
            try
            {
                db.OpenConnection(false);
                // The query reads all rows of the table. That happens only on a successful probe,
                // and the reader is closed at once.
                using (DbCommand cmd = db.Command("select * from " + tableName))
                {
                    DbDataReader reader = cmd.ExecuteReader();
                    reader.Close();
                }
            }
            catch
            {
                found = false;
            }
            finally
            {
                db.CloseConnection(false);
            }
            return found;
        }

        /// <summary>
        /// The result is true when the query fails to return a row, because the test flag starts
        /// true. An empty table counts as holding strings, and a failed query counts as not. Only a
        /// first row whose value is a CLR string returns true early.
        /// </summary>
        public static bool CheckIfFieldIsString(IBaseDb db, String table, String column)
        {
            bool test = true;
            try
            {
                db.OpenConnection(false);
                DbCommand cmd = db.Command("select " + column + " from " + table);
                // The using statement covers the whole if statement, so the reader is disposed
                // whether or not a row is found.
                using (DbDataReader reader = cmd.ExecuteReader())
                if (reader.Read())
                {
                    // Returning from inside the try still runs the finally block, so the
                    // connection is closed on this path too.
                    return (reader[column] is string);
                }
            }
            catch
            {
                // A query that throws, such as one on a missing column, makes the result false. In
                // PreInstallDbase that triggers the points_of_sales rebuild.
                test = false;
            }
            finally
            {
                db.CloseConnection(false);
            }
            return test;
        }
        /// <summary>
        /// logException traces failures and is on by default. showException also pops up a message
        /// box, which blocks until someone closes it.
        /// </summary>
        public static void ExecuteCommand(IBaseDb db, string cmd, bool logException = true, bool showException = false)
        {
            try
            {
                // A full collection with pending finalizers runs before every command, so handles
                // from earlier readers that were never disposed get released before the connection
                // is reopened.
                GC.Collect();
                GC.WaitForPendingFinalizers();

                db.OpenConnection(false);
                // Several PreInstall scripts pass many statements joined by semicolons, and they
                // depend on this command running each of them in turn.
                DbCommand dbc = db.Command(cmd);
                dbc.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                // Any failure is rolled back, logged and swallowed rather than rethrown. The
                // upgrade steps therefore keep going after a statement fails, and callers cannot
                // tell from this method whether the command took effect.
                db.Rollback();
                if (logException)
                    Trace.WriteLine("ExecuteCommand: " + cmd + " exc:" + ex.Message);
                if (showException)
                    MessageBox.Show("Exception while executing: '" + cmd + "' -> " + ex.Message);
            }
            finally
            {
                // The connection is closed after every command, so each call opens its own
                // connection again.
                db.CloseConnection(false);
            }
        }


        /// <summary>
        /// The privilege is inserted only when no row matches both id and name, and then it is
        /// granted to every admin that lacks it. Errors are logged and swallowed, so a failed
        /// privilege does not stop Install.
        /// </summary>
        static void InstallPrivilege(int privilege_id, string name)
        {
            try
            {
                // The same item is both the search filter and the row inserted below, so the
                // inserted privilege has exactly the id and name that were searched for.
                SearchOptions searches = new SearchOptions(new DbItem() { ["id"] = privilege_id, ["name"] = name });
                if (dbData.db.Count(schema.tables["privileges"], searches, null) == 0)
                {
                    db["privileges"].Insert(searches.searchObject);
                    // Only users whose role is admin receive the new privilege automatically.
                    // Every other user has to be granted it separately.
                    DbItems admins = db["users"].Get(new SearchOptions(new DbItem() { ["role"] = "admin"}));
                    foreach (DbItem admin in admins.items)
                    {
                        // The check avoids a duplicate grant row for an admin who already holds
                        // this privilege id.
                        if (!HasPrivilege(admin, privilege_id))
                        {
                            db["user_privileges"].Insert(new DbItem() { ["user_id"] = admin["id"], ["privilege_id"] = privilege_id });
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                Debug.WriteLine("InstallPrivilege: exc: " + exc.Message);
            }
        }

        static bool HasPrivilege(DbItem user, int privilege_id)
        {
            // Any matching grant row counts, so duplicate grants are still reported as a single
            // true.
            return db["user_privileges"].Count(new SearchOptions(new DbItem() { ["user_id"] = user["id"], ["privilege_id"] = privilege_id })) > 0;
        }

        /// <summary>
        /// Defaults are seeded only into empty tables, so a second run leaves existing data alone.
        /// Later seeds reuse the ids of earlier ones: the client takes the rate and serie, and the
        /// point of sale takes the storeroom and client. That is why the order of the blocks
        /// matters.
        /// </summary>
        public static void Install()
        {
            try {
                Debug.WriteLine("Install: enter");
                // The connection is opened once for the whole install and closed in the finally
                // block at the end, whatever path is taken.
                dbData.db.OpenConnection(false);
                // The six privileges have fixed ids from 1 to 6, so getPrivilege and the grant
                // rows can rely on stable numbers.
                InstallPrivilege(1, "make_discounts");
                InstallPrivilege(2, "change_prices");
                InstallPrivilege(3, "change_dates");
                InstallPrivilege(4, "view_cash_report");
                InstallPrivilege(5, "enter_purchases");
                InstallPrivilege(6, "view_articles");

                // The admin account, with password "admin", and its full grant of privileges are
                // created only when there are no users at all.
                long count = db["users"].Count();
                if (count == 0)
                {
                    DbItem root = new DbItem();

                    root["name"] = "admin";
                    root["email"] = "admin@shopserver.example";
                    root["role"] = "admin";
                    root["pwd"] = "admin";
                    // Insert returns the stored row, and its generated id becomes the owner of the
                    // grants below.
                    long user_id = Convert.ToInt32(db["users"].Insert(root)["id"]);
                    try
                    {
                        // The privileges table has just been filled by the InstallPrivilege calls,
                        // so the new admin gets all six, plus any other privilege rows already
                        // present.
                        DbItems privileges = db["privileges"].Get();
                        foreach (DbItem privilege in privileges.items)
                        {
                            DbItem row  = new DbItem();
                            row["user_id"] = user_id;
                            row["privilege_id"] = privilege["id"];
                            db["user_privileges"].Insert(row);
                        }
                    }
                    catch (Exception e)
                    {
                        Debug.WriteException("Install: granting the privileges to admin", e);
                    }

                    if (Config.databaseType == "dbase")
                    {
                        try
                        {
                            dbData.db2.OpenConnection(false);
                            // Names starting with a space are skipped. Each remaining vendor
                            // becomes a user whose password is their trimmed name.
                            DbCommand cmd = dbData.db2.Command("select * from VEND.dbf where nomb not like ' %'");
                            DbDataReader reader = cmd.ExecuteReader();

                            while (reader.Read())
                            {
                                // Trimming removes the padding that dBase character fields carry,
                                // so a padded vendor name becomes the plain name.
                                string vendorName = reader["nomb"].ToString().Trim();
                                DbItem user = new DbItem();
                                user["name"] = vendorName;
                                user["email"] = vendorName + "@shopserver.example";
                                user["role"] = "user";
                                // Each vendor's password is stored as a SecurePasswordHasher hash
                                // of the trimmed name.
                                user["pwd"] = SecurePasswordHasher.Hash(vendorName);
                                dbData.db.Insert(schema.tables["users"], user);
                            }
                        }
                        catch (Exception e)
                        {
                            Debug.WriteException("Install: trying to add dbase users", e);
                            // Rethrowing sends control to the outer catch, which shows the install
                            // error. No series, storeroom, rate, client, point of sale or family
                            // defaults are seeded on that run.
                            throw e;
                        }
                        finally
                        {
                            dbData.db2.CloseConnection(false);
                        }
                    }
                }

                // When series exist, the first one returned is used as the default for the seeded
                // client.
                long serieId = 0;
                try
                {
                    count = db["series"].Count();
                    if (count == 0)
                    {
                        DbItem serie = new DbItem();
                        serie["name"] = Translator.Translate("Default Serie");
                        serie["base"] = "0";
                        // The new serie's id becomes serieId, which the default client below uses
                        // as its serie.
                        serieId = Convert.ToInt32(db["series"].Insert(serie)["id"]);
                    }
                    else
                    {
                        DbItems series = db["series"].Get();
                        // The cast expects the id to come back as a boxed long. Any other numeric
                        // type throws InvalidCastException, which is then rethrown.
                        serieId = (long)series.items[0]["id"];
                    }
                }
                catch (Exception e)
                {
                    Debug.WriteException("Install: trying to install default serie", e);
                    throw e;
                }

                // The storeroom and client blocks log failures without rethrowing. The point of
                // sale is then seeded with their initial values, 0, instead.
                object storeroomId = 0;
                try
                {
                    IBaseDbModule storeroom = db["storerooms"];
                    count = storeroom.Count();
                    if (count == 0)
                    {
                        DbItem storeroomObj = new DbItem();
                        storeroomObj["id"] = "1";
                        storeroomObj["name"] = Translator.Translate("Default Storeroom");
                        storeroomObj["description"] = "";
                        // The id is forced to the string "1", and the id returned by Insert is
                        // what the default point of sale receives.
                        storeroomId = Convert.ToInt32(storeroom.Insert(storeroomObj)["id"]);
                    }
                    else
                    {
                        DbItems storerooms = storeroom.Get();
                        // The id is kept as an object, exactly as returned, so the point of sale
                        // stores it without conversion.
                        storeroomId = storerooms.items[0]["id"];
                    }

                }
                catch (Exception e)
                {
                    Debug.WriteException("Install: trying to install default storeroom", e);
                }

                long rateId = 0;
                try
                {
                    count = db["rates"].Count();
                    if (count == 0)
                    {
                        DbItem rate = new DbItem();
                        rate["name"] = Translator.Translate("Default Rate");
                        rate["margin"] = "100";
                        rate["margin_type"] = "ProfitMargin";
                        // Unlike the other seeds, this inserts through dbData.db with the schema
                        // table and converts the return value directly, not an ["id"] field of a
                        // returned row.
                        rateId = Convert.ToInt32(dbData.db.Insert(schema.tables["rates"], rate));
                    }
                    else
                    {
                        DbItems rates = db["rates"].Get();
                        // As with series, the first rate row returned becomes the default for a
                        // newly seeded client.
                        rateId = (long)rates.items[0]["id"];
                    }
                }
                catch (Exception e)
                {
                    Debug.WriteException("Install: trying to install default rate", e);
                    throw e;
                }

                long clientId = 0;
                try
                {
                    IBaseDbModule client = db["clients"];
                    count = client.Count();
                    if (count == 0)
                    {
                        DbItem clientObj = new DbItem();
                        clientObj["id"] = "1";
                        clientObj["name"] = "POS Client";
                        clientObj["description"] = "";
                        clientObj["fiscal_id"] = "_";
                        clientObj["address"] = "_";
                        clientObj["city"] = "_";
                        clientObj["postal_code"] = "_";
                        clientObj["state"] = "_";
                        clientObj["country"] = "_";
                        clientObj["phone1"] = "_";
                        clientObj["email"] = "_@_";
                        clientObj["rate_id"] = rateId;
                        clientObj["sale_spot"] = true;
                        clientObj["serie_id"] = serieId;
                        // The client is inserted with the rate and serie ids chosen above, so
                        // rateId and serieId must be settled before this block runs.
                        clientId = Convert.ToInt32(client.Insert(clientObj)["id"]);
                    }
                    else
                    {
                        DbItems clients = client.Get();
                        // When clients already exist, the first one returned becomes the point of
                        // sale's default client.
                        clientId = (long)clients.items[0]["id"];
                    }

                }
                catch (Exception e)
                {
                    Debug.WriteException("Install: trying to install default storeroom", e);
                }

                try
                {
                    count = db["points_of_sales"].Count();
                    if (count == 0)
                    {
                        DbItem pointOfSale = new DbItem();
                        pointOfSale["id"] = "1";
                        pointOfSale["name"] = Translator.Translate("Default POS");
                        // storeroomId and clientId keep their initial value of 0 if their blocks
                        // failed, so a point of sale can be seeded that points at id 0.
                        pointOfSale["storeroom_id"] = storeroomId;
                        pointOfSale["default_client_id"] = clientId;
                        DbItem pos = db["points_of_sales"].Insert(pointOfSale);
                        // The whole inserted item is written to the log through string
                        // concatenation, not just its id.
                        Debug.WriteLine("Install: Default POS id: " + pos);
                    }
                }
                catch (Exception e)
                {
                    Debug.WriteException("Install: trying to install default point of sale", e);
                    throw e;
                }

                try
                {
                    count = db["families"].Count();
                    if (count == 0)
                    {
                        DbItem family = new DbItem();
                        family["id"] = "1";
                        family["name"] = "Family 0";
                        // The family is inserted with the fixed id "1" and the name "Family 0",
                        // and only the returned id is logged.
                        long family_id = Convert.ToInt32(db["families"].Insert(family)["id"]);
                        Debug.WriteLine("Install: Default Family id: " + family_id);
                    }
                }
                catch (Exception e)
                {
                    Debug.WriteException("Install: trying to install default Family", e);
                    throw e;
                }

                try
                {
                    // Default taxes (4%, 10% and 21%, with surcharges of 0.5, 1.4 and 5.2) are
                    // seeded only on SQLite, and only when the table is empty. The same item is
                    // reused for all three inserts, with its fields overwritten each time.
                    if (Config.databaseType == "sqlite")
                    {
                        DbItems taxList = dbData.db.Get(schema.tables["taxes"]);
                        if (taxList.count == 0)
                        {
                            DbItem tax = new DbItem();
                            tax["name"] = "IVA 4";
                            tax["tax100"] = 4;
                            tax["surcharge100"] = .5;
                            dbData.db.Insert(schema.tables["taxes"], tax);

                            tax["name"] = "IVA 10";
                            tax["tax100"] = 10;
                            tax["surcharge100"] = 1.4;
                            dbData.db.Insert(schema.tables["taxes"], tax);

                            tax["name"] = "IVA 21";
                            tax["tax100"] = 21;
                            tax["surcharge100"] = 5.2;
                            dbData.db.Insert(schema.tables["taxes"], tax);
                        }
                    }
                } catch (Exception e)
                {
                    Debug.WriteException("Install: trying to install default taxes", e);
                    throw e;
                }

                // Legacy document_type values are mapped onto the newer names: "invoice" becomes
                // "standard_doc" and "ticket" becomes "ticket_doc". Order types are mapped the
                // same way. The counts only skip the updates when nothing matches.
                try
                {
                    SearchOptions searches = new SearchOptions();
                    // Each DbCondition pairs a field, an operator and a value. How the two
                    // conditions are combined is left to SearchOptions.
                    searches.searches = new DbCondition[] { new DbCondition("document_type", "=", "ticket"), new DbCondition("document_type", "=", "invoice") };
                    long invCount = db["invoices"].Count(searches);
                    if (invCount > 0)
                    {
                        searches = new SearchOptions();
                        searches.searches = new DbCondition[] { new DbCondition("document_type", "=", "invoice") };
                        db["invoices"].Update(searches, new DbItem() { ["document_type"] = "standard_doc" });
                        searches = new SearchOptions();
                        searches.searches = new DbCondition[] { new DbCondition("document_type", "=", "ticket") };
                        // invoice and ticket are updated separately, so each old value gets its
                        // own new name.
                        db["invoices"].Update(searches, new DbItem() { ["document_type"] = "ticket_doc" });
                    }

                    searches = new SearchOptions();
                    searches.searches = new DbCondition[] { new DbCondition("document_type", "=", "order_std"), new DbCondition("document_type", "=", "order_ticket") };
                    long orderCount = db["orders"].Count(searches);
                    if (orderCount > 0)
                    {
                        searches = new SearchOptions();
                        searches.searches = new DbCondition[] { new DbCondition("document_type", "=", "order_ticket") };
                        // order_ticket rows are rewritten first. By the time the next update runs,
                        // they already hold ticket_doc and no longer match its conditions.
                        db["orders"].Update(searches, new DbItem() { ["document_type"] = "ticket_doc" });
                        searches = new SearchOptions();
                        searches.searches = new DbCondition[] { new DbCondition("document_type", "=", "order_std"), new DbCondition("document_type", "=", "order_ticket") };
                        db["orders"].Update(searches, new DbItem() { ["document_type"] = "standard_doc" });
                    }
                }
                catch (Exception e)
                {
                    Debug.WriteException("Install: trying to install default rate", e);
                    throw e;
                }

                // An enterprise already loaded in memory is written when the table is empty.
                // Otherwise placeholder values are used. "allowInsert" lets Set create the row
                // instead of requiring one to exist.
                if (db["enterprises"].Count() == 0)
                {
                    // The id is passed by reference, so Set can report the id of the row it
                    // stores.
                    object id = null;
                    if (Server.enterprise == null)
                    {
                        Server.enterprise = new DbItem();
                        // When no enterprise is loaded, the placeholder row uses id 0.
                        // SaveEnterprise later updates the row by this id.
                        Server.enterprise["id"] = 0;
                        Server.enterprise["name"] = "Enterprise S.L.";
                        Server.enterprise["trade_mark"] = "Enterprise Trade Mark";
                        Server.enterprise["address"] = "c/...";
                        Server.enterprise["postal_code"] = "0800";
                        Server.enterprise["city"] = "Barcelona";
                        Server.enterprise["province"] = "Barcelona";
                        Server.enterprise["country"] = "Espanya";
                        Server.enterprise["phone"] = "";
                        Server.enterprise["fax"] = "";
                        Server.enterprise["email"] = "info@web.com";
                        Server.enterprise["web"] = "www.web.com";
                        Server.enterprise["retention100"] = 0;
                    }
                    db["enterprises"].Set(ref id, Server.enterprise, new DbItem() { ["allowInsert"] = true });
                }
            }
            catch (Exception e)
            {
                // Any error rethrown from the steps above ends up here. It is logged and shown,
                // but Install itself returns normally.
                Debug.WriteException("Install: installing server", e);
                ServiceUtils.ShowMessage(Translator.Translate("error_installing_db") + " (" + e.Message + ")", Translator.Translate("POS Server"));
            }
            finally
            {
                // This closes the connection opened at the start of Install, on the success path
                // and the error path alike.
                dbData.db.CloseConnection(false);
            }
            Debug.WriteLine("Install: exit");
        }

        /// <summary>
        /// The schema file depends on the database type. A file that cannot be loaded is fatal and
        /// ends the process with -1.
        /// </summary>
        public static void LoadSchema()
        {
            String schemaFile = "schemas\\schema_sqlite.json";
            // The lower-cased database type selects the schema file, and every value other than
            // dbase uses the SQLite schema.
            if (Config.databaseType == "dbase")
            {
                schemaFile = "schemas\\schema_dbase.json";
            }
            String file = Config.Server.ServerFolder + schemaFile;

            try
            {
                string content = File.ReadAllText(file);
                schema = JsonConvert.DeserializeObject<DbSchema>(content);
                schema.content = content;
                // Both connections are handed over, so the schema can load tables from the data
                // database and from the secondary dbase connection.
                schema.Load(dbData.db, dbData.db2);
                // The public schema is generated only after Load has succeeded. A failure in
                // either step ends the process below.
                schema.GeneratePublicSchema();
            }
            catch (Exception e)
            {
                ServiceUtils.ShowMessage(Translator.Translate("error_loading_schema_file") + file + "' (" + e.Message + ")", Translator.Translate("POS Server"));
                Debug.WriteException(Translator.Translate("error_loading_schema_file") + file, e);
                Environment.Exit(-1);
            }
        }

        /// <summary>
        /// Only tables whose source type is csv are filled from files. The privileges are read
        /// afterwards from the database.
        /// </summary>
        public static void LoadData()
        {
            foreach (DbTableSchema table in schema.tables.Values)
            {
                // Tables with no source are skipped. A source of any type other than csv is not
                // filled from a file here.
                if (table.source != null)
                {
                    if (table.source.type == "csv")
                    {
                        // getTable supplies the file that the CSV rows are read from.
                        LoadCsvTable(table.source.getTable(), table);
                    }
                }

            }

            // Privileges are read last, so they come from the database rather than from any
            // CSV-loaded data.
            LoadPrivileges();
        }

        private static void LoadCsvTable(string file, DbTableSchema table)
        {
            // The id position is looked up once, before parsing, and used as the dictionary key
            // for every CSV row.
            int idPos = table.FindIdPos();

            // Disposing the parser at the end of the using block closes the file, even when a
            // malformed line throws part way through.
            using (TextFieldParser csvParser = new TextFieldParser(file))
            {
                List<string[]> rows = new List<string[]>();
                csvParser.TextFieldType = FieldType.Delimited;
                // Only commas split fields. TextFieldParser still honours quoted fields by
                // default, so a comma inside quotes stays in one field.
                csvParser.SetDelimiters(new string[] { "," });
                // Every line is treated as data, and no header row is skipped. The first line is
                // therefore stored under whatever text sits in its id column.
                while (!csvParser.EndOfData)
                {
                    // Read current line fields, pointer moves to the next line.
                    string[] fields = csvParser.ReadFields();
                    // Rows are keyed by the id column's value. A later row with the same id
                    // replaces the earlier one, so the last duplicate wins. A line with fewer
                    // fields than the id position throws here.
                    table.data[fields[idPos]] = fields;
                }
            }
        }

        public static void Unload()
        {
            
            // Only the log connection is closed here. The data database connections are opened and
            // closed per operation by the methods above.
            dbLog?.CloseConnection(false);
                        
            Debug.WriteLine("PosServer: Unload done!");
        }

        /// <summary>
        /// The process kills itself. Kill ends the process, so WaitForExit is normally not reached.
        /// Win32 and invalid-operation errors are only traced.
        /// </summary>
        public static void Kill()
        {
            try
            {
                Process thisProc = Process.GetCurrentProcess();
                // Kill ends the process at once, without running the shutdown steps in Unload.
                thisProc.Kill();
                thisProc.WaitForExit();
            }catch (System.ComponentModel.Win32Exception e)
            {
                Trace.WriteLine("PosServer:Kill: Win32Exception: " + e.Message);
            }catch (InvalidOperationException e)
            {
                // Failures are only traced, so when Kill cannot stop the process, the method
                // returns and the process keeps running.
                Trace.WriteLine("PosServer:Kill: InvalidOperationException: " + e.Message);
            }
        }
    }
}

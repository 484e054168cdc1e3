using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Newtonsoft.Json;
using POSLib;
using POSSvr;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The configuration window's saving and its reset of the admin password, each on a copy of the
    /// program's files in a temporary folder. FormServer's controls need an X display (Xvfb).
    /// </summary>
    public class FormServerTests
    {
        private static readonly FieldInfo configFileField = typeof(Server).GetField("configFile", BindingFlags.NonPublic | BindingFlags.Static);

        private static string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(Path.Combine(folder, "config"));
            Server.Debug = new TraceServer(folder + "/");
            return folder;
        }

        [Fact]
        public void SavesTheFormValuesToConfigJsonWithABackup()
        {
            string folder = NewFolder();
            string configFile = Path.Combine(folder, "config", "config.json");
            File.Copy(PosUtils.GetInstallDir() + "config\\config.json", configFile);
            object oldConfigFile = configFileField.GetValue(null);
            configFileField.SetValue(null, configFile);
            try
            {
                Server.Config = JsonConvert.DeserializeObject<ServerConfig>(File.ReadAllText(configFile));
                Server.Config.Server.ServerFolder = folder + "/";
                using (FormServer form = new FormServer(Server.Config))
                {
                    form.textBoxPort.Text = "8123";
                    form.textBoxDbFolder.Text = folder + "/db";
                    ((RadioButton)typeof(FormServer).GetField("radioRemoteUrl", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form)).Checked = true;
                    form.textBoxImagesUrl.Text = "http://cdn.example/img/";
                    typeof(FormServer).GetMethod("GetConfigFromGUI", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, null);
                }
                // OK saves this way when the form is dirty.
                Server.TreatAndSave(true);

                ServerConfig saved = JsonConvert.DeserializeObject<ServerConfig>(File.ReadAllText(configFile));
                Assert.Equal(8123, saved.Server.ServerPort);
                Assert.Equal(folder + "/db\\", saved.Server.DatabaseFolder);
                Assert.Equal("http://cdn.example/img/", saved.Server.ImagesUrl);
                Assert.Single(Directory.GetFiles(Path.Combine(folder, "config"), "config.json.*.bak.json"));
            }
            finally
            {
                configFileField.SetValue(null, oldConfigFile);
            }
        }

        [Fact]
        public void ResetAdminPasswordSetsItBackToAdmin()
        {
            string folder = NewFolder();
            // The program's empty database as it ships; the one in the output folder may be in use.
            File.Copy(Path.Combine(ServerFixture.Source, "db", "server.db"), Path.Combine(folder, "server.db"));
            Server.Config = JsonConvert.DeserializeObject<ServerConfig>(File.ReadAllText(PosUtils.GetInstallDir() + "config\\config.json"));
            Server.Config.databaseType = "sqlite";
            Server.Config.Server.ServerFolder = PosUtils.GetInstallDir();
            Server.Config.Server.DatabaseFolder = folder + "/";
            // An install after its first start: one enterprise, and an admin whose password was changed.
            SQLiteDB setup = new SQLiteDB(Path.Combine(folder, "server.db"));
            Server.ExecuteCommand(setup, "INSERT INTO enterprises (name) VALUES ('Shop')");
            Server.ExecuteCommand(setup, "INSERT INTO users (name, role, pwd) VALUES ('admin', 'admin', '" + SecurePasswordHasher.Hash("forgotten") + "')");

            // The update of FormServer's "Reset admin password", after its confirmation box.
            BaseDbData dataFinder = new BaseDbData(false);
            DbItem user = new DbItem();
            user["role"] = "admin";
            user["pwd"] = SecurePasswordHasher.Hash("admin");
            long ret = dataFinder.db.UpdateId(Server.schema.tables["users"], "name:admin", user, null);

            DbItems admins = dataFinder.db.Get(Server.schema.tables["users"], new SearchOptions().AddFilter("name", "=", "admin"), null);
            Assert.Equal(1L, ret);
            Assert.True(SecurePasswordHasher.Verify("admin", (string)admins.items[0]["pwd"]));
        }
    }
}

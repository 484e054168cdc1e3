/*
 * Drives the server's configuration window without a user. Each test builds a FormServer from the
 * config Server.Init loads, reads its private controls by field name through reflection, and
 * invokes its private event handlers directly on the test thread. A handler that pops a modal
 * message box would block that thread, so tests that can show one keep a WinForms timer running
 * that answers the boxes. The OK and password tests first point the static config path or the
 * database folder at copies in a temp folder. The language test puts the shared language back in a
 * finally block.
 */
using System;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Newtonsoft.Json;
using POSLib;
using POSSvr;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The configuration window, opened as "/openDialog" opens it (Server.Init, then FormServer),
    /// driven through its own handlers. FormServer's controls need an X display (Xvfb).
    /// </summary>
    public class FormServerTests
    {
        /// <summary>
        /// Reflection handle to Server's private static configFile. The save test writes a temp
        /// path into it, so OK writes there and not to the installed config.json.
        /// </summary>
        private static readonly FieldInfo configFileField = typeof(Server).GetField("configFile", BindingFlags.NonPublic | BindingFlags.Static);

        /// <summary>
        /// Server.Init runs first because the window is built from Server.Config, the static that
        /// the test bodies also read and change afterwards.
        /// </summary>
        private static FormServer NewForm()
        {
            Server.Init(false);
            return new FormServer(Server.Config);
        }

        /// <summary>
        /// A misspelt name makes GetField return null, and the GetValue call then throws. A field
        /// of another type fails the cast.
        /// </summary>
        private static T Field<T>(FormServer form, string name)
        {
            return (T)typeof(FormServer).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }

        /// <summary>
        /// Calls one of the window's event handlers, as a click or the status timer does.
        /// </summary>
        private static void Raise(FormServer form, string handler)
        {
            // The handler runs synchronously with a null sender. An exception it throws reaches
            // the test wrapped in a TargetInvocationException.
            typeof(FormServer).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { null, EventArgs.Empty });
        }

        /// <summary>
        /// Presses OK on every message box the window shows, until disposed.
        /// </summary>
        private static System.Windows.Forms.Timer AnswerMessageBoxes()
        {
            // A WinForms timer ticks only while a message loop runs on its thread. A modal box
            // runs one, so the ticks come while the invoked handler is still blocked inside the
            // box.
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 200 };
            timer.Tick += (sender, e) =>
            {
                // The open forms are copied with ToArray before the loop, since giving a modal
                // form a DialogResult closes it and so changes Application.OpenForms while it is
                // being walked. Boxes are found by the name of their form type.
                foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm").ToArray())
                {
                    box.DialogResult = DialogResult.OK;
                }
            };
            timer.Start();
            return timer;
        }

        /// <summary>
        /// Ticks the status timer until the label reads the text, for up to a minute.
        /// </summary>
        private static void WaitForStatus(FormServer form, string text)
        {
            // 240 tries of 250 ms make the minute. The text is checked before each try, so a label
            // that already matches costs no wait.
            for (int i = 0; i < 240 && Field<Label>(form, "labelServerStatus").Text != text; i++)
            {
                Thread.Sleep(250);
                Raise(form, "MyTimer_Tick");
            }
            Assert.Equal(text, Field<Label>(form, "labelServerStatus").Text);
        }

        [Fact]
        public void OpensShowingTheConfigTheDemoLicenceAndTheServiceState()
        {
            using (FormServer form = NewForm())
            {
                // The status label and service button are filled in by the timer handler, so one
                // tick is needed before they hold anything to check.
                Raise(form, "MyTimer_Tick");
                // These expect the config that Server.Init loaded: a sqlite database, images
                // served from the local folder, English, and the demo licence marked in the title.
                Assert.Equal("sqlite", form.comboBoxDbType.SelectedItem);
                Assert.Equal(Server.Config.Server.ServerPort.ToString(), form.textBoxPort.Text);
                Assert.True(Field<RadioButton>(form, "radioLocalImages").Checked);
                Assert.Equal("en", ((ComboItem)form.comboBoxLanguage.SelectedItem).value);
                Assert.Contains("(demo license)", form.Text);
                Assert.Equal("Stopped", Field<Label>(form, "labelServerStatus").Text);
                Assert.Equal("Start", Field<Button>(form, "buttonService").Text);
            }
        }

        [Fact]
        public void OkSavesTheFormValuesToConfigJsonWithABackup()
        {
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(Path.Combine(folder, "config"));
            string configFile = Path.Combine(folder, "config", "config.json");
            // The installed config.json is copied, so the save and its backup happen in a
            // throwaway folder.
            File.Copy(PosUtils.GetInstallDir() + "config\\config.json", configFile);
            using (FormServer form = NewForm())
            using (AnswerMessageBoxes())
            {
                // Set inside the using, after NewForm has run Server.Init, so that OK saves to the
                // copy.
                configFileField.SetValue(null, configFile);
                // With a trailing slash on the server folder, the relative "db" entered below is
                // saved as the folder, then "/db" and a closing backslash, as the DatabaseFolder
                // assertion spells out.
                Server.Config.Server.ServerFolder = folder + "/";
                // A port that is not a number is refused with a box, and nothing is saved.
                form.textBoxPort.Text = "80a";
                Raise(form, "buttonOk_Click");
                // DialogResult still None shows the window stayed open after the refused port.
                Assert.Equal(DialogResult.None, form.DialogResult);
                form.textBoxPort.Text = "8123";
                // A relative folder is rooted in the server folder.
                form.textBoxDbFolder.Text = "db";
                // The service is stopped, so it is not restarted.
                Raise(form, "buttonOk_Click");
            }

            ServerConfig saved = JsonConvert.DeserializeObject<ServerConfig>(File.ReadAllText(configFile));
            Assert.Equal(8123, saved.Server.ServerPort);
            Assert.Equal(folder + "/db\\", saved.Server.DatabaseFolder);
            // Local images are selected, so OK stores the "/img/" URL and an images folder rooted
            // in the server folder like the database one.
            Assert.Equal("/img/", saved.Server.ImagesUrl);
            Assert.Equal(folder + "/img\\", saved.Server.ImagesFolder);
            // Exactly one backup: the first OK was refused before anything was written, so only
            // the second made one.
            Assert.Single(Directory.GetFiles(Path.Combine(folder, "config"), "config.json.*.bak.json"));
        }

        [Fact]
        public void StartsAndStopsTheServiceFromTheWindow()
        {
            using (FormServer form = NewForm())
            {
                // The edited port is saved before the start.
                form.textBoxPort.Text = ServerFixture.FreePort().ToString();
                Raise(form, "buttonService_Click");
                // Starting takes time, so the label is polled until it reads Running, and then the
                // server must answer an admin login on the port just saved.
                WaitForStatus(form, "Running");
                Assert.Equal("Stop", Field<Button>(form, "buttonService").Text);
                Assert.NotEmpty(ServerFixture.WaitForAdminToken(int.Parse(form.textBoxPort.Text)));

                // A second click stops the service. Once the label reads Stopped, the lock file
                // the running server kept in the install folder must be gone.
                Raise(form, "buttonService_Click");
                WaitForStatus(form, "Stopped");
                Assert.False(File.Exists(PosUtils.GetInstallDir() + "POSSvr.lock"));
            }
        }

        [Fact]
        public void ShowsTheDbaseMenuItemsOnlyForDbase()
        {
            string[] items = { "increaseRatesPrecissionToolStripMenuItem", "adjunstSoldArticlesDatesToolStripMenuItem", "importOrdersToolStripMenuItem" };
            using (FormServer form = NewForm())
            {
                Assert.DoesNotContain(items, item => Field<ToolStripMenuItem>(form, item).Available);
                // Selecting dbase in the combo is enough to make all three items available; no
                // button is pressed.
                form.comboBoxDbType.SelectedItem = "dbase";
                Assert.All(items, item => Assert.True(Field<ToolStripMenuItem>(form, item).Available, item));
            }
        }

        [Fact]
        public void SwitchesTheServiceTextsToTheChosenLanguage()
        {
            using (FormServer form = NewForm())
            {
                try
                {
                    // Single throws unless exactly one language item carries the value "es".
                    form.comboBoxLanguage.SelectedItem = form.comboBoxLanguage.Items.Cast<ComboItem>().Single(i => i.value == "es");
                    Raise(form, "MyTimer_Tick");
                    Assert.Equal("Detenido", Field<Label>(form, "labelServerStatus").Text);
                    Assert.Equal("Iniciar", Field<Button>(form, "buttonService").Text);
                }
                finally
                {
                    // Translator and the thread's UI culture outlive this test. They are reset to
                    // English even when an assertion fails, or later tests would read Spanish
                    // texts.
                    Translator.SetLanguage("en");
                    Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo("en");
                }
            }
        }

        [Fact]
        public void ResetAdminPasswordSetsItBackToAdminOrCreatesAdmin()
        {
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            // The program's empty database as it ships; the one in the output folder may be in use.
            string file = Path.Combine(folder, "server.db");
            File.Copy(Path.Combine(ServerFixture.Source, "db", "server.db"), file);
            // An install after its first start: one enterprise, and an admin whose password was changed.
            using (SQLiteConnection db = new SQLiteConnection("Data Source=" + file))
            {
                db.Open();
                new SQLiteCommand("INSERT INTO enterprises (name) VALUES ('Shop')", db).ExecuteNonQuery();
                SQLiteCommand admin = new SQLiteCommand("INSERT INTO users (name, role, pwd) VALUES ('admin', 'admin', @pwd)", db);
                // The hash of another password, so a later Verify of "admin" passes only if the
                // reset wrote a new hash.
                admin.Parameters.AddWithValue("@pwd", SecurePasswordHasher.Hash("forgotten"));
                admin.ExecuteNonQuery();
            }
            using (FormServer form = NewForm())
            using (AnswerMessageBoxes())
            {
                // Set after NewForm, so the reset works on the temp copy and not on the installed
                // database.
                Server.Config.Server.DatabaseFolder = folder + "/";
                Raise(form, "resetAdminPasswordToolStripMenuItem_Click");
                // Read through the program's own data layer on the folder just set. Single also
                // fails if the reset added a second admin instead of updating the first.
                DbItems admins = new BaseDbData(false).db.Get(Server.schema.tables["users"], new SearchOptions().AddFilter("name", "=", "admin"), null);
                Assert.True(SecurePasswordHasher.Verify("admin", (string)admins.items.Single()["pwd"]));

                // With no admin left, it is created.
                using (SQLiteConnection db = new SQLiteConnection("Data Source=" + file))
                {
                    db.Open();
                    new SQLiteCommand("DELETE FROM users", db).ExecuteNonQuery();
                }
                Raise(form, "resetAdminPasswordToolStripMenuItem_Click");
                admins = new BaseDbData(false).db.Get(Server.schema.tables["users"], new SearchOptions().AddFilter("name", "=", "admin"), null);
                // With every user deleted, the reset creates the admin anew, with an email made
                // from the enterprise name Shop.
                Assert.Equal("admin@shop.example", (string)admins.items.Single()["email"]);
                Assert.True(SecurePasswordHasher.Verify("admin", (string)admins.items.Single()["pwd"]));
            }
        }
    }
}

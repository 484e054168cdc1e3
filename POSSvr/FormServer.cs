/*
 * Shows a settings dialog for the POS server and controls its Windows service, "ModelPOSSvc". The
 * constructor copies a ServerConfig into the controls while the initializing flag is set, so that
 * change handlers do not mark the form dirty. After that, edits set dirty, and the OK and service
 * buttons copy the controls back through GetConfigFromGUI before saving with Server.TreatAndSave.
 * A 100 ms timer polls the service controller to keep the status label and start/stop button
 * current. The Operations menu runs one-off maintenance on the data: resetting the admin user,
 * importing orders, widening dBase columns and repairing dates on note lines.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using System.ServiceProcess;
using System.Threading;
using System.Globalization;
using System.Reflection;
using System.Diagnostics;
using System.Data.SqlClient;
using POSLib;

namespace POSSvr
{
    public partial class FormServer : Form
    {
        /// <summary>
        /// Settings object edited by the form; GetConfigFromGUI writes into it before each save.
        /// </summary>
        public ServerConfig config;
        /// <summary>
        /// Set when something needs saving; the OK and service buttons save the settings only when
        /// this is true.
        /// </summary>
        public bool dirty;
        /// <summary>
        /// True only while the constructor fills the controls, so that handlers that check it do
        /// not treat loading as an edit.
        /// </summary>
        public bool initializing;
        // variable holding the Service Controller that will be used to access the service
        private ServiceController sc;

        public FormServer(ServerConfig config)
        {
            // Set before InitializeComponent so that every event fired while values are loaded
            // sees it.
            initializing = true;
            InitializeComponent();
            this.config = config;
            comboBoxDbType.Items.Add("sqlite");
            comboBoxDbType.Items.Add("dbase");
            // Selecting the item fires comboBoxDbType_SelectedIndexChanged, which shows or hides
            // the secondary folder controls and the dBase-only menu items.
            comboBoxDbType.SelectedItem = config.databaseType;
            textBoxDbFolder.Text = config.Server.DatabaseFolder;
            textBoxDbFolderSecondary.Text = config.Server.DatabaseSecondaryFolder;
            textBoxPort.Text = config.Server.ServerPort.ToString();
            if (config.Server.ImagesUrlIsLocal)
            {
                radioLocalImages.Checked = true;
            }
            else
            {
                radioRemoteUrl.Checked = true;
                textBoxImagesUrl.Text = config.Server.ImagesUrl;
            }
            // The title set here is replaced by the license block further down.
            if (Server.License != null) buttonRegistrer.Text = Translator.Translate("View License");
            else this.Text += " (" + Translator.Translate("Unlicensed") + ")";

            ComboItem selectedItem = null;
            ComboItem catalanItem;
            ComboItem englishItem;
            ComboItem spanishItem;
            englishItem = new ComboItem(Translator.Translate("English"), "en");
            spanishItem = new ComboItem(Translator.Translate("Spanish"), "es");
            catalanItem = new ComboItem(Translator.Translate("Catalan"), "ca");
            comboBoxLanguage.Items.Add(englishItem);
            comboBoxLanguage.Items.Add(spanishItem);
            comboBoxLanguage.Items.Add(catalanItem);
            // Picks the entry whose language code equals the configured one; if none matches,
            // selectedItem stays null and no language is shown as selected.
            foreach (var item in comboBoxLanguage.Items)
            {
                if (((ComboItem)item).value == Server.Config.language) { selectedItem = (ComboItem)item; break; }
            }
            comboBoxLanguage.SelectedItem = selectedItem;

            // Missing or out-of-maintenance licenses take the error title, and licenses close to
            // the end of maintenance take the warning title; only otherwise is the plain title
            // shown, with a demo mark when needed.
            if ((Server.License == null) || (!Server.License.InMaintenance()))
            {
                this.Text = Translator.Translate("POS Server") + Translator.Translate("lic_error");
            }
            else if (Server.License.InMaintenanceWarning())
            {
                this.Text = Translator.Translate("POS Server") + Translator.Translate("lic_warning");
            }
            else
            {
                this.Text = Translator.Translate("POS Server");
                if (Server.License.demo) this.Text += " (" + Translator.Translate("demoLicense") + ")";
            }
            this.Text += " v." + System.Windows.Forms.Application.ProductVersion;

            // Polls the service status on the UI thread every 100 ms; the FormClosed handler
            // disposes it so it stops ticking once the form is gone.
            System.Windows.Forms.Timer MyTimer = new System.Windows.Forms.Timer();
            MyTimer.Interval = 100;
            MyTimer.Tick += new EventHandler(MyTimer_Tick);
            MyTimer.Start();
            FormClosed += (sender, e) => MyTimer.Dispose();
            // The Text assignments above fire the TextChanged handlers, which set dirty without
            // checking initializing, so it is cleared again here once loading is finished.
            dirty = false;

            // create a new service controller for the service named ModelPOSSvc
            sc = new ServiceController("ModelPOSSvc");
            initializing = false;
        }

        // timer event MyTimer_Tick, that handles the refreshing of the service label with current service status
        private void MyTimer_Tick(Object sender, EventArgs e)
        {
            // Refresh is needed because ServiceController caches Status until it is refreshed.
            sc.Refresh();

            switch (sc.Status)
            {
                case System.ServiceProcess.ServiceControllerStatus.Running:
                    labelServerStatus.Text = Translator.Translate("Running");
                    buttonService.Text = Translator.Translate("Stop");
                    buttonService.Enabled = true;
                    break;
                case System.ServiceProcess.ServiceControllerStatus.Stopped:
                    labelServerStatus.Text = Translator.Translate("Stopped");
                    buttonService.Text = Translator.Translate("Start");
                    buttonService.Enabled = true;
                    break;
                // Paused and the pending states disable the button, so a click can only happen
                // while the service is Running or Stopped.
                case System.ServiceProcess.ServiceControllerStatus.Paused:
                    labelServerStatus.Text = Translator.Translate("Paused");
                    buttonService.Text = Translator.Translate("Start");
                    buttonService.Enabled = false;
                    break;
                case System.ServiceProcess.ServiceControllerStatus.StopPending:
                    labelServerStatus.Text = Translator.Translate("Stopping");
                    buttonService.Text = "...";
                    buttonService.Enabled = false;
                    break;
                case System.ServiceProcess.ServiceControllerStatus.StartPending:
                    labelServerStatus.Text = Translator.Translate("Starting");
                    buttonService.Text = "...";
                    buttonService.Enabled = false;
                    break;
                default:
                    labelServerStatus.Text = Translator.Translate("Status Changing");
                    buttonService.Text = "...";
                    buttonService.Enabled = false;
                    break;
            }
        }

        // click event buttonService_Click, that handles the starting and stopping of the service, component when the respective button is clicked
        private void buttonService_Click(object sender, EventArgs e)
        {
            try
            {
                // Unsaved edits are written first so that a service started next reads the new
                // settings.
                if (dirty)
                {
                    GetConfigFromGUI();
                    Server.TreatAndSave(true);
                }

                // update service status and carry out action based on current service status
                switch (sc.Status)
                {
                    // Only Stopped and Running lead to an action; any other status passes through
                    // the switch without doing anything.
                    case ServiceControllerStatus.Stopped:
                        // start the service if the current status is stopped
                        sc.Start();
                        break;

                    case ServiceControllerStatus.Running:
                        // stop the service if the current status is running
                        sc.Stop();
                        break;
                }
            }
            catch (Exception exc)
            {
                TreatStartStopException(exc);
            }
        }

        /// <summary>
        /// Shared error path for starting, stopping and restarting the service, used by
        /// buttonService_Click and RestartService.
        /// </summary>
        private static void TreatStartStopException(Exception exc)
        {
            // Acts only when the wrapped cause is a Win32Exception with native code 5 and the
            // process is not elevated.
            if ((exc.InnerException != null) && (exc.InnerException is System.ComponentModel.Win32Exception) && ((exc.InnerException as System.ComponentModel.Win32Exception).NativeErrorCode == 5))
            {
                if (!UacHelper.IsProcessElevated)
                {
                    if (MessageBox.Show(Translator.Translate("Privileges not elevated"), Translator.Translate("POS Server"), MessageBoxButtons.YesNo, MessageBoxIcon.Asterisk) == System.Windows.Forms.DialogResult.Yes)
                    {
                        Process exeProcess = new Process();
                        // Runs the same executable again with the "/openDialog" argument; the
                        // "runas" verb together with UseShellExecute asks Windows for an elevated
                        // launch.
                        ProcessStartInfo procInfo = new ProcessStartInfo(Assembly.GetEntryAssembly().Location, "/openDialog");
                        procInfo.UseShellExecute = true;
                        procInfo.Verb = "runas";

                        exeProcess.StartInfo = procInfo;
                        try
                        {
                            // If the user declines the elevation prompt, Start throws and the
                            // empty catch ignores it, so this process keeps running.
                            if (exeProcess.Start())
                            {
                                // elevated process successfully created
                                // exit this process
                                Application.Exit();
                            }
                        }
                        catch { }
                    }
                }
            }
            // Every path, including the relaunch one, ends with logging the exception and showing
            // the message returned by the log call.
            string errorMessage = Server.Debug.WriteException("buttonService_Click: exception", exc);
            MessageBox.Show(Translator.Translate("Can not start/stop service.") + " Error: " + errorMessage, Translator.Translate("POS Server"), MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        private void buttonDbDir_Click(object sender, EventArgs e)
        {
            // Only the folder text changes here; its TextChanged handler is what sets dirty.
            FolderBrowserDialogEx fbd = new FolderBrowserDialogEx(); // Our custom folder browser dialog
            fbd.Description = "Select a folder for the SQLite DB Files:";
            fbd.ShowNewFolderButton = true;
            fbd.ShowEditBox = true;
            // The dialog opens on the current folder, and the chosen path replaces the text only
            // on OK.
            fbd.SelectedPath = textBoxDbFolder.Text;
            fbd.ShowFullPathInEditBox = false;
            fbd.RootFolder = Environment.SpecialFolder.MyComputer;

            // Show the FolderBrowserDialog.
            if (fbd.ShowDialog() == DialogResult.OK)
            {
                textBoxDbFolder.Text = fbd.SelectedPath;
                dirty = true;
            }
        }
        /// <summary>
        /// Same pattern for the secondary folder, which buttonOk_Click requires when dBase is
        /// selected.
        /// </summary>
        private void buttonDbDir2_Click(object sender, EventArgs e)
        {
            FolderBrowserDialogEx fbd = new FolderBrowserDialogEx(); // Our custom folder browser dialog
            fbd.Description = "Select a folder for the extracted files:";
            fbd.ShowNewFolderButton = true;
            fbd.ShowEditBox = true;
            fbd.SelectedPath = textBoxDbFolderSecondary.Text;
            fbd.ShowFullPathInEditBox = false;
            fbd.RootFolder = Environment.SpecialFolder.MyComputer;

            if (fbd.ShowDialog() == DialogResult.OK)
            {
                textBoxDbFolderSecondary.Text = fbd.SelectedPath;
            }
        }
        private void buttonOpenServer_Click(object sender, EventArgs e)
        {
            // The local web page is opened only with a license; the port comes from Server.Config
            // and not from the text box, so an unsaved port edit is not used.
            if (Server.License == null)
            {
                MessageBox.Show(Translator.Translate("server_not_licensed"), Translator.Translate("POS Server"));
                return;
            }
            Process.Start("http://localhost:" + Server.Config.Server.ServerPort + "/");
            // Closing with Cancel does not save pending edits.
            this.DialogResult = DialogResult.Cancel;
            Close();
        }
        private void buttonRegistrer_Click(object sender, EventArgs e)
        {
            FormRegister form = new FormRegister();
            if (form.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                // Decode returns null for text that does not decode with Server.key, and that case
                // is reported as an invalid license.
                License license1 = License.Decode(Server.key, form.textBoxLicense.Text);
                if (license1 == null)
                {
                    MessageBox.Show(Translator.Translate("Invalid License"), Translator.Translate("POS Server"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
                try
                {
                    // The decoded license is set in memory and its text is stored in the config
                    // before saving, so both agree.
                    Server.License = license1;
                    Server.Config.license = form.textBoxLicense.Text;
                    Server.TreatAndSave(true);

                    // update service status and carry out action based on current service status
                    if (sc.Status == ServiceControllerStatus.Running)
                    {
                        RestartService();
                    }

                    buttonRegistrer.Text = "View License";
                    MessageBox.Show(Translator.Translate("License registered succesfully"), Translator.Translate("POS Server"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                catch (Exception exc)
                {
                    Server.Debug.WriteException("buttonRegistrer_Click: exception while saving", exc);
                    MessageBox.Show(Translator.Translate("Can not save license (") + exc.Message + ")", Translator.Translate("POS Server"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        /// <summary>
        /// Stops the service, waits for it to stop, then starts it again; any error, including the
        /// wait timing out, goes to TreatStartStopException.
        /// </summary>
        private void RestartService()
        {
            try
            {
                sc.Stop();
                // Waits at most ten seconds; if the service has not stopped by then, WaitForStatus
                // throws and Start is never reached.
                sc.WaitForStatus(ServiceControllerStatus.Stopped, new TimeSpan(0, 0, 10));
                sc.Start();
            }
            catch (Exception exc)
            {
                TreatStartStopException(exc);
            }
        }
        /// <summary>
        /// Only the dBase setup uses the secondary folder and the three maintenance menu items, so
        /// they are hidden for SQLite. Example: choosing "sqlite" hides labelSecondary,
        /// textBoxDbFolderSecondary, buttonDbDir2 and those items.
        /// </summary>
        private void comboBoxDbType_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (comboBoxDbType.SelectedItem.ToString() == "sqlite")
            {
                labelSecondary.Visible = false;
                textBoxDbFolderSecondary.Visible = false;
                buttonDbDir2.Visible = false;
                increaseRatesPrecissionToolStripMenuItem.Visible = adjunstSoldArticlesDatesToolStripMenuItem.Visible = importOrdersToolStripMenuItem.Visible = false;
            }
            else
            {
                labelSecondary.Visible = true;
                textBoxDbFolderSecondary.Visible = true;
                buttonDbDir2.Visible = true;
                increaseRatesPrecissionToolStripMenuItem.Visible = adjunstSoldArticlesDatesToolStripMenuItem.Visible = importOrdersToolStripMenuItem.Visible = true;
            }
            // The constructor's own selection does not count as an edit.
            if (!initializing) dirty = true;
        }
        private void buttonOk_Click(object sender, EventArgs e)
        {
            // dBase needs a secondary folder, so OK is refused while that box is empty.
            if ((comboBoxDbType.SelectedItem.ToString() == "dbase") && (textBoxDbFolderSecondary.Text == ""))
            {
                MessageBox.Show(Translator.Translate("dBase_selected_specify_folder"), Translator.Translate("POS Server"));
                return;
            }
            // A port that is not a number is refused, as GetConfigFromGUI could not read it.
            int port;
            if (!int.TryParse(textBoxPort.Text, out port))
            {
                MessageBox.Show(Translator.Translate("can_not_open_port") + textBoxPort.Text, Translator.Translate("POS Server"));
                return;
            }
            // The settings are saved when something changed, and a running service is restarted.
            if (dirty)
            {
                GetConfigFromGUI();
                Server.TreatAndSave(true);
                // A stopped service is left stopped; only a running one is restarted so that it
                // uses the saved settings.
                if (sc.Status == ServiceControllerStatus.Running) RestartService();
            }
            this.DialogResult = DialogResult.OK;
            Close();
        }
        /// <summary>
        /// Copies the controls back into config. It relies on a selected database type and on a
        /// numeric port, which buttonOk_Click checks beforehand.
        /// </summary>
        private void GetConfigFromGUI()
        {
            config.databaseType = comboBoxDbType.SelectedItem.ToString();
            // Folders always end with a backslash: "C:\Data" becomes "C:\Data\", "C:\Data\" stays
            // as it is, and an empty box becomes "\".
            config.Server.DatabaseFolder = textBoxDbFolder.Text + (textBoxDbFolder.Text.EndsWith("\\") ? "" : "\\");
            config.Server.DatabaseSecondaryFolder = textBoxDbFolderSecondary.Text + (textBoxDbFolderSecondary.Text.EndsWith("\\") ? "" : "\\");
            config.Server.ServerPort = int.Parse(textBoxPort.Text);
            config.Server.ImagesUrlIsLocal = radioLocalImages.Checked;
            // Both image settings are cleared first, so the local choice stores no URL and the
            // remote choice stores only the typed URL.
            config.Server.ImagesFolder = config.Server.ImagesUrl = "";
            if (!radioLocalImages.Checked)
            {
                config.Server.ImagesUrl = textBoxImagesUrl.Text;
            }
        }
        /// <summary>
        /// The new language is applied at once to Translator and to the UI culture of the current
        /// thread, besides marking the form dirty.
        /// </summary>
        private void comboBoxLanguage_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (initializing) return;
            dirty = true;
            // Writes Server.Config.language directly, not through GetConfigFromGUI.
            Server.Config.language = ((ComboItem)this.comboBoxLanguage.SelectedItem).value;
            Translator.SetLanguage(Server.Config.language);
            Thread.CurrentThread.CurrentUICulture = new CultureInfo(Server.Config.language);
        }
        private void textBoxDbFolder_TextChanged(object sender, EventArgs e)
        {
            dirty = true;
        }
        private void textBoxDbFolderSecondary_TextChanged(object sender, EventArgs e)
        {
            dirty = true;
        }
        private void textBoxPort_TextChanged(object sender, EventArgs e)
        {
            dirty = true;
        }
        private void textBoxImagesUrl_TextChanged(object sender, EventArgs e)
        {
            dirty = true;
        }

        private void buttonImagesFolder_Click(object sender, EventArgs e)
        {
            FolderBrowserDialogEx fbd = new FolderBrowserDialogEx(); // Our custom folder browser dialog
            fbd.Description = "Select a folder for the image files:";
            fbd.ShowNewFolderButton = true;
            fbd.ShowEditBox = true;
            fbd.SelectedPath = textBoxDbFolderSecondary.Text;
            fbd.ShowFullPathInEditBox = false;
            fbd.RootFolder = Environment.SpecialFolder.MyComputer;
            fbd.SelectedPath = Server.Config.Server.ServerFolder;
            if (fbd.ShowDialog() == DialogResult.OK)
            {
                textBoxImagesUrl.Text = fbd.SelectedPath;
            }
        }

        /// <summary>
        /// Runs both when this option gains and when it loses its check; it disables the URL box
        /// without looking at Checked.
        /// </summary>
        private void radioLocalImages_CheckedChanged(object sender, EventArgs e)
        {
            if (!initializing) dirty = true;
            textBoxImagesUrl.Enabled = false;
        }

        /// <summary>
        /// Counterpart of the local handler; it enables the URL box on any change of this option.
        /// </summary>
        private void radioRemoteUrl_CheckedChanged(object sender, EventArgs e)
        {
            if (!initializing) dirty = true;
            textBoxImagesUrl.Enabled = true;
        }

        private void resetAdminPasswordToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Cancel leaves the users table unchanged.
            if (MessageBox.Show(Translator.Translate("sure_to_reset_admin_pwd"), "", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) == DialogResult.Cancel) return;
            BaseDbData dataFinder = new BaseDbData(false);
            DbItem user = new DbItem();
            user["role"] = "admin";
            // Only the hash of the default password is stored, never the plain text.
            user["pwd"] = SecurePasswordHasher.Hash("admin");
            // Updates the user matched by "name:admin". A result of 1 means it was found and
            // updated, 0 (UpdateId throws when no row matches) means no such user and leads to an
            // insert, and anything else is a failure.
            long ret = 0;
            try
            {
                // The exception that means no row matched is swallowed, so ret keeps 0 and the
                // code below inserts the user.
                ret = dataFinder.db.UpdateId(Server.schema.tables["users"], "name:admin", user, null);
            }
            catch (Exception exc) when (exc.Message == "update_failed_zero_items_updated")
            {
            }
            if (ret == 1)
            {
                MessageBox.Show(Translator.Translate("admin_pwd_reseted"), "", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            else if (ret == 0)
            {
                // if admin user does not exist, then create it
                user["name"] = "admin";
                user["email"] = "admin@shop.example";
                // The insert adds name and email to the same role and hash fields; an id whose
                // text is "0" is treated as a failed insert.
                var newId = dataFinder.db.Insert(Server.schema.tables["users"], user, null);
                if (newId.ToString() != "0") MessageBox.Show(Translator.Translate("admin_pwd_reseted") + " id:" + newId, "", MessageBoxButtons.OK, MessageBoxIcon.Information);
                else MessageBox.Show(Translator.Translate("failed_to_reset_admin"), "", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            else
            {
                MessageBox.Show(Translator.Translate("failed_to_reset_admin"), "", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        private void importOrdersToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Opens the import dialog modally; the import itself is handled by FormImportOrders.
            POSSvrInterface.FormImportOrders frm = new POSSvrInterface.FormImportOrders();
            frm.ShowDialog();
        }

        private void increaseRatesPrecissionToolStripMenuItem_Click(object sender, EventArgs e)
        {
            try
            {
                // Opens the secondary connection used for the dBase tables, and the ALTER
                // statements below run on it.
                BaseDbData dbd = new BaseDbData(false);
                dbd.db2.OpenConnection(false);
                // Widens rate columns tarifa_0 to tarifa_9 of ARTI.dbf and then prec of MOVI.dbf
                // to N(10,4), ten wide with four decimals. If a statement throws, the ones already
                // run stay in effect and the rest are skipped.
                for (int i = 0; i < 10; i++)
                {
                    Server.ExecuteCommand(dbd.db2, "ALTER TABLE ARTI.dbf ALTER COLUMN tarifa_" + i.ToString() + " N(10,4)", true, true);
                }
                Server.ExecuteCommand(dbd.db2, "ALTER TABLE MOVI.dbf ALTER COLUMN prec N(10,4)", true, true);
                MessageBox.Show(Translator.Translate("rate_accuracy_increased"));
            }
            catch (Exception ex)
            {
                MessageBox.Show("Exception: " + ex.Message, "", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        /// <summary>
        /// Gives sold and purchased lines with a date on or before 1 January 1900 the date of the
        /// note they belong to. Sales are handled first and purchases after, each in its own try
        /// block, so a failure in sales still lets purchases run.
        /// </summary>
        private void adjunstSoldArticlesDatesToolStripMenuItem_Click(object sender, EventArgs e)
        {
            POSSvrInterface.FormProgress frm = new POSSvrInterface.FormProgress();
            SearchOptions opts;
            DbItems items = null;

            // first treat sales
            try
            {
                BaseDbData dbd = new BaseDbData(false);
                // limit -1 and "distinct note_id" return each affected note once instead of every
                // line.
                opts = new SearchOptions { limit = -1, columns = "distinct note_id" };
                opts.AddFilter("date", "<=", new DateTime(1900, 1, 1));
                frm.Show();
                frm.labelTotal.Text = "Searching...";
                // DoEvents lets the progress form repaint and take a cancel click while this loop
                // keeps the UI thread busy.
                Application.DoEvents();
                items = Server.db["articles_sold"].Get(opts);
                frm.progressBar.Value = 0;
                // One step per distinct note. Example: 250 notes give a maximum of 250, and the
                // bar advances only for notes that are found.
                frm.progressBar.Maximum = (int)items.count;
                frm.labelTotal.Text = items.count.ToString();
                foreach (var item in items.items)
                {
                    // Only the note's date column is read, and that row is passed to Update, so
                    // matching lines get the note's date.
                    DbItem note = Server.db["notes"].GetId(item["note_id"], "date", null);
                    if (note != null)
                    {
                        // Updates every sold line with this note_id in one call.
                        Server.db["articles_sold"].Update(new SearchOptions(new DbItem{ { "note_id",item["note_id"]} }), note);
                        frm.progressBar.Value++;
                        frm.labelTotal.Text = frm.progressBar.Value.ToString() + " of " + items.count.ToString() + " in Sales";
                        Application.DoEvents();
                        // Cancel is checked after each note, so the update in progress always
                        // completes first.
                        if (frm.cancel) break;
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Exception: " + ex.Message, "", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }

            // now the same with purchases
            try
            {
                BaseDbData dbd = new BaseDbData(false);
                opts = new SearchOptions { limit = -1, columns = "distinct note_id" };
                opts.AddFilter("date", "<=", new DateTime(1900, 1, 1));
                // Same search on purchased lines, with purchase_notes as the source of dates.
                items = Server.db["articles_purchased"].Get(opts);
                frm.progressBar.Value = 0;
                frm.progressBar.Maximum = (int)items.count;
                frm.labelTotal.Text = items.count.ToString();
                frm.labelTotal.Text = "Searching...";
                Application.DoEvents();
                foreach (var item in items.items)
                {
                    DbItem note = Server.db["purchase_notes"].GetId(item["note_id"], "date", null);
                    if (note != null)
                    {
                        Server.db["articles_purchased"].Update(new SearchOptions(new DbItem { { "note_id", item["note_id"] } }), note);
                        frm.progressBar.Value++;
                        frm.labelTotal.Text = frm.progressBar.Value.ToString() + " of " + items.count.ToString() + " in Purchases";
                        Application.DoEvents();
                        if (frm.cancel) break;
                    }
                }
                // The progress form is closed both after success and in the catch block below.
                frm.Close();
            }
            catch (Exception ex)
            {
                frm.Close();
                MessageBox.Show("Exception: " + ex.Message, "", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}

namespace POSSvr
{
    partial class FormServer
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FormServer));
            this.buttonOk = new System.Windows.Forms.Button();
            this.buttonRegistrer = new System.Windows.Forms.Button();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.comboBoxDbType = new System.Windows.Forms.ComboBox();
            this.buttonDbDir2 = new System.Windows.Forms.Button();
            this.textBoxDbFolderSecondary = new System.Windows.Forms.TextBox();
            this.buttonDbDir = new System.Windows.Forms.Button();
            this.textBoxDbFolder = new System.Windows.Forms.TextBox();
            this.labelSecondary = new System.Windows.Forms.Label();
            this.label4 = new System.Windows.Forms.Label();
            this.label1 = new System.Windows.Forms.Label();
            this.groupBox2 = new System.Windows.Forms.GroupBox();
            this.groupBox3 = new System.Windows.Forms.GroupBox();
            this.textBoxImagesUrl = new System.Windows.Forms.TextBox();
            this.radioRemoteUrl = new System.Windows.Forms.RadioButton();
            this.radioLocalImages = new System.Windows.Forms.RadioButton();
            this.buttonService = new System.Windows.Forms.Button();
            this.labelServerStatus = new System.Windows.Forms.Label();
            this.comboBoxLanguage = new System.Windows.Forms.ComboBox();
            this.buttonOpenServer = new System.Windows.Forms.Button();
            this.textBoxPort = new System.Windows.Forms.TextBox();
            this.label6 = new System.Windows.Forms.Label();
            this.label5 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.MainMenu = new System.Windows.Forms.MenuStrip();
            this.MenuOperations = new System.Windows.Forms.ToolStripMenuItem();
            this.resetAdminPasswordToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
            this.importOrdersToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.increaseRatesPrecissionToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.adjunstSoldArticlesDatesToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.groupBox1.SuspendLayout();
            this.groupBox2.SuspendLayout();
            this.groupBox3.SuspendLayout();
            this.MainMenu.SuspendLayout();
            this.SuspendLayout();
            // 
            // buttonOk
            // 
            resources.ApplyResources(this.buttonOk, "buttonOk");
            this.buttonOk.Name = "buttonOk";
            this.buttonOk.UseVisualStyleBackColor = true;
            this.buttonOk.Click += new System.EventHandler(this.buttonOk_Click);
            // 
            // buttonRegistrer
            // 
            resources.ApplyResources(this.buttonRegistrer, "buttonRegistrer");
            this.buttonRegistrer.Name = "buttonRegistrer";
            this.buttonRegistrer.UseVisualStyleBackColor = true;
            this.buttonRegistrer.Click += new System.EventHandler(this.buttonRegistrer_Click);
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.comboBoxDbType);
            this.groupBox1.Controls.Add(this.buttonDbDir2);
            this.groupBox1.Controls.Add(this.textBoxDbFolderSecondary);
            this.groupBox1.Controls.Add(this.buttonDbDir);
            this.groupBox1.Controls.Add(this.textBoxDbFolder);
            this.groupBox1.Controls.Add(this.labelSecondary);
            this.groupBox1.Controls.Add(this.label4);
            this.groupBox1.Controls.Add(this.label1);
            resources.ApplyResources(this.groupBox1, "groupBox1");
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.TabStop = false;
            // 
            // comboBoxDbType
            // 
            this.comboBoxDbType.FormattingEnabled = true;
            resources.ApplyResources(this.comboBoxDbType, "comboBoxDbType");
            this.comboBoxDbType.Name = "comboBoxDbType";
            this.comboBoxDbType.SelectedIndexChanged += new System.EventHandler(this.comboBoxDbType_SelectedIndexChanged);
            // 
            // buttonDbDir2
            // 
            resources.ApplyResources(this.buttonDbDir2, "buttonDbDir2");
            this.buttonDbDir2.Name = "buttonDbDir2";
            this.buttonDbDir2.UseVisualStyleBackColor = true;
            this.buttonDbDir2.Click += new System.EventHandler(this.buttonDbDir2_Click);
            // 
            // textBoxDbFolderSecondary
            // 
            resources.ApplyResources(this.textBoxDbFolderSecondary, "textBoxDbFolderSecondary");
            this.textBoxDbFolderSecondary.Name = "textBoxDbFolderSecondary";
            this.textBoxDbFolderSecondary.TextChanged += new System.EventHandler(this.textBoxDbFolderSecondary_TextChanged);
            // 
            // buttonDbDir
            // 
            resources.ApplyResources(this.buttonDbDir, "buttonDbDir");
            this.buttonDbDir.Name = "buttonDbDir";
            this.buttonDbDir.UseVisualStyleBackColor = true;
            this.buttonDbDir.Click += new System.EventHandler(this.buttonDbDir_Click);
            // 
            // textBoxDbFolder
            // 
            resources.ApplyResources(this.textBoxDbFolder, "textBoxDbFolder");
            this.textBoxDbFolder.Name = "textBoxDbFolder";
            this.textBoxDbFolder.TextChanged += new System.EventHandler(this.textBoxDbFolder_TextChanged);
            // 
            // labelSecondary
            // 
            resources.ApplyResources(this.labelSecondary, "labelSecondary");
            this.labelSecondary.Name = "labelSecondary";
            // 
            // label4
            // 
            resources.ApplyResources(this.label4, "label4");
            this.label4.Name = "label4";
            // 
            // label1
            // 
            resources.ApplyResources(this.label1, "label1");
            this.label1.Name = "label1";
            // 
            // groupBox2
            // 
            this.groupBox2.Controls.Add(this.groupBox3);
            this.groupBox2.Controls.Add(this.buttonService);
            this.groupBox2.Controls.Add(this.labelServerStatus);
            this.groupBox2.Controls.Add(this.comboBoxLanguage);
            this.groupBox2.Controls.Add(this.buttonOpenServer);
            this.groupBox2.Controls.Add(this.textBoxPort);
            this.groupBox2.Controls.Add(this.label6);
            this.groupBox2.Controls.Add(this.label5);
            this.groupBox2.Controls.Add(this.label2);
            resources.ApplyResources(this.groupBox2, "groupBox2");
            this.groupBox2.Name = "groupBox2";
            this.groupBox2.TabStop = false;
            // 
            // groupBox3
            // 
            this.groupBox3.Controls.Add(this.textBoxImagesUrl);
            this.groupBox3.Controls.Add(this.radioRemoteUrl);
            this.groupBox3.Controls.Add(this.radioLocalImages);
            resources.ApplyResources(this.groupBox3, "groupBox3");
            this.groupBox3.Name = "groupBox3";
            this.groupBox3.TabStop = false;
            // 
            // textBoxImagesUrl
            // 
            resources.ApplyResources(this.textBoxImagesUrl, "textBoxImagesUrl");
            this.textBoxImagesUrl.Name = "textBoxImagesUrl";
            // 
            // radioRemoteUrl
            // 
            resources.ApplyResources(this.radioRemoteUrl, "radioRemoteUrl");
            this.radioRemoteUrl.Name = "radioRemoteUrl";
            this.radioRemoteUrl.TabStop = true;
            this.radioRemoteUrl.UseVisualStyleBackColor = true;
            this.radioRemoteUrl.CheckedChanged += new System.EventHandler(this.radioRemoteUrl_CheckedChanged);
            // 
            // radioLocalImages
            // 
            resources.ApplyResources(this.radioLocalImages, "radioLocalImages");
            this.radioLocalImages.Name = "radioLocalImages";
            this.radioLocalImages.TabStop = true;
            this.radioLocalImages.UseVisualStyleBackColor = true;
            this.radioLocalImages.CheckedChanged += new System.EventHandler(this.radioLocalImages_CheckedChanged);
            // 
            // buttonService
            // 
            resources.ApplyResources(this.buttonService, "buttonService");
            this.buttonService.Name = "buttonService";
            this.buttonService.UseVisualStyleBackColor = true;
            this.buttonService.Click += new System.EventHandler(this.buttonService_Click);
            // 
            // labelServerStatus
            // 
            this.labelServerStatus.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            resources.ApplyResources(this.labelServerStatus, "labelServerStatus");
            this.labelServerStatus.Name = "labelServerStatus";
            // 
            // comboBoxLanguage
            // 
            this.comboBoxLanguage.FormattingEnabled = true;
            resources.ApplyResources(this.comboBoxLanguage, "comboBoxLanguage");
            this.comboBoxLanguage.Name = "comboBoxLanguage";
            this.comboBoxLanguage.SelectedIndexChanged += new System.EventHandler(this.comboBoxLanguage_SelectedIndexChanged);
            // 
            // buttonOpenServer
            // 
            resources.ApplyResources(this.buttonOpenServer, "buttonOpenServer");
            this.buttonOpenServer.Name = "buttonOpenServer";
            this.buttonOpenServer.UseVisualStyleBackColor = true;
            this.buttonOpenServer.Click += new System.EventHandler(this.buttonOpenServer_Click);
            // 
            // textBoxPort
            // 
            resources.ApplyResources(this.textBoxPort, "textBoxPort");
            this.textBoxPort.Name = "textBoxPort";
            this.textBoxPort.TextChanged += new System.EventHandler(this.textBoxPort_TextChanged);
            // 
            // label6
            // 
            resources.ApplyResources(this.label6, "label6");
            this.label6.Name = "label6";
            // 
            // label5
            // 
            resources.ApplyResources(this.label5, "label5");
            this.label5.Name = "label5";
            // 
            // label2
            // 
            resources.ApplyResources(this.label2, "label2");
            this.label2.Name = "label2";
            // 
            // MainMenu
            // 
            this.MainMenu.BackColor = System.Drawing.SystemColors.ControlLightLight;
            this.MainMenu.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.MenuOperations});
            resources.ApplyResources(this.MainMenu, "MainMenu");
            this.MainMenu.Name = "MainMenu";
            // 
            // MenuOperations
            // 
            this.MenuOperations.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.resetAdminPasswordToolStripMenuItem,
            this.toolStripSeparator1,
            this.importOrdersToolStripMenuItem,
            this.increaseRatesPrecissionToolStripMenuItem,
            this.adjunstSoldArticlesDatesToolStripMenuItem});
            this.MenuOperations.Name = "MenuOperations";
            resources.ApplyResources(this.MenuOperations, "MenuOperations");
            // 
            // resetAdminPasswordToolStripMenuItem
            // 
            this.resetAdminPasswordToolStripMenuItem.Name = "resetAdminPasswordToolStripMenuItem";
            resources.ApplyResources(this.resetAdminPasswordToolStripMenuItem, "resetAdminPasswordToolStripMenuItem");
            this.resetAdminPasswordToolStripMenuItem.Click += new System.EventHandler(this.resetAdminPasswordToolStripMenuItem_Click);
            // 
            // toolStripSeparator1
            // 
            this.toolStripSeparator1.Name = "toolStripSeparator1";
            resources.ApplyResources(this.toolStripSeparator1, "toolStripSeparator1");
            // 
            // importOrdersToolStripMenuItem
            // 
            this.importOrdersToolStripMenuItem.Name = "importOrdersToolStripMenuItem";
            resources.ApplyResources(this.importOrdersToolStripMenuItem, "importOrdersToolStripMenuItem");
            this.importOrdersToolStripMenuItem.Click += new System.EventHandler(this.importOrdersToolStripMenuItem_Click);
            // 
            // increaseRatesPrecissionToolStripMenuItem
            // 
            this.increaseRatesPrecissionToolStripMenuItem.Name = "increaseRatesPrecissionToolStripMenuItem";
            resources.ApplyResources(this.increaseRatesPrecissionToolStripMenuItem, "increaseRatesPrecissionToolStripMenuItem");
            this.increaseRatesPrecissionToolStripMenuItem.Click += new System.EventHandler(this.increaseRatesPrecissionToolStripMenuItem_Click);
            // 
            // adjunstSoldArticlesDatesToolStripMenuItem
            // 
            this.adjunstSoldArticlesDatesToolStripMenuItem.Name = "adjunstSoldArticlesDatesToolStripMenuItem";
            resources.ApplyResources(this.adjunstSoldArticlesDatesToolStripMenuItem, "adjunstSoldArticlesDatesToolStripMenuItem");
            this.adjunstSoldArticlesDatesToolStripMenuItem.Click += new System.EventHandler(this.adjunstSoldArticlesDatesToolStripMenuItem_Click);
            // 
            // FormServer
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.groupBox2);
            this.Controls.Add(this.groupBox1);
            this.Controls.Add(this.buttonRegistrer);
            this.Controls.Add(this.buttonOk);
            this.Controls.Add(this.MainMenu);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.MainMenuStrip = this.MainMenu;
            this.MaximizeBox = false;
            this.Name = "FormServer";
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            this.groupBox2.ResumeLayout(false);
            this.groupBox2.PerformLayout();
            this.groupBox3.ResumeLayout(false);
            this.groupBox3.PerformLayout();
            this.MainMenu.ResumeLayout(false);
            this.MainMenu.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private System.Windows.Forms.Button buttonOk;
        private System.Windows.Forms.Button buttonRegistrer;
        private System.Windows.Forms.GroupBox groupBox1;
        private System.Windows.Forms.Button buttonDbDir;
        public System.Windows.Forms.TextBox textBoxDbFolder;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.GroupBox groupBox2;
        private System.Windows.Forms.Button buttonOpenServer;
        public System.Windows.Forms.TextBox textBoxPort;
        private System.Windows.Forms.Label label2;
        public System.Windows.Forms.ComboBox comboBoxDbType;
        private System.Windows.Forms.Button buttonDbDir2;
        public System.Windows.Forms.TextBox textBoxDbFolderSecondary;
        private System.Windows.Forms.Label labelSecondary;
        public System.Windows.Forms.ComboBox comboBoxLanguage;
        private System.Windows.Forms.Label label5;
        private System.Windows.Forms.Button buttonService;
        private System.Windows.Forms.Label labelServerStatus;
        private System.Windows.Forms.Label label6;
        private System.Windows.Forms.GroupBox groupBox3;
        public System.Windows.Forms.TextBox textBoxImagesUrl;
        private System.Windows.Forms.RadioButton radioRemoteUrl;
        private System.Windows.Forms.RadioButton radioLocalImages;
        private System.Windows.Forms.MenuStrip MainMenu;
        private System.Windows.Forms.ToolStripMenuItem MenuOperations;
        private System.Windows.Forms.ToolStripMenuItem resetAdminPasswordToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem importOrdersToolStripMenuItem;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator1;
        private System.Windows.Forms.ToolStripMenuItem increaseRatesPrecissionToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem adjunstSoldArticlesDatesToolStripMenuItem;
    }
}

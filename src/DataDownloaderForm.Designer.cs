namespace WSDA_Data_Downloader
{
    partial class DataDownloaderForm
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(DataDownloaderForm));
            this.ipAddressTextBox = new System.Windows.Forms.TextBox();
            this.ipAddressLabel = new System.Windows.Forms.Label();
            this.usernameLabel = new System.Windows.Forms.Label();
            this.usernameTextBox = new System.Windows.Forms.TextBox();
            this.passwordLabel = new System.Windows.Forms.Label();
            this.passwordTextBox = new System.Windows.Forms.TextBox();
            this.connectButton = new System.Windows.Forms.Button();
            this.mainErrorProvider = new System.Windows.Forms.ErrorProvider(this.components);
            this.channelListBox = new System.Windows.Forms.CheckedListBox();
            this.channelsLabel = new System.Windows.Forms.Label();
            this.downloadButton = new System.Windows.Forms.Button();
            this.downloadProgressBar = new System.Windows.Forms.ProgressBar();
            this.clearWsdaButton = new System.Windows.Forms.Button();
            this.refreshListLink = new System.Windows.Forms.LinkLabel();
            this.applyCalsCheckbox = new System.Windows.Forms.CheckBox();
            this.statusStrip1 = new System.Windows.Forms.StatusStrip();
            this.statusBar = new System.Windows.Forms.ToolStripStatusLabel();
            ((System.ComponentModel.ISupportInitialize)(this.mainErrorProvider)).BeginInit();
            this.statusStrip1.SuspendLayout();
            this.SuspendLayout();
            // 
            // ipAddressTextBox
            // 
            this.ipAddressTextBox.Location = new System.Drawing.Point(70, 12);
            this.ipAddressTextBox.Name = "ipAddressTextBox";
            this.ipAddressTextBox.Size = new System.Drawing.Size(144, 20);
            this.ipAddressTextBox.TabIndex = 0;
            // 
            // ipAddressLabel
            // 
            this.ipAddressLabel.AutoSize = true;
            this.ipAddressLabel.Location = new System.Drawing.Point(9, 15);
            this.ipAddressLabel.Name = "ipAddressLabel";
            this.ipAddressLabel.Size = new System.Drawing.Size(61, 13);
            this.ipAddressLabel.TabIndex = 1;
            this.ipAddressLabel.Text = "IP Address:";
            // 
            // usernameLabel
            // 
            this.usernameLabel.AutoSize = true;
            this.usernameLabel.Location = new System.Drawing.Point(34, 44);
            this.usernameLabel.Name = "usernameLabel";
            this.usernameLabel.Size = new System.Drawing.Size(36, 13);
            this.usernameLabel.TabIndex = 3;
            this.usernameLabel.Text = "Login:";
            // 
            // usernameTextBox
            // 
            this.usernameTextBox.Location = new System.Drawing.Point(70, 41);
            this.usernameTextBox.Name = "usernameTextBox";
            this.usernameTextBox.Size = new System.Drawing.Size(144, 20);
            this.usernameTextBox.TabIndex = 2;
            // 
            // passwordLabel
            // 
            this.passwordLabel.AutoSize = true;
            this.passwordLabel.Location = new System.Drawing.Point(14, 73);
            this.passwordLabel.Name = "passwordLabel";
            this.passwordLabel.Size = new System.Drawing.Size(56, 13);
            this.passwordLabel.TabIndex = 5;
            this.passwordLabel.Text = "Password:";
            // 
            // passwordTextBox
            // 
            this.passwordTextBox.Location = new System.Drawing.Point(70, 70);
            this.passwordTextBox.Name = "passwordTextBox";
            this.passwordTextBox.PasswordChar = '*';
            this.passwordTextBox.Size = new System.Drawing.Size(144, 20);
            this.passwordTextBox.TabIndex = 4;
            this.passwordTextBox.UseSystemPasswordChar = true;
            this.passwordTextBox.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.passwordTextBox_KeyPress);
            // 
            // connectButton
            // 
            this.connectButton.Location = new System.Drawing.Point(225, 68);
            this.connectButton.Name = "connectButton";
            this.connectButton.Size = new System.Drawing.Size(114, 24);
            this.connectButton.TabIndex = 6;
            this.connectButton.Text = "Connect to WSDA";
            this.connectButton.UseVisualStyleBackColor = true;
            this.connectButton.Click += new System.EventHandler(this.connectButton_Click);
            // 
            // mainErrorProvider
            // 
            this.mainErrorProvider.BlinkStyle = System.Windows.Forms.ErrorBlinkStyle.NeverBlink;
            this.mainErrorProvider.ContainerControl = this;
            // 
            // channelListBox
            // 
            this.channelListBox.CheckOnClick = true;
            this.channelListBox.FormattingEnabled = true;
            this.channelListBox.Location = new System.Drawing.Point(12, 132);
            this.channelListBox.Name = "channelListBox";
            this.channelListBox.Size = new System.Drawing.Size(327, 214);
            this.channelListBox.TabIndex = 7;
            this.channelListBox.Visible = false;
            // 
            // channelsLabel
            // 
            this.channelsLabel.AutoSize = true;
            this.channelsLabel.Location = new System.Drawing.Point(9, 114);
            this.channelsLabel.Name = "channelsLabel";
            this.channelsLabel.Size = new System.Drawing.Size(209, 13);
            this.channelsLabel.TabIndex = 8;
            this.channelsLabel.Text = "Select the channels you wish to download:";
            this.channelsLabel.Visible = false;
            // 
            // downloadButton
            // 
            this.downloadButton.Location = new System.Drawing.Point(248, 386);
            this.downloadButton.Name = "downloadButton";
            this.downloadButton.Size = new System.Drawing.Size(91, 23);
            this.downloadButton.TabIndex = 11;
            this.downloadButton.Text = "Download";
            this.downloadButton.UseVisualStyleBackColor = true;
            this.downloadButton.Visible = false;
            this.downloadButton.Click += new System.EventHandler(this.downloadButton_Click);
            // 
            // downloadProgressBar
            // 
            this.downloadProgressBar.Location = new System.Drawing.Point(12, 386);
            this.downloadProgressBar.Name = "downloadProgressBar";
            this.downloadProgressBar.Size = new System.Drawing.Size(230, 23);
            this.downloadProgressBar.TabIndex = 12;
            this.downloadProgressBar.Visible = false;
            // 
            // clearWsdaButton
            // 
            this.clearWsdaButton.Location = new System.Drawing.Point(225, 39);
            this.clearWsdaButton.Name = "clearWsdaButton";
            this.clearWsdaButton.Size = new System.Drawing.Size(114, 24);
            this.clearWsdaButton.TabIndex = 13;
            this.clearWsdaButton.Text = "Clear WSDA Data";
            this.clearWsdaButton.UseVisualStyleBackColor = true;
            this.clearWsdaButton.Visible = false;
            this.clearWsdaButton.Click += new System.EventHandler(this.clearWsdaButton_Click);
            // 
            // refreshListLink
            // 
            this.refreshListLink.AutoSize = true;
            this.refreshListLink.Location = new System.Drawing.Point(279, 114);
            this.refreshListLink.Name = "refreshListLink";
            this.refreshListLink.Size = new System.Drawing.Size(63, 13);
            this.refreshListLink.TabIndex = 14;
            this.refreshListLink.TabStop = true;
            this.refreshListLink.Text = "Refresh List";
            this.refreshListLink.Visible = false;
            this.refreshListLink.VisitedLinkColor = System.Drawing.Color.Blue;
            this.refreshListLink.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.refreshListLink_LinkClicked);
            // 
            // applyCalsCheckbox
            // 
            this.applyCalsCheckbox.AutoSize = true;
            this.applyCalsCheckbox.Location = new System.Drawing.Point(15, 354);
            this.applyCalsCheckbox.Name = "applyCalsCheckbox";
            this.applyCalsCheckbox.Size = new System.Drawing.Size(196, 17);
            this.applyCalsCheckbox.TabIndex = 15;
            this.applyCalsCheckbox.Text = "Apply calibration coefficients to data";
            this.applyCalsCheckbox.UseVisualStyleBackColor = true;
            this.applyCalsCheckbox.Visible = false;
            // 
            // statusStrip1
            // 
            this.statusStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.statusBar});
            this.statusStrip1.Location = new System.Drawing.Point(0, 424);
            this.statusStrip1.Name = "statusStrip1";
            this.statusStrip1.Size = new System.Drawing.Size(351, 22);
            this.statusStrip1.SizingGrip = false;
            this.statusStrip1.TabIndex = 16;
            this.statusStrip1.Text = "statusStrip1";
            // 
            // statusBar
            // 
            this.statusBar.Name = "statusBar";
            this.statusBar.Size = new System.Drawing.Size(148, 17);
            this.statusBar.Text = "Please connect to a WSDA.";
            // 
            // DataDownloaderForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(351, 446);
            this.Controls.Add(this.statusStrip1);
            this.Controls.Add(this.applyCalsCheckbox);
            this.Controls.Add(this.refreshListLink);
            this.Controls.Add(this.clearWsdaButton);
            this.Controls.Add(this.downloadProgressBar);
            this.Controls.Add(this.downloadButton);
            this.Controls.Add(this.channelsLabel);
            this.Controls.Add(this.channelListBox);
            this.Controls.Add(this.connectButton);
            this.Controls.Add(this.passwordLabel);
            this.Controls.Add(this.passwordTextBox);
            this.Controls.Add(this.usernameLabel);
            this.Controls.Add(this.usernameTextBox);
            this.Controls.Add(this.ipAddressLabel);
            this.Controls.Add(this.ipAddressTextBox);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.Name = "DataDownloaderForm";
            this.Text = "WSDA Data Downloader 0.3.1";
            this.Load += new System.EventHandler(this.DataDownloaderForm_Load);
            ((System.ComponentModel.ISupportInitialize)(this.mainErrorProvider)).EndInit();
            this.statusStrip1.ResumeLayout(false);
            this.statusStrip1.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.TextBox ipAddressTextBox;
        private System.Windows.Forms.Label ipAddressLabel;
        private System.Windows.Forms.Label usernameLabel;
        private System.Windows.Forms.TextBox usernameTextBox;
        private System.Windows.Forms.Label passwordLabel;
        private System.Windows.Forms.TextBox passwordTextBox;
        private System.Windows.Forms.Button connectButton;
        private System.Windows.Forms.ErrorProvider mainErrorProvider;
        private System.Windows.Forms.Label channelsLabel;
        private System.Windows.Forms.CheckedListBox channelListBox;
        private System.Windows.Forms.Button downloadButton;
        private System.Windows.Forms.ProgressBar downloadProgressBar;
        private System.Windows.Forms.Button clearWsdaButton;
        private System.Windows.Forms.LinkLabel refreshListLink;
        private System.Windows.Forms.CheckBox applyCalsCheckbox;
        private System.Windows.Forms.StatusStrip statusStrip1;
        private System.Windows.Forms.ToolStripStatusLabel statusBar;
    }
}

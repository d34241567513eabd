/*
 * Loads the engine's settings into a wizard form, lets the user edit them, and writes them back
 * when the wizard finishes. The constructor builds the controls first, then CheckService records
 * whether the service exists and is running, then ReadServiceSettings fills the boxes from
 * appSettings, the SMTP section and the stored admin account. On Finished, the same config object
 * is saved, the admin credentials are stored, the service is installed or uninstalled to match the
 * checkbox, and the engine is then started as a service or launched as a plain process. The SMTP
 * test button sends a mail from whatever is typed at that moment.
 */
namespace Wizard {
    using AeroWizard;
    using Ixretix.AuthenticationSettings;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Configuration;
    using System.Configuration.Install;
    using System.Diagnostics;
    using System.Drawing;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Configuration;
    using System.Net.Mail;
    using System.Reflection;
    using System.ServiceProcess;
    using System.Windows.Forms;

    /// <summary>
    /// The fields serviceInstalled and serviceRunning carry what CheckService found at load into
    /// wizardControl1_Finished, which compares them with the checkbox to decide whether to install,
    /// uninstall, start or launch.
    /// </summary>
    public class frmSetup : Form {
        private WizardControl wizardControl1;
        private WizardPage wizardPage1;
        private WizardPage wizardPage2;
        private WizardPage wizardPage3;
        private Label label4;
        private TextBox txtUrl;
        private Label label1;
        private CheckBox chkService;
        private NumericUpDown nudInterval;
        private Label label6;
        private Label label5;
        private Label label7;
        private CheckBox chkSsl;
        private Label label11;
        private Label label10;
        private Label label9;
        private Label label8;
        private Label label13;
        private Label label12;
        private Button btnSmtpTest;
        private TextBox txtTo;
        private TextBox txtFrom;
        private TextBox txtSmtpPort;
        private TextBox txtSmtpServer;
        private TextBox txtSmtpPassword;
        private TextBox txtSmtpUser;
        private WizardPage wizardPage4;
        private Label label14;
        private WizardPage wizWelcome;
        private Label label15;
        private Label label16;
        private CheckBox chkEnableEmail;
        private Button btnBrowse;
        private TextBox txtStartFolder;
        private Label label17;
        private WizardPage wizUser;
        private Label label18;
        private TextBox txtPassword;
        private TextBox txtUser;
        private Label label3;
        private Label label2;
        /// <summary>
        /// Every appSettings key and value is copied in here by ReadServiceSettings. AllKeys yields
        /// each key once, so Add does not meet a duplicate.
        /// </summary>
        private Dictionary<string, string> settings = new Dictionary<string, string>();
        /// <summary>
        /// The engine executable and AdminAuthenticationSettings.xml are looked up in this folder.
        /// </summary>
        private string currentPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        /// <summary>
        /// The constructor opens this once. ReadServiceSettings and wizardControl1_Finished both
        /// use it, so edits made in Finished are to the same sections that were read, and Save
        /// writes them to the engine's config file.
        /// </summary>
        private Configuration config = null;
        /// <summary>
        /// This is set by CheckService only and is not refreshed later.
        /// </summary>
        private bool serviceRunning = false;
        /// <summary>
        /// CheckService sets this at load, and wizardControl1_Finished updates it after an install
        /// or uninstall.
        /// </summary>
        private bool serviceInstalled = false;
        private IContainer components = null;

        public frmSetup() {
            this.InitializeComponent();
            // The settings edited here belong to the engine's own config file, which sits next to
            // the wizard, not to the wizard's config.
            this.config = ConfigurationManager.OpenExeConfiguration(Path.Combine(this.currentPath, "directconnectservice.exe"));
            // CheckService sets chkService and the two service flags, and ReadServiceSettings
            // fills the remaining controls, so neither overwrites the other's work.
            this.CheckService();
            this.ReadServiceSettings();
        }

        /// <summary>
        /// Each appSettings key is stored in the dictionary, and the six keys named in the switch
        /// are also shown in their controls. When there is no appSettings section, only the SMTP
        /// values and the admin account are read.
        /// </summary>
        private void ReadServiceSettings() {
            if (this.config.Sections["appSettings"] != null) {
                AppSettingsSection section = (AppSettingsSection) this.config.GetSection("appSettings");
                foreach (string key in section.Settings.AllKeys) {
                    this.settings.Add(key, section.Settings[key].Value);
                    switch (key) {
                        case "IxretixApi": {
                            string apiUrl = section.Settings[key].Value;
                            // A relative or malformed value makes the Uri constructor throw, and
                            // the exception leaves the form's constructor.
                            Uri uri = new Uri(apiUrl);
                            string authority = uri.Scheme + Uri.SchemeDelimiter + uri.Host;
                            if (((uri.Scheme.ToUpper() == "HTTP") && (uri.Port != 80)) || ((uri.Scheme.ToUpper() == "HTTPS") && (uri.Port != 0x1bb))) {
                                authority = authority + ":" + uri.Port;
                            }
                            this.txtUrl.Text = authority;
                            break;
                        }
                        case "FromEmail":
                            this.txtFrom.Text = section.Settings[key].Value;
                            break;
                        case "ErrorEmail":
                            this.txtTo.Text = section.Settings[key].Value;
                            break;
                        case "EnableEmail":
                            // The comparison ignores case, and any other value leaves the box
                            // unchecked.
                            if (section.Settings[key].Value.ToUpper() == "TRUE") {
                                this.chkEnableEmail.Checked = true;
                            } else {
                                this.chkEnableEmail.Checked = false;
                            }
                            break;
                        case "ImportBase":
                            this.txtStartFolder.Text = section.Settings[key].Value;
                            break;
                        case "SweepInterval":
                            // SweepInterval is stored in milliseconds and shown in whole minutes,
                            // rounded down and raised to at least 1. For example, 300000 shows as
                            // 5 and 30000 shows as 1.
                            if ((Convert.ToInt32(section.Settings[key].Value) / 60) / 1000 < 1) {
                                this.nudInterval.Value = 1M;
                            } else {
                                this.nudInterval.Value = (Convert.ToInt32(section.Settings[key].Value) / 60) / 1000;
                            }
                            break;
                    }
                }
            }
            // The SMTP values come from the standard system.net mail section, not from
            // appSettings, and are read whether or not appSettings exists.
            SmtpSection smtpSection = (SmtpSection) this.config.GetSection("system.net/mailSettings/smtp");
            this.chkSsl.Checked = smtpSection.Network.EnableSsl;
            this.txtSmtpServer.Text = smtpSection.Network.Host;
            this.txtSmtpPort.Text = smtpSection.Network.Port.ToString();
            this.txtSmtpUser.Text = smtpSection.Network.UserName;
            this.txtSmtpPassword.Text = smtpSection.Network.Password;
            // The admin account is read only when its settings file exists. Otherwise the user
            // boxes stay empty.
            if (File.Exists(Path.Combine(this.currentPath, "AdminAuthenticationSettings.xml"))) {
                AuthenticationSettingsManager manager = new AuthenticationSettingsManager();
                string storedAdminUser = manager.GetStoredAdminUser();
                string userName = storedAdminUser.Substring(storedAdminUser.LastIndexOf('\\') + 1);
                string domainName = storedAdminUser.Substring(0, storedAdminUser.IndexOf('\\'));
                // A domain part equal to the user part matches what Finished stores when no domain
                // was typed, so only the bare name is shown.
                if (domainName == userName) {
                    this.txtUser.Text = userName;
                } else {
                    this.txtUser.Text = storedAdminUser;
                }
                string storedAdminPassword = manager.GetStoredAdminPassword();
                // A stored password of "-1" is never put into the box.
                if (storedAdminPassword != "-1") {
                    this.txtPassword.Text = storedAdminPassword;
                }
            }
        }

        /// <summary>
        /// The test mail uses the values now on the form, not the saved config, so settings can be
        /// checked before Finish.
        /// </summary>
        private void btnSmtpTest_Click(object sender, EventArgs e) {
            // Send is synchronous and blocks the UI thread. Disabling the button keeps a second
            // test from being queued behind the first.
            this.btnSmtpTest.Enabled = false;
            Cursor.Current = Cursors.WaitCursor;
            try {
                string subject = "DirectConnect SMTP Mail Testing";
                string body = "This is a test message from the DirectConnect mail service.  If you received this message, SMTP settings are correct.";
                // An exception from building the addresses, parsing the port or sending all lands
                // in the same catch below.
                using (MailMessage message = new MailMessage(this.txtFrom.Text, this.txtTo.Text)) {
                    message.Subject = subject;
                    message.Body = body;
                    // Credentials are set even when the user and password boxes are empty, so the
                    // test matches what the saved settings would use.
                    SmtpClient client = new SmtpClient {
                        EnableSsl = this.chkSsl.Checked,
                        Host = this.txtSmtpServer.Text,
                        Port = Convert.ToInt32(this.txtSmtpPort.Text),
                        DeliveryFormat = SmtpDeliveryFormat.SevenBit,
                        DeliveryMethod = SmtpDeliveryMethod.Network,
                        Credentials = new NetworkCredential(this.txtSmtpUser.Text, this.txtSmtpPassword.Text)
                    };
                    client.Send(message);
                }
                MessageBox.Show("Message test completed without errors.  To confirm your mail service is handling the message properly, ensure receipt of a test message to the To Address defined.");
            } catch (Exception exception) {
                // The button and cursor are restored before the message boxes, so the form is
                // usable while the error is shown. They are set again below for the success path.
                this.btnSmtpTest.Enabled = true;
                Cursor.Current = Cursors.Default;
                if (MessageBox.Show("Error sending mail message.  Please correct any settings errors and try again.  Would you like to see a verbose reponse of the error?", "SMTP Test Error", MessageBoxButtons.YesNo, MessageBoxIcon.Hand) == DialogResult.Yes) {
                    // The full exception text includes inner exceptions and the stack trace, which
                    // often holds the server's own reply.
                    MessageBox.Show(exception.ToString(), "SMTP Test Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                }
            }
            this.btnSmtpTest.Enabled = true;
            Cursor.Current = Cursors.Default;
        }

        /// <summary>
        /// The service state is read once, when the form is built, and sets the checkbox to match.
        /// The flag serviceRunning stays false unless the service was Running at that moment.
        /// </summary>
        private void CheckService() {
            // Mono has no service control manager on Unix (GetServices throws there), so no service is installed.
            if (Environment.OSVersion.Platform == PlatformID.Unix) {
                return;
            }
            // The service is matched by its exact service name among the installed services.
            // FirstOrDefault gives null when none matches, and the using block accepts a null.
            using (ServiceController controller = (from s in ServiceController.GetServices()
                                                   where s.ServiceName == "DirectConnect Import Engine"
                                                   select s).FirstOrDefault<ServiceController>()) {
                if (controller == null) {
                    this.chkService.Checked = false;
                } else {
                    this.chkService.Checked = true;
                    this.serviceInstalled = true;
                    if (controller.Status == ServiceControllerStatus.Running) {
                        this.serviceRunning = true;
                    }
                }
            }
        }

        /// <summary>
        /// Runs when the finish page completes. The config is saved first, then the admin account
        /// is stored, then the service state is changed, and last the engine is started.
        /// </summary>
        private void wizardControl1_Finished(object sender, EventArgs e) {
            Cursor.Current = Cursors.WaitCursor;
            AppSettingsSection section = (AppSettingsSection) this.config.GetSection("appSettings");
            // Only keys already present in appSettings are written. A key missing from the file is
            // never added here.
            foreach (string key in section.Settings.AllKeys) {
                switch (key) {
                    case "IxretixApi": {
                        string apiUrl = this.txtUrl.Text;
                        if (apiUrl.IndexOf(Uri.SchemeDelimiter) < 0) {
                            apiUrl = Uri.UriSchemeHttp + Uri.SchemeDelimiter + apiUrl;
                        }
                        Uri uri = new Uri(apiUrl);
                        string authority = uri.Scheme + Uri.SchemeDelimiter + uri.Host;
                        if (((uri.Scheme.ToUpper() == "HTTP") && (uri.Port != 80)) || ((uri.Scheme.ToUpper() == "HTTPS") && (uri.Port != 0x1bb))) {
                            authority = authority + ":" + uri.Port;
                        }
                        section.Settings[key].Value = authority + @"/ixretixapi/";
                        break;
                    }
                    case "FromEmail":
                        section.Settings[key].Value = this.txtFrom.Text;
                        break;
                    case "ErrorEmail":
                        section.Settings[key].Value = this.txtTo.Text;
                        break;
                    case "EnableEmail":
                        if (this.chkEnableEmail.Checked) {
                            section.Settings[key].Value = "TRUE";
                        } else {
                            section.Settings[key].Value = "FALSE";
                        }
                        break;
                    case "ImportBase":
                        section.Settings[key].Value = this.txtStartFolder.Text;
                        break;
                    case "SweepInterval":
                        // Minutes are turned back into milliseconds, so 5 is saved as 300000.
                        section.Settings[key].Value = Convert.ToString(this.nudInterval.Value * 60M * 1000M);
                        break;
                }
            }
            SmtpSection smtpSection = (SmtpSection) this.config.GetSection("system.net/mailSettings/smtp");
            smtpSection.Network.EnableSsl = this.chkSsl.Checked;
            smtpSection.Network.Host = this.txtSmtpServer.Text;
            // A port that is not an integer makes Convert.ToInt32 throw here, before Save runs.
            smtpSection.Network.Port = Convert.ToInt32(this.txtSmtpPort.Text);
            smtpSection.Network.UserName = this.txtSmtpUser.Text;
            smtpSection.Network.Password = this.txtSmtpPassword.Text;
            // The config is saved before the service is installed or started, so the engine starts
            // with the new settings.
            this.config.Save();
            AuthenticationSettingsManager manager = new AuthenticationSettingsManager();
            // The text is split on the backslash. For example, CORP\svc stores user svc and domain
            // CORP, and a plain svc stores svc as both user and domain.
            string user = this.txtUser.Text.Substring(this.txtUser.Text.LastIndexOf('\\') + 1);
            string domain = null;
            domain = (this.txtUser.Text.IndexOf('\\') > -1) ? this.txtUser.Text.Substring(0, this.txtUser.Text.IndexOf('\\')) : user;
            manager.SetStoredAdminPassword(this.txtPassword.Text, user, domain);
            // Installing or uninstalling happens only when the checkbox differs from the state
            // found at load. The flag is updated so the start step below sees the new state.
            if (this.serviceInstalled && !this.chkService.Checked) {
                AssemblyInstaller installer = new AssemblyInstaller(Path.Combine(this.currentPath, "directconnectservice.exe"), null);
                installer.Uninstall(null);
                this.serviceInstalled = false;
            } else if (!this.serviceInstalled && this.chkService.Checked) {
                AssemblyInstaller installer = new AssemblyInstaller(Path.Combine(this.currentPath, "directconnectservice.exe"), null);
                installer.Install(null);
                // Commit completes the install. The service is not registered until it runs.
                installer.Commit(null);
                this.serviceInstalled = true;
            }
            // The flag serviceRunning is only read at load, so a service that was already running
            // is not restarted here.
            if ((this.serviceInstalled && this.chkService.Checked) && !this.serviceRunning) {
                // The service is looked up again by name so that a service installed a moment ago
                // is found. A service that was running at load is left alone.
                using (ServiceController controller = (from s in ServiceController.GetServices()
                                                       where s.ServiceName == "DirectConnect Import Engine"
                                                       select s).FirstOrDefault<ServiceController>()) {
                    controller.Start();
                }
            } else if (!this.serviceInstalled) {
                // When the engine will not run as a service, it is launched as an ordinary
                // process. Nothing here waits for it or checks whether another copy is already
                // running.
                Process.Start(Path.Combine(this.currentPath, "directconnectservice.exe"));
            }
            Cursor.Current = Cursors.Default;
        }

        private void btnBrowse_Click(object sender, EventArgs e) {
            FolderBrowserDialog dialog = new FolderBrowserDialog {
                Description = "Select a starting folder.",
                ShowNewFolderButton = true,
                SelectedPath = this.txtStartFolder.Text
            };
            // The text box changes only on OK. The dialog opens at the folder already entered.
            if (dialog.ShowDialog() == DialogResult.OK) {
                this.txtStartFolder.Text = dialog.SelectedPath;
            }
        }

        /// <summary>
        /// Disposes the designer container when called from Dispose(), then lets Form dispose its
        /// child controls.
        /// </summary>
        protected override void Dispose(bool disposing) {
            if (disposing && (this.components != null)) {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds six wizard pages in this order: welcome, application URL and folder, admin user,
        /// service and interval, SMTP, and finish. Only the wizard's Finished event and the two
        /// button clicks are wired. nudInterval gets a range of 1 to 1000 with a default of 5,
        /// which ReadServiceSettings then overwrites. Layout is suspended on each page while
        /// controls are added and resumed at the end.
        /// </summary>
        private void InitializeComponent() {
            ComponentResourceManager manager = new ComponentResourceManager(typeof(frmSetup));
            this.wizardControl1 = new WizardControl();
            this.wizWelcome = new WizardPage();
            this.label15 = new Label();
            this.wizardPage1 = new WizardPage();
            this.btnBrowse = new Button();
            this.txtStartFolder = new TextBox();
            this.label17 = new Label();
            this.label4 = new Label();
            this.txtUrl = new TextBox();
            this.label1 = new Label();
            this.wizUser = new WizardPage();
            this.label18 = new Label();
            this.txtPassword = new TextBox();
            this.txtUser = new TextBox();
            this.label3 = new Label();
            this.label2 = new Label();
            this.wizardPage2 = new WizardPage();
            this.label16 = new Label();
            this.nudInterval = new NumericUpDown();
            this.label6 = new Label();
            this.label5 = new Label();
            this.chkService = new CheckBox();
            this.wizardPage3 = new WizardPage();
            this.chkEnableEmail = new CheckBox();
            this.btnSmtpTest = new Button();
            this.txtTo = new TextBox();
            this.txtFrom = new TextBox();
            this.txtSmtpPort = new TextBox();
            this.txtSmtpServer = new TextBox();
            this.txtSmtpPassword = new TextBox();
            this.txtSmtpUser = new TextBox();
            this.label13 = new Label();
            this.label12 = new Label();
            this.chkSsl = new CheckBox();
            this.label11 = new Label();
            this.label10 = new Label();
            this.label9 = new Label();
            this.label8 = new Label();
            this.label7 = new Label();
            this.wizardPage4 = new WizardPage();
            this.label14 = new Label();
            ((ISupportInitialize) this.wizardControl1).BeginInit();
            this.wizWelcome.SuspendLayout();
            this.wizardPage1.SuspendLayout();
            this.wizUser.SuspendLayout();
            this.wizardPage2.SuspendLayout();
            ((ISupportInitialize) this.nudInterval).BeginInit();
            this.wizardPage3.SuspendLayout();
            this.wizardPage4.SuspendLayout();
            base.SuspendLayout();
            this.wizardControl1.BackColor = Color.White;
            this.wizardControl1.Dock = DockStyle.Fill;
            this.wizardControl1.Font = new Font("Segoe UI", 9f, FontStyle.Regular, GraphicsUnit.Point, 0);
            this.wizardControl1.Location = new Point(0, 0);
            this.wizardControl1.Name = "wizardControl1";
            this.wizardControl1.Pages.Add(this.wizWelcome);
            this.wizardControl1.Pages.Add(this.wizardPage1);
            this.wizardControl1.Pages.Add(this.wizUser);
            this.wizardControl1.Pages.Add(this.wizardPage2);
            this.wizardControl1.Pages.Add(this.wizardPage3);
            this.wizardControl1.Pages.Add(this.wizardPage4);
            this.wizardControl1.ShowProgressInTaskbarIcon = true;
            this.wizardControl1.Size = new Size(0x278, 0x1ef);
            this.wizardControl1.SuppressParentFormCaptionSync = true;
            this.wizardControl1.SuppressParentFormIconSync = true;
            this.wizardControl1.TabIndex = 0;
            this.wizardControl1.Title = "DirectConnect Configuration";
            this.wizardControl1.TitleIcon = (Icon) manager.GetObject("wizardControl1.TitleIcon");
            this.wizardControl1.Finished += new EventHandler(this.wizardControl1_Finished);
            this.wizWelcome.AllowCancel = false;
            this.wizWelcome.Controls.Add(this.label15);
            this.wizWelcome.Name = "wizWelcome";
            this.wizWelcome.Size = new Size(0x249, 0x155);
            this.wizWelcome.TabIndex = 4;
            this.wizWelcome.Text = "Welcome";
            this.label15.AutoSize = true;
            this.label15.Location = new Point(4, 4);
            this.label15.Name = "label15";
            this.label15.Size = new Size(0x242, 30);
            this.label15.TabIndex = 0;
            this.label15.Text = "Use this configuration wizard to setup the DirectConnect application for use in your environment.  You may \r\nrun the wizard at any time to add or change application settings.";
            this.wizardPage1.AllowBack = false;
            this.wizardPage1.Controls.Add(this.btnBrowse);
            this.wizardPage1.Controls.Add(this.txtStartFolder);
            this.wizardPage1.Controls.Add(this.label17);
            this.wizardPage1.Controls.Add(this.label4);
            this.wizardPage1.Controls.Add(this.txtUrl);
            this.wizardPage1.Controls.Add(this.label1);
            this.wizardPage1.Name = "wizardPage1";
            this.wizardPage1.ShowCancel = false;
            this.wizardPage1.Size = new Size(0x249, 0x155);
            this.wizardPage1.TabIndex = 0;
            this.wizardPage1.Text = "Application Configuration";
            this.btnBrowse.Location = new Point(0x1e2, 0xc1);
            this.btnBrowse.Name = "btnBrowse";
            this.btnBrowse.Size = new Size(0x4b, 0x17);
            this.btnBrowse.TabIndex = 9;
            this.btnBrowse.Text = "Browse";
            this.btnBrowse.UseVisualStyleBackColor = true;
            this.btnBrowse.Click += new EventHandler(this.btnBrowse_Click);
            this.txtStartFolder.Location = new Point(7, 0xa4);
            this.txtStartFolder.Name = "txtStartFolder";
            this.txtStartFolder.Size = new Size(550, 0x17);
            this.txtStartFolder.TabIndex = 8;
            this.label17.AutoSize = true;
            this.label17.Location = new Point(7, 0x91);
            this.label17.Name = "label17";
            this.label17.Size = new Size(0x57, 15);
            this.label17.TabIndex = 7;
            this.label17.Text = "Starting Folder:";
            this.label4.AutoSize = true;
            this.label4.CausesValidation = false;
            this.label4.Cursor = Cursors.IBeam;
            this.label4.Font = new Font("RobotoMedium", 12f, FontStyle.Regular, GraphicsUnit.World);
            this.label4.Location = new Point(4, 4);
            this.label4.Name = "label4";
            this.label4.Size = new Size(0x241, 70);
            this.label4.TabIndex = 6;
            this.label4.Text = manager.GetString("label4.Text");
            this.txtUrl.Location = new Point(7, 0x68);
            this.txtUrl.Name = "txtUrl";
            this.txtUrl.Size = new Size(550, 0x17);
            this.txtUrl.TabIndex = 1;
            this.label1.AutoSize = true;
            this.label1.Location = new Point(4, 0x56);
            this.label1.Name = "label1";
            this.label1.Size = new Size(0x1f, 15);
            this.label1.TabIndex = 0;
            this.label1.Text = "URL:";
            this.wizUser.AllowCancel = false;
            this.wizUser.Controls.Add(this.label18);
            this.wizUser.Controls.Add(this.txtPassword);
            this.wizUser.Controls.Add(this.txtUser);
            this.wizUser.Controls.Add(this.label3);
            this.wizUser.Controls.Add(this.label2);
            this.wizUser.Name = "wizUser";
            this.wizUser.NextPage = this.wizardPage2;
            this.wizUser.ShowCancel = false;
            this.wizUser.Size = new Size(0x249, 0x155);
            this.wizUser.TabIndex = 5;
            this.wizUser.Text = "User Details";
            this.label18.AutoSize = true;
            this.label18.Location = new Point(4, 0);
            this.label18.Name = "label18";
            this.label18.Size = new Size(0x237, 120);
            this.label18.TabIndex = 10;
            this.label18.Text = manager.GetString("label18.Text");
            this.txtPassword.Location = new Point(0x12, 0xd5);
            this.txtPassword.Name = "txtPassword";
            this.txtPassword.PasswordChar = '*';
            this.txtPassword.Size = new Size(550, 0x17);
            this.txtPassword.TabIndex = 9;
            this.txtUser.Location = new Point(0x12, 0x99);
            this.txtUser.Name = "txtUser";
            this.txtUser.Size = new Size(550, 0x17);
            this.txtUser.TabIndex = 8;
            this.label3.AutoSize = true;
            this.label3.Location = new Point(15, 0xc3);
            this.label3.Name = "label3";
            this.label3.Size = new Size(60, 15);
            this.label3.TabIndex = 7;
            this.label3.Text = "Password:";
            this.label2.AutoSize = true;
            this.label2.Location = new Point(15, 0x87);
            this.label2.Name = "label2";
            this.label2.Size = new Size(0x21, 15);
            this.label2.TabIndex = 6;
            this.label2.Text = "User:";
            this.wizardPage2.AllowCancel = false;
            this.wizardPage2.Controls.Add(this.label16);
            this.wizardPage2.Controls.Add(this.nudInterval);
            this.wizardPage2.Controls.Add(this.label6);
            this.wizardPage2.Controls.Add(this.label5);
            this.wizardPage2.Controls.Add(this.chkService);
            this.wizardPage2.Name = "wizardPage2";
            this.wizardPage2.ShowCancel = false;
            this.wizardPage2.Size = new Size(0x249, 0x155);
            this.wizardPage2.TabIndex = 1;
            this.wizardPage2.Text = "Service Setup";
            this.label16.AutoSize = true;
            this.label16.Location = new Point(4, 0x4f);
            this.label16.Name = "label16";
            this.label16.Size = new Size(0x68, 15);
            this.label16.TabIndex = 5;
            this.label16.Text = "Import Frequency:";
            this.nudInterval.Location = new Point(0x74, 0x4d);
            int[] maximumBits = new int[] { 0x3e8, 0, 0, 0 };
            this.nudInterval.Maximum = new decimal(maximumBits);
            int[] minimumBits = new int[] { 1, 0, 0, 0 };
            this.nudInterval.Minimum = new decimal(minimumBits);
            this.nudInterval.Name = "nudInterval";
            this.nudInterval.Size = new Size(90, 0x17);
            this.nudInterval.TabIndex = 0;
            int[] valueBits = new int[] { 5, 0, 0, 0 };
            this.nudInterval.Value = new decimal(valueBits);
            this.label6.AutoSize = true;
            this.label6.Location = new Point(4, 4);
            this.label6.Name = "label6";
            this.label6.Size = new Size(0x240, 60);
            this.label6.TabIndex = 3;
            this.label6.Text = manager.GetString("label6.Text");
            this.label5.AutoSize = true;
            this.label5.Location = new Point(4, 0x7b);
            this.label5.Name = "label5";
            this.label5.Size = new Size(0x220, 0x4b);
            this.label5.TabIndex = 2;
            this.label5.Text = manager.GetString("label5.Text");
            this.chkService.AutoSize = true;
            this.chkService.Location = new Point(7, 0xd0);
            this.chkService.Name = "chkService";
            this.chkService.Size = new Size(0x6d, 0x13);
            this.chkService.TabIndex = 1;
            this.chkService.Text = "Run as a service";
            this.chkService.UseVisualStyleBackColor = true;
            this.wizardPage3.AllowCancel = false;
            this.wizardPage3.Controls.Add(this.chkEnableEmail);
            this.wizardPage3.Controls.Add(this.btnSmtpTest);
            this.wizardPage3.Controls.Add(this.txtTo);
            this.wizardPage3.Controls.Add(this.txtFrom);
            this.wizardPage3.Controls.Add(this.txtSmtpPort);
            this.wizardPage3.Controls.Add(this.txtSmtpServer);
            this.wizardPage3.Controls.Add(this.txtSmtpPassword);
            this.wizardPage3.Controls.Add(this.txtSmtpUser);
            this.wizardPage3.Controls.Add(this.label13);
            this.wizardPage3.Controls.Add(this.label12);
            this.wizardPage3.Controls.Add(this.chkSsl);
            this.wizardPage3.Controls.Add(this.label11);
            this.wizardPage3.Controls.Add(this.label10);
            this.wizardPage3.Controls.Add(this.label9);
            this.wizardPage3.Controls.Add(this.label8);
            this.wizardPage3.Controls.Add(this.label7);
            this.wizardPage3.Name = "wizardPage3";
            this.wizardPage3.ShowCancel = false;
            this.wizardPage3.Size = new Size(0x249, 0x155);
            this.wizardPage3.TabIndex = 2;
            this.wizardPage3.Text = "SMTP Mail Settings";
            this.chkEnableEmail.AutoSize = true;
            this.chkEnableEmail.Location = new Point(7, 0x53);
            this.chkEnableEmail.Name = "chkEnableEmail";
            this.chkEnableEmail.Size = new Size(0x9d, 0x13);
            this.chkEnableEmail.TabIndex = 0;
            this.chkEnableEmail.Text = "Enable email notification";
            this.chkEnableEmail.UseVisualStyleBackColor = true;
            this.btnSmtpTest.Location = new Point(490, 0x127);
            this.btnSmtpTest.Name = "btnSmtpTest";
            this.btnSmtpTest.Size = new Size(0x4b, 0x17);
            this.btnSmtpTest.TabIndex = 8;
            this.btnSmtpTest.Text = "Test SMTP";
            this.btnSmtpTest.UseVisualStyleBackColor = true;
            this.btnSmtpTest.Click += new EventHandler(this.btnSmtpTest_Click);
            this.txtTo.Location = new Point(0x61, 0x109);
            this.txtTo.Name = "txtTo";
            this.txtTo.Size = new Size(0x1d5, 0x17);
            this.txtTo.TabIndex = 7;
            this.txtFrom.Location = new Point(0x61, 0xeb);
            this.txtFrom.Name = "txtFrom";
            this.txtFrom.Size = new Size(0x1d5, 0x17);
            this.txtFrom.TabIndex = 6;
            this.txtSmtpPort.Location = new Point(0x2e, 0xb1);
            this.txtSmtpPort.Name = "txtSmtpPort";
            this.txtSmtpPort.Size = new Size(0x53, 0x17);
            this.txtSmtpPort.TabIndex = 4;
            this.txtSmtpServer.Location = new Point(0x87, 0x77);
            this.txtSmtpServer.Name = "txtSmtpServer";
            this.txtSmtpServer.Size = new Size(0x1af, 0x17);
            this.txtSmtpServer.TabIndex = 1;
            this.txtSmtpPassword.Location = new Point(0x156, 0x94);
            this.txtSmtpPassword.Name = "txtSmtpPassword";
            this.txtSmtpPassword.PasswordChar = '*';
            this.txtSmtpPassword.Size = new Size(0xe0, 0x17);
            this.txtSmtpPassword.TabIndex = 3;
            this.txtSmtpUser.Location = new Point(0x2f, 0x94);
            this.txtSmtpUser.Name = "txtSmtpUser";
            this.txtSmtpUser.Size = new Size(0xdf, 0x17);
            this.txtSmtpUser.TabIndex = 2;
            this.label13.AutoSize = true;
            this.label13.Location = new Point(8, 0x10c);
            this.label13.Name = "label13";
            this.label13.Size = new Size(0x44, 15);
            this.label13.TabIndex = 7;
            this.label13.Text = "To Address:";
            this.label12.AutoSize = true;
            this.label12.Location = new Point(8, 0xee);
            this.label12.Name = "label12";
            this.label12.Size = new Size(0x53, 15);
            this.label12.TabIndex = 6;
            this.label12.Text = "From Address:";
            this.chkSsl.AutoSize = true;
            this.chkSsl.Location = new Point(11, 0xce);
            this.chkSsl.Name = "chkSsl";
            this.chkSsl.Size = new Size(0x42, 0x13);
            this.chkSsl.TabIndex = 5;
            this.chkSsl.Text = "Use SSL";
            this.chkSsl.UseVisualStyleBackColor = true;
            this.label11.AutoSize = true;
            this.label11.Location = new Point(8, 180);
            this.label11.Name = "label11";
            this.label11.Size = new Size(0x20, 15);
            this.label11.TabIndex = 4;
            this.label11.Text = "Port:";
            this.label10.AutoSize = true;
            this.label10.Location = new Point(8, 0x7a);
            this.label10.Name = "label10";
            this.label10.Size = new Size(0x79, 15);
            this.label10.TabIndex = 3;
            this.label10.Text = "SMTP Server Address:";
            this.label9.AutoSize = true;
            this.label9.Location = new Point(0x114, 0x97);
            this.label9.Name = "label9";
            this.label9.Size = new Size(60, 15);
            this.label9.TabIndex = 2;
            this.label9.Text = "Password:";
            this.label8.AutoSize = true;
            this.label8.Location = new Point(8, 0x97);
            this.label8.Name = "label8";
            this.label8.Size = new Size(0x21, 15);
            this.label8.TabIndex = 1;
            this.label8.Text = "User:";
            this.label7.AutoSize = true;
            this.label7.Location = new Point(4, 4);
            this.label7.Name = "label7";
            this.label7.Size = new Size(0x223, 0x4b);
            this.label7.TabIndex = 0;
            this.label7.Text = manager.GetString("label7.Text");
            this.wizardPage4.AllowCancel = false;
            this.wizardPage4.Controls.Add(this.label14);
            this.wizardPage4.IsFinishPage = true;
            this.wizardPage4.Name = "wizardPage4";
            this.wizardPage4.ShowCancel = false;
            this.wizardPage4.Size = new Size(0x249, 0x155);
            this.wizardPage4.TabIndex = 3;
            this.wizardPage4.Text = "Setup Complete";
            this.label14.AutoSize = true;
            this.label14.Location = new Point(4, 4);
            this.label14.Name = "label14";
            this.label14.Size = new Size(0x235, 30);
            this.label14.TabIndex = 0;
            this.label14.Text = "Your DirectConnect Configuration is complete.  You may run this wizard at any time to change or modify \r\nyour application settings, or install / remove the service.";
            base.AutoScaleDimensions = new SizeF(6f, 13f);
            base.AutoScaleMode = AutoScaleMode.Font;
            base.ClientSize = new Size(0x278, 0x1ef);
            base.Controls.Add(this.wizardControl1);
            base.FormBorderStyle = FormBorderStyle.FixedDialog;
            base.Icon = (Icon) manager.GetObject("$this.Icon");
            base.MaximizeBox = false;
            base.Name = "frmSetup";
            base.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "DirectConnect Setup Wizard";
            ((ISupportInitialize) this.wizardControl1).EndInit();
            this.wizWelcome.ResumeLayout(false);
            this.wizWelcome.PerformLayout();
            this.wizardPage1.ResumeLayout(false);
            this.wizardPage1.PerformLayout();
            this.wizUser.ResumeLayout(false);
            this.wizUser.PerformLayout();
            this.wizardPage2.ResumeLayout(false);
            this.wizardPage2.PerformLayout();
            ((ISupportInitialize) this.nudInterval).EndInit();
            this.wizardPage3.ResumeLayout(false);
            this.wizardPage3.PerformLayout();
            this.wizardPage4.ResumeLayout(false);
            this.wizardPage4.PerformLayout();
            base.ResumeLayout(false);
        }
    }
}

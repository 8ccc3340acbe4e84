/*
 * Downloads an update archive in a small progress window, unpacks it into the temp folder and, if
 * launcher.exe lands at its top level, starts it and raises the static close-request event. The
 * constructor loads resources, applies optional overrides from update.json, builds the controls
 * and wires the client events. The download starts only when the form loads. Every path through
 * Completed ends by closing the form.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using Ionic.Zip;
using Newtonsoft.Json.Linq;
using System.Threading;
using System.Windows.Forms;
using System.Reflection;
using System.Resources;

namespace ZennoRix.Tools
{
    public partial class UpdateForm : Form 
    {
        private WebClient client = new WebClient();
        private Label lblProgressPercentage;
        private ProgressBar progressBar;
        private string _updateURL;
        private string _zipPath;
        private bool requestClose = false;
        private bool isError = false;
        public static event EventHandler OnMachCloseRequest = null;
        private CustomComponentRM m_rm;
        public ResourceManager GetRM
        {
            get { return m_rm; }
        }

        public UpdateForm(Assembly calling_ass)
        {
            // Must run before InitializeComponent, which applies these resources to the controls.
            m_rm = new CustomComponentRM(calling_ass, typeof(HI8Default).Assembly, typeof(HI8Default));
            _updateURL = "https://updates.example/update.zip";
            _zipPath = Path.GetTempPath() + "cyan_update.zip";

            // Runs before the Load event starts the download, so a URL or path from the file is
            // used.
            parseJSON();

            InitializeComponent();
            client.DownloadFileCompleted += new AsyncCompletedEventHandler(Completed);
            client.DownloadProgressChanged += new System.Net.DownloadProgressChangedEventHandler(ProgressChanged);
            isError = false;

            this.Load += new EventHandler(StartDownload);

            this.FormClosing += new FormClosingEventHandler(OnCloseWindow);
        }

        private void parseJSON()
        {
            string jsonPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "update.json");
            if (!File.Exists(jsonPath)) return;

            JObject settings = JObject.Parse(File.ReadAllText(jsonPath));
            // A missing or null key casts to null, so the constructor's default stays. Malformed
            // JSON makes Parse throw out of the constructor.
            _updateURL = (string)settings["updateURL"] ?? _updateURL;
            _zipPath = (string)settings["zipPath"] ?? _zipPath;
        }

        void OnCloseWindow(object sender, FormClosingEventArgs e)
        {
            if (e.CloseReason != CloseReason.UserClosing) return;

            // Closing after a failure, or once the client is idle, goes ahead with no prompt.
            if (isError || !client.IsBusy) return; 

            // Tells Completed, which fires after the cancel, not to show the connection-error box.
            requestClose = true;

            client.CancelAsync();

            MessageBox.Show(m_rm.GetString("WAIT_UNTIL_COMPLETES"), m_rm.GetString("NOTIFY"), MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        void StartDownload(object sender, EventArgs e)
        {
            client.DownloadFileAsync(new Uri(_updateURL), _zipPath);
        }

        private void ProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            // ProgressPercentage runs 0 to 100, matching the bar's default range.
            progressBar.Value = e.ProgressPercentage;
        }

        private void Completed(object sender, AsyncCompletedEventArgs e)
        {
            // launcher.exe is started as it comes, so only an update fetched over HTTPS, which can't
            // be altered on the way, is unpacked; one over plain HTTP fails as a download error.
            if (e.Error != null || new Uri(_updateURL).Scheme != Uri.UriSchemeHttps)
            {
                isError = true;
                if (requestClose) return;
                MessageBox.Show(m_rm.GetString("CON_ERROR"), m_rm.GetString("FAILED"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                this.Close();
                return;
            }

            if (!File.Exists(_zipPath))
            {
                this.Close();
                return;
            }

            try
            {
                string root = Path.GetTempPath();

                using (ZipFile zip = ZipFile.Read(_zipPath))
                {
                    zip.ExtractAll(root, ExtractExistingFileAction.OverwriteSilently);
                }

                // Only the top level of the temp folder is searched, so a launcher inside a
                // subfolder of the archive is not found.
                string[] launchers = Directory.GetFiles(root,"launcher.exe");
                if (launchers.Length > 0 && launchers[0].EndsWith("launcher.exe"))
                {

                    Process.Start(launchers[0]);
                    Thread.Sleep(200);
                    RaiseCloseRequest(this, null);
                }

            }
            catch (Exception ex)
            {
                // Any failure in unpacking or starting is reported, and the form still closes
                // below.
                MessageBox.Show(ex.Message, m_rm.GetString("FATAL_PROBLEM"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }

            this.Close();
        }

        private void InitializeComponent()
        {
            ComponentResourceManager resources = m_rm;
            this.progressBar = new ProgressBar();
            this.lblProgressPercentage = new Label();
            this.SuspendLayout();
            resources.ApplyResources(this.progressBar, "progressBar");
            this.progressBar.Name = "progressBar";
            resources.ApplyResources(this.lblProgressPercentage, "lblProgressPercentage");
            this.lblProgressPercentage.Name = "lblProgressPercentage";
            resources.ApplyResources(this, "$this");
            this.Controls.Add(this.lblProgressPercentage);
            this.Controls.Add(this.progressBar);
            this.MaximizeBox = false;
            this.Name = "UpdateForm";
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private void RaiseCloseRequest(object sender, EventArgs e)
        {
            // The event is static, so every subscriber in the process hears this form's request,
            // with the form as sender and null args.
            if (OnMachCloseRequest != null)
            {
                OnMachCloseRequest(sender, e);
            }
        }
    }
}

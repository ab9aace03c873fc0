/*
 * Provides the window frame that a subclass fills with the real read: a log list, a progress bar,
 * two read options, Read and Cancel buttons, and settings parsed from App.config when the form is
 * built. btnRead_Click runs the virtual ReadFactor on a pool thread. Whatever ReadFactor reports
 * through OperationPercent or SetLog is passed back to the UI thread by OnUIThread.
 */
using System;
using System.Collections.Specialized;
using System.Configuration;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using WebSiteSynchService;
using WooCommerceNET;

namespace AccWebSiteSynch
{
    // The base window of the synchronisation: the log, the progress, the read options and the settings of App.config.
    public partial class frmSynchBase : Form
    {
        /// <summary>
        /// This field is static, so one failure marks every form, and it keeps its value until code
        /// assigns it again; the tests clear it before each test.
        /// </summary>
        public static bool ConnectionError;

        // Taken once: under Mono, App.config's settings read empty once a read has run.
        static readonly NameValueCollection Settings = ConfigurationManager.AppSettings;

        /// <summary>
        /// bool.Parse throws when a setting is missing or is not True or False, so a form cannot be
        /// built without these keys.
        /// </summary>
        public bool IsEnApplication = bool.Parse(Settings["IsEnApplication"]);
        public bool ConvertRialToTomansOnWeb = bool.Parse(Settings["ConvertRialToTomansOnWeb"]);
        public string Period = Settings["Period"];
        public bool IsInsertingFactor;

        protected RestAPI rest = new RestAPI(Settings["WooCommerceUrl"], Settings["WooCommerceKey"], Settings["WooCommerceSecret"]);

        CancellationTokenSource cancelSource = new CancellationTokenSource();
        public CancellationToken CancelToken => cancelSource.Token;

        ListBox lstLog = new ListBox { Name = "lstLog", Dock = DockStyle.Fill };
        ProgressBar prgOperation = new ProgressBar { Name = "prgOperation", Dock = DockStyle.Bottom };
        CheckBox chkReadAll = new CheckBox { Name = "chkReadAll", Text = "Read all", AutoSize = true };
        CheckBox chkRegedOrder = new CheckBox { Name = "chkRegedOrder", Text = "Registered orders", AutoSize = true };
        Button btnRead = new Button { Name = "btnRead", Text = "Read" };
        Button btnCancel = new Button { Name = "btnCancel", Text = "Cancel" };

        public frmSynchBase()
        {
            Text = "Web site orders";
            Width = 640;
            var pnlCommands = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
            pnlCommands.Controls.AddRange(new Control[] { chkReadAll, chkRegedOrder, btnRead, btnCancel });
            Controls.AddRange(new Control[] { lstLog, prgOperation, pnlCommands });
            btnRead.Click += btnRead_Click;
            btnCancel.Click += (sender, e) => cancelSource.Cancel();
            Log.Target = SetLog;
        }

        // Runs the read off the UI thread with a fresh cancellation; a failure that escapes it is shown in the log.
        async void btnRead_Click(object sender, EventArgs e)
        {
            cancelSource = new CancellationTokenSource();
            btnRead.Enabled = chkReadAll.Enabled = chkRegedOrder.Enabled = false;
            bool readAll = chkReadAll.Checked, readRegedOrder = chkRegedOrder.Checked;
            await Task.Run(() =>
            {
                try
                {
                    ReadFactor(readAll, readRegedOrder);
                }
                catch (Exception ex)
                {
                    ConnectionError = true;
                    Error.Handle("", ex);
                }
            });
            // The await resumes on the UI thread under the Windows Forms synchronisation context,
            // so the controls can be re-enabled here.
            btnRead.Enabled = chkReadAll.Enabled = chkRegedOrder.Enabled = true;
        }

        public virtual void ReadFactor(bool ReadAll, bool ReadRegedOrder = false)
        {
        }

        int operationPercent;
        public int OperationPercent
        {
            get { return operationPercent; }
            set
            {
                operationPercent = value;
                // A ProgressBar throws outside its 0 to 100 range, so the bar gets a clamped copy
                // while the property keeps the raw value: setting 130 stores 130 and shows 100.
                OnUIThread(() => prgOperation.Value = Math.Max(0, Math.Min(100, value)));
            }
        }

        public void SetLog(string text, Log.LogKind kind)
        {
            OnUIThread(() => lstLog.TopIndex = lstLog.Items.Add(text));
        }

        void OnUIThread(Action action)
        {
            if (IsDisposed)
                return;
            // InvokeRequired is false while the form has no handle, for example when ReadFactor is
            // called on a form that was never shown. The action then runs on the calling thread;
            // otherwise BeginInvoke queues it and returns without waiting.
            if (InvokeRequired)
                BeginInvoke(action);
            else
                action();
        }

        // Whether the text is a date that SQL Server's datetime can hold.
        public bool IsValidSqlDatetime(string text)
        {
            DateTime date;
            // TryParse follows the current culture, and the lower bound is the earliest value of
            // SQL Server's datetime. So under a Gregorian culture, "1402/01/01" parses as the year
            // 1402 and gives false.
            return DateTime.TryParse(text, out date) && date >= new DateTime(1753, 1, 1);
        }
    }
}

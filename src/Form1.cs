/*
 * Shows a small fixed dialog that creates the updater when the form loads and reads the updater's
 * public flags four times a second to set a status line and a progress bar. The worker thread
 * reports each batch through GettingFile, which hands the change to the UI thread. Closing the
 * form stops the timer, marks the update as cancelled and stops the updater.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace vStripsStart
{
    // The starter's window: a status line and a progress bar that follow the update.
    class Form1 : Form
    {
        private readonly Label statusLabel = new Label() { Dock = DockStyle.Top, Height = 40, TextAlign = ContentAlignment.MiddleLeft };
        private readonly ProgressBar progressBar = new ProgressBar() { Dock = DockStyle.Bottom };
        /// <summary>
        /// This Windows Forms timer ticks on the UI thread, so its handler can set controls
        /// directly.
        /// </summary>
        private readonly Timer statusTimer = new Timer() { Interval = 250 };
        private readonly string _uid;
        private readonly bool _runningAsAdmin;
        private readonly string _restartUserGroup;
        private UpdaterBase _updater;
        private string _getting = string.Empty;

        public Form1(string uid, bool runningAsAdmin, string restartUserGroup)
        {
            _uid = uid;
            _runningAsAdmin = runningAsAdmin;
            _restartUserGroup = restartUserGroup;

            Text = "vStrips Start";
            ClientSize = new Size(420, 70);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            Controls.Add(statusLabel);
            Controls.Add(progressBar);
            statusTimer.Tick += statusTimer_Tick;
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            _updater = new NewUpdater(_uid, this, _runningAsAdmin, _restartUserGroup);
            // The timer starts only after the updater exists, because each tick reads it.
            statusTimer.Start();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Stopping first means no tick reads the updater while it shuts down.
            statusTimer.Stop();
            _updater.UpdateCancelled = true;
            _updater.Stop();

            base.OnFormClosing(e);
        }

        // Called from the updater's worker thread as each batch of files is asked for.
        public void GettingFile(string what, int totalFileCount, int thisBatchCount)
        {
            // BeginInvoke posts the change without waiting, so the worker thread is not held up by
            // the UI.
            BeginInvoke((MethodInvoker)delegate
            {
                _getting = "Getting " + what;
                statusLabel.Text = _getting;
                progressBar.Maximum = totalFileCount;
            });
        }

        private void statusTimer_Tick(object sender, EventArgs e)
        {
            statusLabel.Text = status();

            if (_updater.ManifestProcessed)
            {
                // The bar shows the files already got. With Maximum 20 and 5 files left it shows
                // 15; a negative count shows 20 and a count above 20 shows 0.
                progressBar.Value = progressBar.Maximum - Math.Min(progressBar.Maximum, Math.Max(0, _updater.NumberOfFilesToGet));
            }
        }

        private string status()
        {
            // The checks run in this order, so a need for elevation hides every later stage.
            if (_updater.ElevationRequired)
            {
                return "Administrator needed to update vStrips";
            }

            if (!_updater.ManifestRequested)
            {
                return "Connecting to the vStrips hub ...";
            }

            if (!_updater.ManifestReceived)
            {
                return "Manifest requested ...";
            }

            if (!_updater.ManifestProcessed)
            {
                return "Manifest received ...";
            }

            if (_updater.NumberOfFilesToGet > 0)
            {
                return _getting + " : " + _updater.NumberOfFilesToGet + " files left";
            }

            return _updater.RestartRequired ? "vStrips is up to date, restart needed" : "vStrips is up to date";
        }
    }
}

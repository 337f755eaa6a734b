using System;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Xrm.Sdk;

namespace BingMapsUpdateTool
{
    public partial class frmUpdate : Form
    {
        private IOrganizationService _service;

        // Delegates for the calls of UpdateThreadClass onto the UI thread
        public delegate void ShowProgressBar(bool show);
        public delegate void AddTextLine(string text);
        public delegate void EnableControl(bool enable);

        public frmUpdate(IOrganizationService service)
        {
            InitializeComponent();
            this._service = service;
        }

        private void btnUpdate_Click(object sender, EventArgs e)
        {
            btnUpdate.Enabled = false;
            btnCancel.Enabled = true;
            txtLog.Clear();
            lblUpdated.Text = string.Empty;

            UpdateThreadClass updateThread = new UpdateThreadClass(this, _service);
            Thread thread = new Thread(updateThread.UpdateEntities);
            thread.IsBackground = true;
            thread.Start();
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            // UpdateThreadClass stops when it finds the Cancel button disabled.
            btnCancel.Enabled = false;
        }

        public void ShowProgress(bool show)
        {
            // The bar stays visible, so that its window handle is made on the UI thread, as Invoke needs.
            prgUpdate.Style = show ? ProgressBarStyle.Marquee : ProgressBarStyle.Blocks;
        }

        public void UpdateCounter(string text)
        {
            lblUpdated.Text = text;
        }

        public void AddText(string text)
        {
            txtLog.AppendText(text);
        }

        public void EnableUpdateButton(bool enable)
        {
            btnUpdate.Enabled = enable;
        }

        public void DisableCancelButton(bool enable)
        {
            btnCancel.Enabled = enable;
        }
    }
}

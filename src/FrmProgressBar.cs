/*
 * Shows a small borderless, top-most progress form on its own thread, driven only through static
 * fields. StartShowProgress sets _ShowProgressBar and starts a thread that runs a new form
 * modally. On that thread the form's timer polls the statics: it copies Status into the label,
 * resizes the form, and closes it once FinishShowProgress clears the flag. The statics are the
 * only link between the caller and the form's thread.
 */
using System;

namespace DongBoDuLieu
{
    public class FrmProgressBar : System.Windows.Forms.Form
    {
        private System.Windows.Forms.Timer timerCheckClose;
        private System.Windows.Forms.ProgressBar progressBar1;
        private System.Windows.Forms.Label lblStatus;
        private System.ComponentModel.IContainer components = null;
        static System.Threading.Thread threadShowProgress;
        static bool _ShowProgressBar = false;
        static string _Status = "";
        public FrmProgressBar()
        {
            InitializeComponent();
        }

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
            this.components = new System.ComponentModel.Container();
            this.timerCheckClose = new System.Windows.Forms.Timer(this.components);
            this.progressBar1 = new System.Windows.Forms.ProgressBar();
            this.lblStatus = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // timerCheckClose
            // 
            this.timerCheckClose.Tick += new System.EventHandler(this.timerCheckClose_Tick);
            // 
            // progressBar1
            // 
            this.progressBar1.Dock = System.Windows.Forms.DockStyle.Top;
            this.progressBar1.Location = new System.Drawing.Point(0, 0);
            this.progressBar1.Name = "progressBar1";
            this.progressBar1.Size = new System.Drawing.Size(162, 10);
            this.progressBar1.TabIndex = 0;
            // 
            // lblStatus
            // 
            this.lblStatus.AutoSize = true;
            this.lblStatus.Location = new System.Drawing.Point(3, 13);
            this.lblStatus.Name = "lblStatus";
            this.lblStatus.Size = new System.Drawing.Size(35, 13);
            this.lblStatus.TabIndex = 1;
            this.lblStatus.Text = "label1";
            // 
            // FrmProgressBar
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(162, 30);
            this.Controls.Add(this.lblStatus);
            this.Controls.Add(this.progressBar1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Name = "FrmProgressBar";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "FrmProgressBarControl";
            this.TopMost = true;
            this.Load += new System.EventHandler(this.FrmProgressBar_Load);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        private void FrmProgressBar_Load(object sender, EventArgs e)
        {
            // The timer keeps the WinForms default interval of 100 ms, so a new status or a finish
            // shows up within about that time.
            timerCheckClose.Start();
            this.Height = 16;
        }

        #region Methods
        static void ShowProgressForm()
        {
            FrmProgressBar frmProgressBar = new FrmProgressBar();
            // ShowDialog runs a message loop on this new thread; without one, the timer's ticks
            // would never arrive.
            frmProgressBar.ShowDialog();
        }

        public static bool ShowProgressBar
        {
            get { return FrmProgressBar._ShowProgressBar; }
        }

        public static string Status
        {
            get { return FrmProgressBar._Status; }
            set { FrmProgressBar._Status = value; }

        }

        public static void StartShowProgress(string status)
        {
            _Status = status;
            FrmProgressBar.StartShowProgress();
        }

        public static void StartShowProgress()
        {
            try
            {
                FrmProgressBar._ShowProgressBar = true;
                // Each call starts another thread and form. Two calls before FinishShowProgress
                // give two forms, and one finish closes both.
                threadShowProgress = new System.Threading.Thread(new System.Threading.ThreadStart(FrmProgressBar.ShowProgressForm));
                threadShowProgress.Start();
            }
            catch (Exception)
            {
            }
        }

        public static void FinishShowProgress()
        {
            _Status = "";
            // The form only closes on its next tick, so it can stay visible briefly after this
            // returns.
            _ShowProgressBar = false;
        }
        #endregion 


        private void timerCheckClose_Tick(object sender, EventArgs e)
        {
            try
            {
                if (!_ShowProgressBar)
                    this.Close();
                else
                {
                    this.lblStatus.Text = _Status;
                    // An empty status shrinks the form to about the 10-pixel bar docked at the
                    // top, which hides the label row.
                    if (_Status == "")
                        this.Height = 15;
                    else
                        this.Height = 30;
                }
            }
            catch (Exception)
            {
            }
        }

        private void lblStatus_Click(object sender, EventArgs e)
        {

        }
    }
}

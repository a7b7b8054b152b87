using System;
using System.Windows.Forms;
using System.IO;
using System.Net.Mail;
using System.Net.NetworkInformation;
using System.Drawing;      
using System.ServiceProcess;         
using System.ComponentModel;           
using System.Security.Cryptography;
using System.Reflection;
using System.Management;               
using System.Data.SqlClient;          

namespace DongBoDuLieu
{
    [Serializable]
    public class LocalSettings
    {
        public string DB_Server = "";
        public string DB_UID = "";
        public string DB_PASS = "";
        public string DB_Name = "";
        public string DB_ConnectionString = "";
        public bool UseExpertMode = false;
        public string TenTruyCap = "";
        public string Password = "";
        public bool GhiLai = false;
        public bool AutoLogin = true;
        public string ConnectString1 = "";
        public string ConnectString2 = "";
        public string DB_Server2="";
        public string DB_UID2 = "";
        public string DB_PASS2 = "";
        public string DB_Name2 = "";
        public string StoreName1 = "";
        public string StoreName2 = "";
        public int StoreID1 = 0;
        public int StoreID2 = 0;
        public ChieuDongBo ChieuDongBo = ChieuDongBo.HaiChieu;
        public KieuDongBo KieuDongBo = KieuDongBo.DongBoToanBo;
        public int ChuKyTuDongDongBo = 1;
        public bool TuDongDongBo = false;
        public DateTime LastUpdate = System.DateTime.Now;
        public DateTime TimerAutoCloseMessageBox = System.DateTime.Now;
        public DateTime LastSendEmail = System.DateTime.Now;
        public bool HienThiThongBao = true;
        public int KhoID = 0;
        public int ThueSuatID = 0;
        public int PhuongThucThanhToanMuaHangID = 0;
        public int PhuongThucThanhToanBanHangID = 0;
        public string TenCuaHang = "";
        public string DiaChi = "";
        public string DienThoai = "";
        public int FormWidth = 0;
        public int FormHeight = 0;
        public int FormTop = 0;
        public int FormLeft = 0;
        public bool FormMaximized = false;
        public string SkinName = "";
        public string _NumbericFormatString = "";
        public string NumberGroupSeparator = ".";
        public string NumberDecimalSeparator = ",";
        public HinhThucKeToan HinhThucKeToan = HinhThucKeToan.NhatKyChung;

        public int MayTinhID = 0;
        /// <summary>
        /// Initialised on first use of LocalSettings, so any static access reads Settings.dat once;
        /// a missing or unreadable file yields defaults rather than an exception.
        /// </summary>
        public static LocalSettings HeThong = LocalSettings.LoadFromFile();
        public string CpuID;
        public string SerialKey;
        public DateTime HanSuDung = new DateTime(2000, 1, 1);

        private static string _ConnectString = "";
        public static bool NeedReloadConnectString = true;
        /// <summary>
        /// Cached until NeedReloadConnectString is set; Save2File sets it, so a saved change
        /// reaches the next read without a restart. Editing the file by other means needs the flag
        /// set by hand.
        /// </summary>
        public static string ConnectString
        {
            get
            {
                // The reload reads the file again rather than using HeThong, so the text follows
                // disk even when HeThong holds unsaved edits.
                if (NeedReloadConnectString)
                {
                    LocalSettings localSettings = LocalSettings.LoadFromFile();
                    if (localSettings.UseExpertMode)
                    {
                        // In expert mode the stored text is used as is; the server, name, user and
                        // password fields are ignored.
                        _ConnectString = localSettings.DB_ConnectionString;
                    }
                    else
                    {
                        // With DB_Server "srv", DB_Name "shop", DB_UID "sa" and DB_PASS "x" this
                        // gives "SERVER = srv; DATABASE = shop; UID= sa; PWD=x". Values are placed
                        // raw, so a ';' in any of them changes how the text is parsed.
                        _ConnectString = string.Format("SERVER = {0}; DATABASE = {1}; UID= {2}; PWD={3}",
                                            localSettings.DB_Server,
                                            localSettings.DB_Name, 
                                            localSettings.DB_UID,
                                            localSettings.DB_PASS);
                    }
                    NeedReloadConnectString = false;
                }
                   
                return _ConnectString;
            }
        }

        /// <summary>
        /// The getter always returns the fixed pattern; the setter only stores into
        /// _NumbericFormatString, which this getter never reads.
        /// </summary>
        public string NumbericFormatString
        {
            get
            {
                return "### ### ### ### ###";
            }
            set
            {
                _NumbericFormatString = value;
            }
        }


        /// <summary>
        /// Every failure is swallowed, so a caller cannot tell whether the file was written.
        /// </summary>
        public void Save2File()
        {
            try
            {
                string path = CommonLib.ThuMucGoc + @"\Settings.dat";

                System.IO.MemoryStream ms = new System.IO.MemoryStream();
                System.Runtime.Serialization.Formatters.Binary.BinaryFormatter formatter = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
                formatter.Serialize(ms, this);

                // GetBuffer returns the whole internal buffer, which can be longer than the
                // serialized data, so trailing zero bytes may be encrypted too; the formatter
                // stops at the end of the object graph when reading back.
                string stringSaveSetting = CommonLib.EncryptBytes2String(ms.GetBuffer(), "abc");

                // The old file is deleted only once the new text is ready; a failure in writing
                // after this point leaves no settings file, and the next load falls back to defaults.
                if (System.IO.File.Exists(path))
                    File.Delete(path);
                System.IO.StreamWriter sw = new System.IO.StreamWriter(path);
                sw.Write(stringSaveSetting);
                sw.Close();

                // Forces ConnectString to rebuild from the file just written.
                NeedReloadConnectString = true;
            }
            catch { }
        }

        /// <summary>
        /// Never throws and never returns null: a missing file, a failed decrypt or a rejected type
        /// all end in a fresh LocalSettings.
        /// </summary>
        public static LocalSettings LoadFromFile()
        {
            LocalSettings localSettings = null;
            try
            {
                if (File.Exists(CommonLib.ThuMucGoc + @"\Settings.dat"))
                {
                    //read text from a file   
                    System.IO.StreamReader sr = new System.IO.StreamReader(CommonLib.ThuMucGoc + @"\Settings.dat");
                    string encrypt = sr.ReadToEnd();
                    sr.Close();

                    // The key must match the one Save2File uses, or decryption fails and defaults
                    // are loaded.
                    byte[] raw = CommonLib.DecryptString2Bytes(encrypt, "abc");

                    //load setting
                    System.IO.MemoryStream ms = new System.IO.MemoryStream(raw);
                    System.Runtime.Serialization.Formatters.Binary.BinaryFormatter formatter = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
                    // The binder limits which types the stream may create.
                    formatter.Binder = new LocalSettingsBinder();
                    object mySetting = formatter.Deserialize(ms);
                    if (mySetting == null)
                        localSettings = new LocalSettings();
                    else
                    {
                        localSettings = (LocalSettings)mySetting;

                    }

                }
                else
                    localSettings = new LocalSettings();
                // Runs only when loading succeeded or no file exists; with the current getter it
                // has no visible effect.
                localSettings.NumbericFormatString = "###.###,";
            }
            catch
            {
                localSettings = new LocalSettings();
            }
            return localSettings;
        }

        /// <summary>
        /// Accepts LocalSettings itself, enums from this assembly (the ChieuDongBo, KieuDongBo and
        /// HinhThucKeToan fields) and DateTime; any other type name stops deserialization with an
        /// exception.
        /// </summary>
        private sealed class LocalSettingsBinder : System.Runtime.Serialization.SerializationBinder
        {
            public override Type BindToType(string assemblyName, string typeName)
            {
                // Assembly.GetType looks only in this assembly, so DateTime resolves to null here
                // and is allowed by the next check.
                Type type = typeof(LocalSettings).Assembly.GetType(typeName);
                if (type != null && type != typeof(LocalSettings) && !type.IsEnum)
                    type = null;
                if (type == null && typeName == typeof(DateTime).FullName)
                    type = typeof(DateTime);
                if (type == null)
                    throw new System.Runtime.Serialization.SerializationException(typeName);
                return type;
            }
        }
    }

    /// <summary>
    /// A borderless topmost window run on its own thread and driven only through static flags, so
    /// worker code can show and hide it without touching the window.
    /// </summary>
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
            this.Load += new System.EventHandler(this.FrmProgressBarControl_Load);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        private void FrmProgressBarControl_Load(object sender, EventArgs e)
        {
            timerCheckClose.Start();
            // Shrinks the bar to a thin strip; the timer then sets 15 or 30 depending on whether
            // there is status text.
            this.Height = 16;
        }

        #region Methods
        static void ShowProgressForm()
        {
            FrmProgressBar frmProgressBar = new FrmProgressBar();
            // ShowDialog runs a message loop on this thread, which keeps the form alive until the
            // timer closes it.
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

        /// <summary>
        /// Status is set before the thread starts so the first tick already shows it.
        /// </summary>
        public static void StartShowProgress(string status)
        {
            _Status = status;
            FrmProgressBar.StartShowProgress();
        }

        /// <summary>
        /// Each call starts a new thread and window; calling twice before FinishShowProgress leaves
        /// two windows, and both close on the next finish.
        /// </summary>
        public static void StartShowProgress()
        {
            try
            {
                FrmProgressBar._ShowProgressBar = true;
                // The thread is not given an STA apartment or marked as background.
                threadShowProgress = new System.Threading.Thread(new System.Threading.ThreadStart(FrmProgressBar.ShowProgressForm));
                threadShowProgress.Start();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Only clears the flags; the window closes on its next timer tick, so it can stay on
        /// screen briefly after this returns.
        /// </summary>
        public static void FinishShowProgress()
        {
            _Status = "";
            _ShowProgressBar = false;
        }
        #endregion 


        /// <summary>
        /// Polls the static flags instead of being called across threads, so all control access
        /// stays on the form's own thread.
        /// </summary>
        private void timerCheckClose_Tick(object sender, EventArgs e)
        {
            try
            {
                if (!_ShowProgressBar)
                    this.Close();
                else
                {
                    this.lblStatus.Text = _Status;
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

    static class Program
    {
        /// <summary>
        /// The service, with its tray icon and menu, is created on a thread that then runs a
        /// message loop, where Mono paints the icon and opens the menu; ServiceBase.Run keeps the
        /// main thread until the service stops.
        /// </summary>
        static void Main()
        {
            DongBoDuLieu service = null;
            System.Threading.ManualResetEvent created = new System.Threading.ManualResetEvent(false);
            System.Threading.Thread trayThread = new System.Threading.Thread(delegate()
            {
                service = new DongBoDuLieu();
                created.Set();
                Application.Run();
            });
            trayThread.IsBackground = true;
            trayThread.Start();
            created.WaitOne();
            ServiceBase[] ServicesToRun = new ServiceBase[]{service};
            ServiceBase.Run(ServicesToRun);
        }
    }


    public class CustomException : ApplicationException
    {
        #region Fields
        private ExceptionType _ExceptionType;
        private string _SQL1;
        private string _SQL2;
        #endregion //Fields

        #region Properties
        public ExceptionType ExceptionType
        {
            get { return _ExceptionType; }
            set { _ExceptionType = value; }
        }

        public string SQL1
        {
            get { return _SQL1; }
            set { _SQL1 = value; }
        }
        public string SQL2
        {
            get { return _SQL2; }
            set { _SQL2 = value; }
        }
        #endregion //End properties

        #region Public methods
        public CustomException(string message, ExceptionType exType) : base(message)
        {
            _ExceptionType = exType;
        }
        /// <summary>
        /// originalMessage is kept as the message of the inner exception.
        /// </summary>
        public CustomException(string message, string originalMessage) : base(message, new Exception(originalMessage))
        {
        }
        public CustomException(string message)
            : base(message)
        {
        }

        public CustomException(string message, string sql1, string sql2)
            : base(message)
        {
            _SQL1 = sql1;
            _SQL2 = sql2;
        }

        public static void WriteLog(string logMsg)
        {
        }
        /// <summary>
        /// Shows a message box; under a service with no interactive desktop this may not be seen by
        /// anyone.
        /// </summary>
        public static void HandleException(Exception ex)
        {
            if (ex is CustomException)
            {
                MessageBox.Show(ex.Message);
            }
            else if (ex is SqlException)
            {
                MessageBox.Show(GetSqlExceptionMessage(ex as SqlException));
            }
            else
            {
                MessageBox.Show("Lỗi: " + ex.Message);
            }
        }
        public static string GetSqlExceptionMessage(SqlException sqlEx)
        {
            string errorMessage = "";
            // Number is the SQL Server error number of the first error; -2 comes from the client
            // when a command times out.
            switch (sqlEx.Number)
            {
                case -2:
                    errorMessage = "Lỗi time out: vượt quá thời gian đợi khi thực hiện thao tác với máy DBServer";
                    break;
                case 1801:
                    errorMessage = "Lỗi: đã có cơ sở dữ liệu trùng tên trong máy";
                    break;
                case 4060:
                    errorMessage = "Không thể kết nối đến cơ sở dữ liệu";
                    break;
                case 2627:
                    errorMessage = "Lỗi: thao tác vi phạm toàn vẹn duy nhất hoặc ràng buộc khác";
                    break;
                case 2601:
                    errorMessage = "Lỗi: mã hoặc khóa này đã tồn tại";
                    break;
                case 18456:
                    errorMessage = "Account sử dụng kết nối không hợp lệ";
                    break;
                case 2:
                    errorMessage = "Lỗi khi kết nối cơ sở dữ liệu";
                    break;
                case 547:
                    // Only this case adds the server text, so the violated constraint can be
                    // identified.
                    errorMessage = "Lỗi khóa ngoại, thao tác không đảm bảo tính toàn vẹn dữ liệu: " + sqlEx.Message;
                    break;
                case 1807:
                    errorMessage = "Lỗi không thao tác được với CSDL vì CSDL này bị khóa";
                    break;
                default:
                    errorMessage = sqlEx.Message;
                    break;
            }
            return errorMessage;
        }
        #endregion //End public methods
    }
}

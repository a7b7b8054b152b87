/*
 * Runs as a Windows service that keeps two SQL Server databases in step by replaying the change
 * entries each one records in its SynInfo table; the first database is the side its messages call
 * CSDL Trung tâm and the second the side they call CSDL Trạm. OnStart reads c:\SynSettings.txt
 * into LocalSettings.HeThong, shows a tray balloon, runs SynData once and then starts a one-minute
 * timer, and OnTimedEvent runs SynData again once ChuKyTuDongDongBo minutes have passed since
 * LastUpdate. SynData loads the pending entries of both databases into _DataTableSynInfo1 and
 * _DataTableSynInfo2. It copies each inserted, updated or deleted record to the other database in
 * the directions ChieuDongBo allows, and deletes the SynInfo entry once the copy is written.
 * Errors go through ShowMessageAutoClose, which posts a balloon to the tray thread, may send a
 * mail and appends to C:\LoiDongBo.txt.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Timers;
using System.Diagnostics;
using System.ServiceProcess;
using System.Configuration.Install;
using System.ComponentModel;
using System.Windows.Forms;
using System.Net.Mail;
using System.Threading;
using System.Management;



namespace DongBoDuLieu
{
    public partial class DongBoDuLieu : ServiceBase
    {
        /// <summary>
        /// The context of the thread that created the tray icon and runs its message loop; Mono
        /// paints the icon's balloons and disposes it cleanly only on that thread.
        /// </summary>
        private SynchronizationContext _TrayContext;
        public DongBoDuLieu()
        {
            InitializeComponent();
            // InitializeComponent has just created notifyIcon and the menu on this same thread, so
            // the captured context is the one that owns them; when the constructing thread has no
            // synchronization context installed, Current is null.
            _TrayContext = SynchronizationContext.Current;
        }
        /// <summary>
        /// Reads c:\SynSettings.txt line by line into str, starting at index 1 so that line n of
        /// the file lands in str[n] and slot 0 stays empty. str[1] to str[4] go to DB_Server,
        /// DB_UID, DB_PASS and DB_Name, str[5] to str[8] to the same settings with a 2 suffix,
        /// str[9] and str[10] to the two store names, and str[11] to str[13] are parsed as
        /// integers. A failure to open the file throws before the try, and the reader is closed
        /// even if reading fails.
        /// </summary>
        private void ReadFileSettingsToLocalSettings()
        {
            int i = 1;
            string[] str = new string[20];
            System.IO.StreamReader sr = new System.IO.StreamReader(@"c:\SynSettings.txt");
            try
            {
                while ((str[i] = sr.ReadLine()) != null)
                {
                    i++;
                };
            }
            finally
            {
                sr.Close();
            }
            // A file with fewer lines leaves the missing entries null: string settings become
            // null, and Convert.ToInt32 turns a null string into 0, so a file of ten lines gives
            // ChuKyTuDongDongBo 0 and casts 0 to both enums.
            LocalSettings.HeThong.DB_Server = str[1];
            LocalSettings.HeThong.DB_UID = str[2];
            LocalSettings.HeThong.DB_PASS = str[3];
            LocalSettings.HeThong.DB_Name = str[4];
            LocalSettings.HeThong.DB_Server2 = str[5];
            LocalSettings.HeThong.DB_UID2 = str[6];
            LocalSettings.HeThong.DB_PASS2 = str[7];
            LocalSettings.HeThong.DB_Name2 = str[8];
            LocalSettings.HeThong.StoreName1 = str[9];
            LocalSettings.HeThong.StoreName2 = str[10];
            // Convert.ToInt32 accepts spaces around the digits, so "1440 " reads as 1440, but
            // throws FormatException on text such as "1 440", which ends OnStart through its
            // catch.
            LocalSettings.HeThong.ChuKyTuDongDongBo = Convert.ToInt32(str[11]);
            // The integers are cast without a range check, so a value with no named member still
            // becomes that enum type and then matches none of the comparisons in SynData.
            LocalSettings.HeThong.ChieuDongBo = (ChieuDongBo)Convert.ToInt32(str[12]);
            LocalSettings.HeThong.KieuDongBo = (KieuDongBo)Convert.ToInt32(str[13]);
        }
        /// <summary>
        /// Creates settings if needed, reads the file, shows the tray notice and runs one sync at
        /// once. After that, a timer checks every minute whether a new cycle is due. Any exception
        /// here is written to the log file and thrown again, so a bad settings file stops the start.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            try
            {
                // HeThong is accessed through the type name and is read by every other method; it
                // is created only when absent, so an object kept from an earlier start is reused
                // and its fields overwritten by the file.
                if (LocalSettings.HeThong == null)
                {
                    LocalSettings.HeThong = new LocalSettings();
                }

                ReadFileSettingsToLocalSettings();
                // Runs after the settings exist because Use_Notify sets TuDongDongBo on HeThong.
                Use_Notify();

                // đồng bộ lần đầu tiên khi bắt đầu chạy service
                SynData();

                // The first pass above runs synchronously, so OnStart returns only after it;
                // SynData reports its own database errors, so an unreachable server does not make
                // the start fail. The timer is created only after that pass, so no timed pass can
                // start during it.
                TimerCallback callback = new TimerCallback(OnTimedEvent);
                // First callback after 60000 ms and then every 60000 ms; each callback only
                // compares the elapsed minutes with the cycle, so syncing itself happens far less
                // often.
                _timer = new System.Threading.Timer(callback, null, 60000, 60000);
            }
            catch (Exception ex)
            {
                ErrorLogging(ex);
                throw;
            }
        }
        /// <summary>
        /// System.Threading.Timer runs this callback on a thread-pool thread, which is why anything
        /// touching the tray icon goes through _TrayContext. A pass starts when at least
        /// ChuKyTuDongDongBo minutes have passed since LastUpdate; e.g. with a cycle of 1440 and
        /// LastUpdate at 08:00 one day, the ticks until 07:59 the next day skip and the first tick
        /// at or after 08:00 syncs.
        /// </summary>
        void OnTimedEvent(object stateInfo)
        {
            Console.WriteLine("da tich:" + DateTime.Now);
            TimeSpan ts = (DateTime.Now - LocalSettings.HeThong.LastUpdate);
            try
            {
                // 1440 phút chính là 1 ngày
                if (ts.TotalMinutes >= LocalSettings.HeThong.ChuKyTuDongDongBo)
                {
                    // LastUpdate is moved before the pass starts, so with a cycle above one minute
                    // a tick arriving while SynData still runs sees less than the cycle and skips;
                    // SynData moves it again when it finishes.
                    LocalSettings.HeThong.LastUpdate = DateTime.Now;
                    _timer.Change(60000, 216000000);
                    SynData();
                    // After the pass the period becomes the cycle in milliseconds; e.g. a cycle of
                    // 1440 gives 60000 * 1440 = 86,400,000 ms, so ticks come once a day, the first
                    // one a minute after the pass ends.
                    _timer.Change(60000, 60000 * LocalSettings.HeThong.ChuKyTuDongDongBo);
                }
            }
            catch (Exception ex)
            {
                // A service has no desktop for a message box; the error goes to the balloon, the log
                // file and the mail like the sync's own errors.
                ShowMessageAutoClose("Không chạy tự đồng bộ theo chu kì được.\n Lỗi: " + ex.Message, _CaptionInShowErrorMessage, 5000U, true, true);
            }
        }
        /// <summary>
        /// The timer and tray icon are disposed here. If OnStart failed before creating the timer,
        /// _timer is still null at this point and only the icon is disposed.
        /// </summary>
        protected override void OnStop()
        {
            if (_timer != null) _timer.Dispose();
            // Send, unlike the Post in ShowBalloon, waits until the tray thread has disposed the
            // icon before OnStop goes on.
            _TrayContext.Send(delegate { notifyIcon.Dispose(); }, null);
            // Respond to a Stop command. Stop threads, release resources, and 
            // do other cleanup operations here.
        }
        // Định nghĩa chuỗi kết nối
        public string ConnectionString1
        {
            get
            {
                // Built afresh on every read from HeThong, so values loaded by
                // ReadFileSettingsToLocalSettings apply to the next connection; with DB_Server
                // "SRV1" and DB_Name "Shop" the text starts "SERVER = SRV1; DATABASE = Shop; UID=
                // ".
                return string.Format("SERVER = {0}; DATABASE = {1}; UID= {2}; PWD={3}", LocalSettings.HeThong.DB_Server, LocalSettings.HeThong.DB_Name,
                                               LocalSettings.HeThong.DB_UID, LocalSettings.HeThong.DB_PASS);
            }
        }
        public string ConnectionString2
        {
            get
            {
                // Same format for the second database; SynData's messages name the database behind
                // this string CSDL Trạm and the one behind ConnectionString1 CSDL Trung tâm.
                return string.Format("SERVER = {0}; DATABASE = {1}; UID= {2}; PWD={3}", LocalSettings.HeThong.DB_Server2, LocalSettings.HeThong.DB_Name2,
                                               LocalSettings.HeThong.DB_UID2, LocalSettings.HeThong.DB_PASS2);
            }
        }
        public string TenCuaHang1
        {
            get
            {
                // Trim drops spaces around the name from the settings file; a name left null by a
                // short file throws NullReferenceException here, which callers inside try blocks
                // report like any other error.
                return LocalSettings.HeThong.StoreName1.Trim();
            }
        }
        public string TenCuaHang2
        {
            get
            {
                return LocalSettings.HeThong.StoreName2.Trim();
            }
        }
        /// <summary>
        /// Returns true only when Open succeeds; every exception from Open is swallowed and gives
        /// false, so the caller learns nothing about why the connection failed. The using block
        /// disposes the connection after the explicit Close.
        /// </summary>
        private bool CheckConnectServer(string connectionString, bool isTrungTam)
        {
            bool blnResult = false;
            using (SqlConnection cnn = new SqlConnection())
            {
                cnn.ConnectionString = connectionString;
                try
                {
                    cnn.Open();
                    blnResult = true;
                }
                catch (Exception)
                {
                    
                }
                finally
                {
                    if (cnn.State == ConnectionState.Open)
                        cnn.Close();
                }
            }
            return blnResult;
        }
        private void Use_Notify()
        {
            // Turns on TuDongDongBo, gives the tray icon its context menu, which
            // InitializeComponent leaves unattached, and shows the start balloon.
            LocalSettings.HeThong.TuDongDongBo = true;
            notifyIcon.ContextMenuStrip = contextMenuStrip;
            ShowBalloon("Đồng bộ CSDL giữa các cửa hàng.", "Chương trình đồng bộ");
        }
        /// <summary>
        /// Shows the balloon from the tray icon's own thread, whichever thread asks for it.
        /// </summary>
        private void ShowBalloon(string message, string caption)
        {
            // Post queues the delegate and returns at once, so a worker thread never waits for the
            // tray; text and title are set right before showing because every balloon goes through
            // the one icon.
            _TrayContext.Post(delegate
            {
                notifyIcon.BalloonTipText = message;
                notifyIcon.BalloonTipTitle = caption;
                notifyIcon.ShowBalloonTip(1);
            }, null);
        }
       

        /// <summary>
        /// Fills _DataTableSynInfo1 from the first database and _DataTableSynInfo2 from the second,
        /// each with the SynInfo entries whose StoreID belongs to the other side's store: the first
        /// database is queried with TenCuaHang2 and the second with TenCuaHang1. Each query is the
        /// UNION of entries for the tables listed in _BangCanUuTien and entries for all other
        /// tables. Both connections are opened before either query, so when either database is down
        /// neither table is refilled, and any failure comes back as one Exception whose message
        /// starts with "Lỗi khi load dữ liệu bảng SynInfo".
        /// </summary>
        private void LoadSyninfoToMemory()
        {
            SqlConnection cnn1 = new SqlConnection();
            SqlConnection cnn2 = new SqlConnection();
            cnn1.ConnectionString = ConnectionString1;
            cnn2.ConnectionString = ConnectionString2;
            try
            {
                cnn1.Open();
                cnn2.Open();
                SqlCommand cmd1 = cnn1.CreateCommand();
                SqlCommand cmd2 = cnn2.CreateCommand();
                // _BangCanUuTien is formatted into both IN and NOT IN as literal SQL text, giving
                // TableName IN ('VatTuHangHoa', 'NhomVatTuHangHoa', 'DoiTuongNghiepVu'); the store
                // name goes in as the @StoreName parameter instead.
                cmd1.CommandText = string.Format("SELECT * FROM SynInfo WHERE TableName IN ({0}) AND StoreID IN (SELECT StoreID FROM Store WHERE Name = @StoreName)  " +
                                                 "\n" +
                                                 "UNION \n" +
                                                 "SELECT * FROM SynInfo WHERE TableName NOT IN ({0}) AND StoreID IN (SELECT StoreID FROM Store WHERE Name = @StoreName) ", _BangCanUuTien);
                cmd1.Parameters.AddWithValue("@StoreName", TenCuaHang2);
                _DataAdapter.SelectCommand = cmd1;
                // Fill appends to rows already in a table, so each table is cleared first;
                // otherwise entries from the last load would be processed again.
                _DataTableSynInfo1.Clear();
                _DataAdapter.Fill(_DataTableSynInfo1);

                 cmd2.CommandText = string.Format("SELECT * FROM SynInfo WHERE TableName IN ({0}) AND StoreID IN (SELECT StoreID FROM Store WHERE Name = @StoreName) " +
                                                 "\n" +
                                                 "UNION \n" +
                                                 "SELECT * FROM SynInfo WHERE TableName NOT IN ({0}) AND StoreID IN (SELECT StoreID FROM Store WHERE Name = @StoreName) ", _BangCanUuTien);
                cmd2.Parameters.AddWithValue("@StoreName", TenCuaHang1);
                // The one shared _DataAdapter is pointed at each command in turn, so the second
                // fill uses cmd2 only after the first fill has finished.
                _DataAdapter.SelectCommand = cmd2;
                _DataTableSynInfo2.Clear();
                _DataAdapter.Fill(_DataTableSynInfo2);
            }
            catch (Exception ex)
            {
                throw new Exception("Lỗi khi load dữ liệu bảng SynInfo" + ex.Message);
            }
            finally
            {
                // Close does nothing on a connection that never opened, so the finally also covers
                // a failed first Open.
                cnn1.Close();
                cnn2.Close();
            }
        }
        /// <summary>
        /// Block variant: the same two queries, but each half of the UNION is cut with TOP
        /// numberOfRowInBlockSyn, so one load takes at most twice that many entries from each
        /// database. With the 100 that SynData passes, a database holding 30 entries for the listed
        /// tables and 250 for others yields 30 + 100 = 130 rows; no ORDER BY is given, so which 100
        /// of the 250 come back is up to the server.
        /// </summary>
        private void LoadSyninfoToMemory(int numberOfRowInBlockSyn)
        {
            SqlConnection cnn1 = new SqlConnection();
            SqlConnection cnn2 = new SqlConnection();
            cnn1.ConnectionString = ConnectionString1;
            cnn2.ConnectionString = ConnectionString2;
            try
            {
                cnn1.Open();
                cnn2.Open();
                SqlCommand cmd1 = cnn1.CreateCommand();
                SqlCommand cmd2 = cnn2.CreateCommand();
                // The count is formatted into the SQL text as a number, while the store name stays
                // a parameter.
                cmd1.CommandText = string.Format("SELECT TOP {0} * FROM SynInfo WHERE TableName IN ({1}) AND StoreID IN (SELECT StoreID FROM Store WHERE Name = @StoreName)  " +
                                                 "\n" +
                                                 "UNION \n" +
                                                 "SELECT TOP {0} * FROM SynInfo WHERE TableName NOT IN ({1}) AND StoreID IN (SELECT StoreID FROM Store WHERE Name = @StoreName) ", numberOfRowInBlockSyn, _BangCanUuTien);
                cmd1.Parameters.AddWithValue("@StoreName", TenCuaHang2);
                _DataAdapter.SelectCommand = cmd1;
                _DataTableSynInfo1.Clear();
                _DataAdapter.Fill(_DataTableSynInfo1);

                cmd2.CommandText = string.Format("SELECT TOP {0} * FROM SynInfo WHERE TableName IN ({1}) AND StoreID IN (SELECT StoreID FROM Store WHERE Name = @StoreName) " +
                                                 "\n" +
                                                 "UNION \n" +
                                                 "SELECT TOP {0} * FROM SynInfo WHERE TableName NOT IN ({1}) AND StoreID IN (SELECT StoreID FROM Store WHERE Name = @StoreName) ", numberOfRowInBlockSyn, _BangCanUuTien);
                cmd2.Parameters.AddWithValue("@StoreName", TenCuaHang1);
                _DataAdapter.SelectCommand = cmd2;
                _DataTableSynInfo2.Clear();
                _DataAdapter.Fill(_DataTableSynInfo2);
            }
            catch (Exception ex)
            {
                throw new Exception("Lỗi khi load dữ liệu bảng SynInfo" + ex.Message);
            }
            finally
            {
                cnn1.Close();
                cnn2.Close();
            }
        }
        /// <summary>
        /// Reports a message in a fixed order: balloon on the tray thread, mail when sendEmail is
        /// true, then an entry in C:\LoiDongBo.txt. SendEmail catches a failed send itself, so what
        /// reaches the catch here is mostly a failure to post the balloon or to write the log file,
        /// rethrown as an Exception whose message starts with "Lỗi method hiện thông báo: ". The
        /// balloon call does not wait for the tray, so mail and log follow at once.
        /// </summary>
        private void ShowMessageAutoClose(string message, string caption, UInt32 timerStopShowMessage, bool fromSynProcess, bool sendEmail)
        {
            try
            {
                ShowBalloon(message, caption);
                if (sendEmail) SendEmail(message, caption);//Nên gửi email đi khi mà đã flashing screen tên trên notify
                ErrorLogging(message);
            }
            catch (Exception ex)
            {
                throw new Exception("Lỗi method hiện thông báo: " + ex.Message);
            }
        }
        /// <summary>
        /// Same steps, with the two SQL texts passed on to the mail only; the log file still
        /// receives just the message.
        /// </summary>
        private void ShowMessageAutoClose(string message, string caption, UInt32 timerStopShowMessage, bool fromSynProcess, bool sendEmail, string sql1, string sql2)
        {
            try
            {
                ShowBalloon(message, caption);
                if (sendEmail) SendEmail(message, caption, sql1, sql2);//Nên gửi email đi khi mà đã flashing screen tên trên notify
                ErrorLogging(message);
            }
            catch (Exception ex)
            {
                throw new Exception("Lỗi method hiện thông báo: " + ex.Message);
            }
        }
        private void SendEmail(string error, string caption)
        {
            // Hands caption and message to the parameterless SendEmail through the subject and
            // body fields, which that method reads.
            subject = caption;
            body = error;
            SendEmail();
        }
        private void SendEmail(string error, string caption, string sql1, string sql2)
        {
            subject = caption;
            // The SQL texts go under the message; e.g. error "E", sql1 "S1" and sql2 "S2" give
            // "E", a blank line, "SQL1: S1" and then "SQL2: S2".
            body = error + "\n\nSQL1: " + sql1 + "\nSQL2: " + sql2;
            SendEmail();
        }
        /// <summary>
        /// Sends subject and body to emailTo. The mail server is the appSettings key "SmtpAddress"
        /// of the program's config file, smtpAddress when the key is missing. A failure to send is
        /// written to the log file and does not stop the sync.
        /// </summary>
        private void SendEmail()
        {
            try
            {
                // The using blocks dispose the message and the client whether or not Send throws.
                using (MailMessage mail = new MailMessage(emailFrom, emailTo, subject, body))
                using (SmtpClient smtp = new SmtpClient(System.Configuration.ConfigurationManager.AppSettings["SmtpAddress"] ?? smtpAddress, portNumber))
                {
                    smtp.EnableSsl = enableSSL;
                    smtp.Credentials = new System.Net.NetworkCredential(emailFrom, password);
                    smtp.Send(mail);
                }
            }
            catch (Exception ex)
            {
                // Only the exception is logged; the subject and body of the mail that failed are
                // not written anywhere.
                ErrorLogging(ex);
            }
        }
        /// <summary>
        /// Appends one framed entry to C:\LoiDongBo.txt: a header line, a start line with the
        /// current time, the exception's message and stack trace, and an end line with the time
        /// again. It is static and uses no instance state. File system failures, such as no write
        /// access to the root of C:, are not caught here and reach the caller.
        /// </summary>
        public static void ErrorLogging(Exception ex)
        {
            string path = @"C:\LoiDongBo.txt";
            if (!System.IO.File.Exists(path))
            {
                // Create a file to write to.
                System.IO.File.Create(path).Dispose();
            }
            // Disposing the writer at the end of the using block flushes the lines to the file.
            using (System.IO.StreamWriter w = System.IO.File.AppendText(path))
            {
            
                w.WriteLine("=============Error Logging ===========");
                w.WriteLine("===========Start============= " + DateTime.Now);
                w.WriteLine("Error Message: " + ex.Message);
                w.WriteLine("Stack Trace: " + ex.StackTrace);
                w.WriteLine("===========End============= " + DateTime.Now);
            }
        }
        /// <summary>
        /// Same framing as the overload above with a plain message and no stack trace line; every
        /// message reported through ShowMessageAutoClose is written by this overload.
        /// </summary>
        public static void ErrorLogging(string message)
        {
            string path = @"C:\LoiDongBo.txt";
            if (!System.IO.File.Exists(path))
            {
                // Create a file to write to.
                System.IO.File.Create(path).Dispose();
            }
            using (System.IO.StreamWriter w = System.IO.File.AppendText(path))
            {
                w.WriteLine("=============Error Logging ===========");
                w.WriteLine("===========Start============= " + DateTime.Now);
                w.WriteLine("Error Message: " + message);
                w.WriteLine("===========End============= " + DateTime.Now);
            }
        }
        // Giải quyết tực trạng nảy sinh giữa hai bản ghi mà Mã hang ở cừa hàng này là ID ở cửa hàng kia
        // và ở cừa hàng kia ID ở cừa hàng này là Mã của cửa hàng kia
        private void ResolveConflictMaHang()
        {
            // Works only on the VatTuHangHoa entries already loaded into the two SynInfo tables,
            // so LoadSyninfoToMemory must have run. For an entry whose record is missing on the
            // other side, it looks there for a record with the same Ma and, inside a transaction
            // on the second database, gives that record the first database's ID and moves the
            // references in KhoanMucChungTu and TonKho from the old ID to the new one. Both passes
            // change only the second database. Unlike SynData, an error on any entry ends the
            // whole method as a CustomException.
            SqlConnection cnn1 = new SqlConnection();
            SqlConnection cnn2 = new SqlConnection();
            cnn1.ConnectionString = this.ConnectionString1;
            cnn2.ConnectionString = this.ConnectionString2;
            SqlCommand cmd1 = cnn1.CreateCommand();
            SqlCommand cmd2 = cnn2.CreateCommand();
            string tableName = "", tID = "";
            ChangeType ct = ChangeType.None;
            // Select takes DataTable filter syntax, not SQL, and returns the matching in-memory
            // rows as an array, empty when none match.
            DataRow[] drToTram = _DataTableSynInfo1.Select("TableName = 'VatTuHangHoa'");
            DataRow[] drToTrungTam = _DataTableSynInfo2.Select("TableName = 'VatTuHangHoa'");
            try
            {
                cnn1.Open();
                cnn2.Open();
                /*++++++++++++ TRUNG TAM -> TRAM ++++++++++++*/
                foreach (DataRow dr in drToTram)
                {
                    try
                    {
                        tableName = dr[2].ToString();// Tên bản (bảng) dữ liệu
                        tID = dr[3].ToString();// Trường ID (bản)
                        // Convert.ToInt32 throws on a non-numeric change type, and the catch
                        // blocks below turn that into a CustomException that ends the method.
                        ct = (ChangeType)Convert.ToInt32(dr[4].ToString());// Loại cập nhật insert | update | delete

                        try
                        {
                            SqlDataAdapter dapt = new SqlDataAdapter();
                            DataTable dtt = new DataTable();
                            #region TRƯỜNG HỢP LÀ UPDATE
                            // The entry's type is checked against the second database: an update
                            // whose record is not there is treated as an insert.
                            if (ct == ChangeType.Update)
                            {
                                dtt.Clear();
                                cmd2.Parameters.Clear();
                                cmd2.CommandText = string.Format(@"SELECT * FROM [{0}] WHERE ID = @RecordID", tableName);
                                SetParameter(cmd2, "@RecordID", tID);
                                dapt.SelectCommand = cmd2;
                                dapt.Fill(dtt);
                                if (dtt.Rows.Count == 0)
                                {
                                    ct = ChangeType.Insert;
                                }
                            }
                            #endregion / TRƯỜNG HỢP LÀ UPDATE
                            #region TRƯỜNG HỢP LÀ INSERT
                            // Reached by a genuine insert or by an update turned into one above;
                            // an insert whose record is already on the second database becomes an
                            // update and needs no repair, so nothing more happens for it.
                            if (ct == ChangeType.Insert)
                            {
                                dtt.Clear();
                                cmd2.Parameters.Clear();
                                cmd2.CommandText = string.Format(@"SELECT * FROM [{0}] WHERE ID = @RecordID", tableName);
                                SetParameter(cmd2, "@RecordID", tID);
                                dapt.SelectCommand = cmd2;
                                dapt.Fill(dtt);
                                if (dtt.Rows.Count != 0)
                                {
                                    ct = ChangeType.Update;
                                }
                                else// ==0 TRƯỜNG HỢP INSERT mà tại record chưa tồn tại 
                                {
                                    dtt.Clear();
                                    // The record is read from the first database by the entry's
                                    // ID; Rows[0] throws when it is gone there too, and the error
                                    // ends the method.
                                    cmd1.CommandText = @"SELECT * FROM VatTuHangHoa WHERE ID = @RecordID";// Lấy thông tin hàng hóa gửi xuống trạm
                                    SetParameter(cmd1, "@RecordID", tID);
                                    dapt.SelectCommand = cmd1;
                                    dapt.Fill(dtt);
                                    string ConflictID = dtt.Rows[0]["ID"].ToString();
                                    string ConflictMa = dtt.Rows[0]["Ma"].ToString();
                                    string ConflictTen = dtt.Rows[0]["Ten"].ToString();

                                    dtt.Clear();
                                    // Looks in the second database for the Ma of the first
                                    // database's record; a row found here is the same article
                                    // under a different ID.
                                    cmd2.CommandText = @"SELECT * FROM VatTuHangHoa WHERE Ma = @Ma";// Lấy thông tin hàng hóa tại trạm (tồn tại)
                                    SetParameter(cmd2, "@Ma", ConflictMa);
                                    dapt.SelectCommand = cmd2;
                                    dapt.Fill(dtt);
                                    if (dtt.Rows.Count != 0)// ==0 Xung đột Mã hàng không xãy ra, ==0 QUÁ THẢM HỌA
                                    {
                                        // When no row has that Ma there is nothing to reconcile
                                        // and the entry is left alone.
                                        string TramID = dtt.Rows[0]["ID"].ToString();
                                        string TramMa = dtt.Rows[0]["Ma"].ToString();
                                        // All four updates run in one transaction on the second
                                        // connection, so the new ID, the moved references and the
                                        // SynInfo change commit together; cmd2 must carry the
                                        // transaction because SqlClient refuses a command without
                                        // it on a connection with a pending local transaction.
                                        SqlTransaction tran = cnn2.BeginTransaction();
                                        cmd2.Transaction = tran;
                                        try
                                        {
                                            // Cập nhật lại vật tư hàng hóa
                                            cmd2.CommandText = "UPDATE VatTuHangHoa SET ID = @NewID, Ten = @Ten WHERE Ma = @Ma";
                                            // The row keeps its Ma and takes the first database's
                                            // ID and Ten; e.g. a first-database record with ID 17
                                            // and a second-database row with the same Ma and ID 42
                                            // ends up as ID 17, and the statements below move
                                            // references from 42 to 17.
                                            SetParameter(cmd2, "@NewID", ConflictID);
                                            SetParameter(cmd2, "@Ten", ConflictTen);
                                            SetParameter(cmd2, "@Ma", TramMa);
                                            cmd2.ExecuteNonQuery();
                                            // Cập nhật lại khoản mục chứng từ
                                            cmd2.CommandText = "UPDATE KhoanMucChungTu SET VatTuHangHoa1ID = @NewID WHERE VatTuHangHoa1ID = @OldID";
                                            // @NewID and @Ma are still on cmd2 from the statement
                                            // above, so only @OldID is added; these parameters
                                            // serve the KhoanMucChungTu, TonKho and SynInfo
                                            // statements as well.
                                            SetParameter(cmd2, "@OldID", TramID);
                                            cmd2.ExecuteNonQuery();
                                            // Cập nhật lại Tồn kho
                                            cmd2.CommandText = "UPDATE TonKho SET VatTuHangHoaID = @NewID WHERE VatTuHangHoaID = @OldID";
                                            // Only the text changes; the parameters set above are
                                            // reused.
                                            cmd2.ExecuteNonQuery();
                                            // Cập nhật lại synInfo
                                            cmd2.CommandText = "UPDATE SynInfo SET ChangeType = 2 WHERE RecordID = @NewID";
                                            // Keyed by the new ID, which the record already
                                            // carries after the first statement of the
                                            // transaction.
                                            cmd2.ExecuteNonQuery();
                                            // Đồng ý thay đổi
                                            tran.Commit();
                                        }
                                        catch (SqlException ex)
                                        {
                                            throw new CustomException(CustomException.GetSqlExceptionMessage(ex));
                                        }
                                        catch (Exception ex)
                                        {
                                            if (ex is CustomException) throw ex;
                                            throw new CustomException(ex.Message);
                                        }
                                    }
                                }
                            }
                            #endregion / TRƯỜNG HỢP LÀ INSERT
                        }
                        catch (SqlException ex)
                        {
                            // Each nesting level turns a SqlException into a CustomException built
                            // by GetSqlExceptionMessage and lets a CustomException through, so the
                            // caller receives one CustomException whatever level failed.
                            throw new CustomException(CustomException.GetSqlExceptionMessage(ex));
                        }
                        catch (Exception ex)
                        {
                            if (ex is CustomException) throw ex;
                            throw new CustomException(ex.Message);
                        }
                    }
                    catch (SqlException ex)
                    {
                        throw new CustomException(CustomException.GetSqlExceptionMessage(ex));
                    }
                    catch (Exception ex)
                    {
                        if (ex is CustomException) throw ex;
                        throw new CustomException(ex.Message);
                    }
                }
                /*/++++++++++++ TRUNG TAM -> TRAM ++++++++++++/*/
                /*++++++++++++ TRAM -> TRUNG TAM ++++++++++++*/
                foreach (DataRow dr in drToTrungTam)
                {
                    // Second pass over the entries the second database holds for the first store:
                    // the record is looked for in the first database, and when it is missing
                    // there, the second database's copy is matched by Ma and renumbered to the
                    // first database's ID.
                    try
                    {
                        tableName = dr[2].ToString();// Tên bản (bảng) dữ liệu
                        tID = dr[3].ToString();// Trường ID (bản)
                        ct = (ChangeType)Convert.ToInt32(dr[4].ToString());// Loại cập nhật insert | update | delete
                        try
                        {
                            SqlDataAdapter dapt = new SqlDataAdapter();
                            DataTable dtt = new DataTable();
                            #region TRƯỜNG HỢP LÀ UPDATE
                            if (ct == ChangeType.Update)
                            {
                                cmd1.Parameters.Clear();
                                cmd1.CommandText = string.Format(@"SELECT * FROM [{0}] WHERE ID = @RecordID", tableName);
                                SetParameter(cmd1, "@RecordID", tID);
                                dapt.SelectCommand = cmd1;
                                dapt.Fill(dtt);
                                if (dtt.Rows.Count == 0)
                                {
                                    ct = ChangeType.Insert;
                                }
                            }
                            #endregion / TRƯỜNG HỢP LÀ UPDATE
                            #region TRƯỜNG HỢP LÀ INSERT
                            // Every type except None gets here, so a record found by the update
                            // check above is read again into the same dtt, which then holds two
                            // rows and stays an update; when it was not found, dtt is still empty
                            // and this read decides.
                            if (ct != ChangeType.None)
                            {
                                cmd1.Parameters.Clear();
                                cmd1.CommandText = string.Format(@"SELECT * FROM [{0}] WHERE ID = @RecordID", tableName);
                                SetParameter(cmd1, "@RecordID", tID);
                                dapt.SelectCommand = cmd1;
                                dapt.Fill(dtt);
                                if (dtt.Rows.Count != 0)
                                {
                                    ct = ChangeType.Update;
                                }
                                else// ==0 TRƯỜNG HỢP INSERT mà tại record chưa tồn tại 
                                {
                                    cmd1.Parameters.Clear();
                                    cmd2.Parameters.Clear();
                                    dtt.Clear();
                                    // The record is read from the second database by the entry's
                                    // ID; when it is not a VatTuHangHoa record there, the entry is
                                    // skipped.
                                    cmd2.CommandText = @"SELECT * FROM VatTuHangHoa WHERE ID = @RecordID ";
                                    SetParameter(cmd2, "@RecordID", tID);
                                    dapt.SelectCommand = cmd2;
                                    dapt.Fill(dtt);
                                    if (dtt.Rows.Count > 0)// Bản ghi là VatTuHangHoa 
                                    {
                                        string ConflictMa = dtt.Rows[0]["Ma"].ToString();

                                        dtt.Clear();
                                        cmd1.CommandText = @"SELECT * FROM VatTuHangHoa WHERE Ma = @Ma ";// Lấy thông tin hàng hóa gửi xuống trạm
                                        SetParameter(cmd1, "@Ma", ConflictMa);
                                        dapt.SelectCommand = cmd1;
                                        dapt.Fill(dtt);
                                        // Rows[0] throws when the first database has no record
                                        // with this Ma, and the error ends the method.
                                        string ConflictID = dtt.Rows[0]["ID"].ToString();
                                        string ConflictMa2 = dtt.Rows[0]["Ma"].ToString();

                                        dtt.Clear();
                                        cmd2.CommandText = @"SELECT * FROM VatTuHangHoa WHERE Ma = @Ma";// Lấy thông tin hàng hóa tại trạm (tồn tại)
                                        // The second database is searched by the Ma that came back
                                        // from the first database, which finds the row read above
                                        // when both codes agree.
                                        SetParameter(cmd2, "@Ma", ConflictMa2);
                                        dapt.SelectCommand = cmd2;
                                        dapt.Fill(dtt);
                                        if (dtt.Rows.Count != 0)// ==0 Xung đột Mã hàng không xãy ra, ==0 QUÁ THẢM HỌA
                                        {
                                            string TramID = dtt.Rows[0]["ID"].ToString();
                                            string TramMa = dtt.Rows[0]["Ma"].ToString();
                                            SqlTransaction tran = cnn2.BeginTransaction();
                                            cmd2.Transaction = tran;
                                            try
                                            {
                                                // Cập nhật lại vật tư hàng hóa
                                                cmd2.CommandText = "UPDATE VatTuHangHoa SET ID = @NewID WHERE Ma = @Ma";
                                                // Only the ID changes here; unlike the first pass,
                                                // Ten keeps the second database's value.
                                                SetParameter(cmd2, "@NewID", ConflictID);
                                                SetParameter(cmd2, "@Ma", TramMa);
                                                cmd2.ExecuteNonQuery();
                                                // Cập nhật lại khoản mục chứng từ
                                                cmd2.CommandText = "UPDATE KhoanMucChungTu SET VatTuHangHoa1ID = @NewID WHERE VatTuHangHoa1ID = @OldID";
                                                SetParameter(cmd2, "@OldID", TramID);
                                                cmd2.ExecuteNonQuery();
                                                // Cập nhật lại Tồn kho
                                                cmd2.CommandText = "UPDATE TonKho SET VatTuHangHoaID = @NewID  WHERE VatTuHangHoaID = @OldID";
                                                cmd2.ExecuteNonQuery();
                                                // Cập nhật lại SynInfo 1
                                                cmd2.CommandText = "UPDATE SynInfo SET ChangeType = 2 WHERE RecordID = @OldID";
                                                // Order matters: this update still finds the SynInfo
                                                // rows under the old ID, and only the next statement
                                                // renames their RecordID to the new one; swapped,
                                                // this statement would match nothing.
                                                cmd2.ExecuteNonQuery();
                                                // Cập nhật lại SynInfo 2
                                                cmd2.CommandText = "UPDATE SynInfo SET RecordID = @NewID WHERE RecordID = @OldID";
                                                cmd2.ExecuteNonQuery();
                                                // Đồng ý thay đổi
                                                tran.Commit();
                                            }
                                            catch (SqlException ex)
                                            {
                                                throw new CustomException(CustomException.GetSqlExceptionMessage(ex));
                                            }
                                            catch (Exception ex)
                                            {
                                                if (ex is CustomException) throw ex;
                                                throw new CustomException(ex.Message);
                                            }
                                        }
                                    }
                                }
                            }
                            #endregion / TRƯỜNG HỢP LÀ INSERT
                        }
                        catch (SqlException ex)
                        {
                            throw new CustomException(CustomException.GetSqlExceptionMessage(ex));
                        }
                        catch (Exception ex)
                        {
                            if (ex is CustomException) throw ex;
                            throw new CustomException(ex.Message);
                        }
                    }
                    catch (SqlException ex)
                    {
                        throw new CustomException(CustomException.GetSqlExceptionMessage(ex));
                    }
                    catch (Exception ex)
                    {
                        if (ex is CustomException) throw ex;
                        throw new CustomException(ex.Message);
                    }
                }
                /*/++++++++++++ TRAM -> TRUNG TAM ++++++++++++/*/
            }
            catch (SqlException ex)
            {
                throw new CustomException(CustomException.GetSqlExceptionMessage(ex));
            }
            catch (Exception ex)
            {
                if (ex is CustomException) throw ex;
                throw new CustomException(ex.Message);
            }
            finally
            {
                // Both connections are closed on every exit, including the first exception.
                cnn1.Close();
                cnn2.Close();
            }
        }
        // Hàm này với mục đích làm sạch syninfo khi mà chức năng sửa xóa không đồng bộ đc (nếu data sử lý chuẩn thì nó không bao giờ có trường hợp của method này)
        private void DelDataOrphansInSynInfo()
        {
            // For each loaded SynInfo entry it reads the record from both databases into one
            // DataTable; only when neither database has it is the entry deleted, from the first
            // database for _DataTableSynInfo1 entries and from the second for _DataTableSynInfo2
            // entries. ChungTu and KhoanMucChungTu are looked up by the column named after the
            // table plus ID, every other table by ID. The in-memory tables stay as they are, and
            // the first error ends the method as a CustomException.
            SqlConnection cnn1 = new SqlConnection();
            SqlConnection cnn2 = new SqlConnection();
            cnn1.ConnectionString = this.ConnectionString1;
            cnn2.ConnectionString = this.ConnectionString2;
            SqlCommand cmd1 = cnn1.CreateCommand();
            SqlCommand cmd2 = cnn2.CreateCommand();
            int i = -1;
            string tableName = "", tableKey = "", recordID = "";
            try
            {
                cnn1.Open();
                cnn2.Open();

                #region //XỬ LÝ DỮ LIỆU MỒ CÔI - ĐẸP LẮM RỒI, NẾU CÓ BÚG THÌ THÊU VỚI (*)

                i = 0;
                while (_DataTableSynInfo1.Rows.Count > i)
                {
                    DataRow dr = _DataTableSynInfo1.Rows[i]; i++;
                    tableName = dr[2].ToString();
                    // e.g. tableName "ChungTu" gives tableKey "ChungTuID".
                    tableKey = tableName + "ID";
                    recordID = dr[3].ToString();
                    DataTable dtt = new DataTable();
                    try
                    {
                        if (tableName == "ChungTu" || tableName == "KhoanMucChungTu")
                        {
                            // Nếu chưa ở local
                            cmd1.CommandText = string.Format("SELECT * FROM [{0}] WHERE {1} = @RecordID", tableName, tableKey);            
                        }
                        else
                        {
                            // Nếu chưa ở local
                            cmd1.CommandText = string.Format("SELECT * FROM [{0}] WHERE ID = @RecordID", tableName);
                        }
                        SetParameter(cmd1, "@RecordID", recordID);
                        _DataAdapter.SelectCommand = cmd1;
                        _DataAdapter.Fill(dtt);

                        if (tableName == "ChungTu" || tableName == "KhoanMucChungTu")
                        {
                            // Nếu chưa ở local
                            cmd2.CommandText = string.Format("SELECT * FROM [{0}] WHERE {1} = @RecordID", tableName, tableKey);            
                        }
                        else
                        {
                            // Nếu chưa ở local
                            cmd2.CommandText = string.Format("SELECT * FROM [{0}] WHERE ID = @RecordID", tableName);
                        }
                        SetParameter(cmd2, "@RecordID", recordID);
                            _DataAdapter.SelectCommand = cmd2;                     
                            // Both fills go into the same dtt, so its row count is the total from
                            // both databases: 1 + 0 keeps the entry, 0 + 0 removes it.
                            _DataAdapter.Fill(dtt);

                        if (dtt.Rows.Count == 0)
                        {
                            // Không có phải thao tác xóa
                            cmd1.CommandText = "DELETE FROM SynInfo WHERE RecordID = @RecordID";
                            // Runs with @RecordID still set from the select and matches SynInfo
                            // rows by RecordID alone, whatever their StoreID or TableName.
                            cmd1.ExecuteNonQuery();
                        }
                    } 
                    catch (SqlException ex)
                    {
                        throw new CustomException(CustomException.GetSqlExceptionMessage(ex));
                    }
                    catch (Exception ex)
                    {
                        if (ex is CustomException) throw ex;
                        _ErrorMessage = "Lỗi xóa dữ liệu mồ côi tại CSDL Trung tâm: " + ex.Message;
                        throw new CustomException(_ErrorMessage);
                    }
                }

                // Postion back to first record
                i = 0;
                while (_DataTableSynInfo2.Rows.Count > i)
                {
                    DataRow dr = _DataTableSynInfo2.Rows[i]; i++;
                    tableName = dr[2].ToString();
                    tableKey = tableName + "ID";
                    recordID = dr[3].ToString();
                    DataTable dtt = new DataTable();
                    try
                    {
                        if (tableName == "ChungTu" || tableName == "KhoanMucChungTu")
                        {
                            // Nếu chưa ở local
                            cmd1.CommandText = string.Format("SELECT * FROM [{0}] WHERE {1} = @RecordID", tableName, tableKey);            
                        }
                        else
                        {
                            // Nếu chưa ở local
                            cmd1.CommandText = string.Format("SELECT * FROM [{0}] WHERE ID = @RecordID", tableName);
                        }
                        SetParameter(cmd1, "@RecordID", recordID);
                        _DataAdapter.SelectCommand = cmd1;
                        _DataAdapter.Fill(dtt);

                        if (tableName == "ChungTu" || tableName == "KhoanMucChungTu")
                        {
                            // Nếu chưa ở local
                            cmd2.CommandText = string.Format("SELECT * FROM [{0}] WHERE {1} = @RecordID", tableName, tableKey);            
                        }
                        else
                        {
                            // Nếu chưa ở local
                            cmd2.CommandText = string.Format("SELECT * FROM [{0}] WHERE ID = @RecordID", tableName);
                        }
                        SetParameter(cmd2, "@RecordID", recordID);
                        _DataAdapter.SelectCommand = cmd2;
                        _DataAdapter.Fill(dtt);

                        if (dtt.Rows.Count == 0)
                        {
                            // Không có phải thao tác xóa
                            cmd2.CommandText = "DELETE FROM SynInfo WHERE RecordID = @RecordID";
                            // Same delete for the second database's entries, issued on cmd2
                            // against that database.
                            cmd2.ExecuteNonQuery();
                        }
                    }
                    catch (SqlException ex)
                    {
                        throw new CustomException(CustomException.GetSqlExceptionMessage(ex));
                    }
                    catch (Exception ex)
                    {
                        if (ex is CustomException) throw ex;
                        _ErrorMessage = "Lỗi xóa dữ liệu mồ côi tại CSDL Trạm: " + ex.Message;
                        throw new CustomException(_ErrorMessage);
                    }
                }

            }
            catch (SqlException ex)
            {
                throw new CustomException(CustomException.GetSqlExceptionMessage(ex));
            }
            catch (Exception ex)
            {
                if (ex is CustomException) throw ex;
                throw new CustomException(ex.Message);
            }
            finally
            {
                cnn1.Close();
                cnn2.Close();
            }
            #endregion
        }
        // <summary>
        // Truyền vào bảng toàn bộ dữ liệu của một đối tương để lấy danh sách cột và dữ liệu theo từng cột để đồng bộ
        // </summary>
        // <param name="listOfColumns"></param>
        // <param name="values"></param>
        // <param name="cmd"></param>
        // <param name="dtTableSource"></param>
        private void GetListOfColumnsForInsert(out string listOfColumns, out string values, SqlCommand cmd, DataTable dtTableSource)
        {
            // Builds the column list and the matching parameter list for an INSERT from the
            // columns of dtTableSource, taking every value from its first row, which therefore
            // must exist. For columns ID, Ma and Ten the outputs are "[ID], [Ma], [Ten]" and "@ID,
            // @Ma, @Ten", with three parameters added to cmd. Parameters already on cmd are
            // cleared first, so a caller needing another parameter afterwards has to set it again.
            cmd.Parameters.Clear();
            values = "";
            listOfColumns = "";
            try
            {                
                foreach (DataColumn dc in dtTableSource.Columns)
                {
                    if (dc.ColumnName != "")
                    {
                        values += "@" + dc.ColumnName + ", ";
                        listOfColumns += "[" + dc.ColumnName + "], ";
                        // The value goes in as stored, so a DBNull in the source row is sent as
                        // SQL NULL.
                        cmd.Parameters.AddWithValue("@" + dc.ColumnName, dtTableSource.Rows[0][dc.ColumnName]);
                    }
                }
                // Cuts the trailing ", " left by the loop; a table with no columns leaves both
                // strings empty.
                if (values.EndsWith(", ")) values = values.Substring(0, values.Length - 2);
                if (listOfColumns.EndsWith(", ")) listOfColumns = listOfColumns.Substring(0, listOfColumns.Length - 2);
            }
            catch (SqlException ex)
            {
                throw new CustomException(CustomException.GetSqlExceptionMessage(ex));
            }
            catch (Exception ex)
            {
                if (ex is CustomException) throw ex;
                throw new CustomException(ex.Message);
            }
        }
        // <summary>
        // Truyền vào dữ liệu sum của một đối tương để lấy danh sách cột và dữ liệu theo từng cột để đồng bộ
        // </summary>
        // <param name="updateQuery"></param>
        // <param name="cmd"></param>
        // <param name="dtTableSource"></param>
        private void GetListOfColumnsForUpdate(out string updateQuery, SqlCommand cmd, DataTable dtTableSource)
        {
            // Builds the SET list for an UPDATE from every column except ID, with values from the
            // first row; e.g. columns ID, Ma and Ten give "[Ma] = @Ma, [Ten] = @Ten". The WHERE
            // clause comes from the caller, which sets its key parameter after this method has
            // cleared cmd's parameters.
            cmd.Parameters.Clear();
            updateQuery = "";
            try
            {
                foreach (DataColumn dc in dtTableSource.Columns)
                {
                    // Nếu là cột ID thì không Udpate, lí do khi mà SqlDataAdapter.Update() hoạt động, nếu thực hiện Update cột ID sẽ bị trùng. 
                    // Cái này rất quan trọng và cần thiết cho việc fix lỗi đồng bộ xung đột ID
                    if (dc.ColumnName != "" && dc.ColumnName != "ID")
                    {
                        updateQuery += string.Format("[{0}] = @{0}, ", dc.ColumnName);
                        cmd.Parameters.AddWithValue(dc.ColumnName, dtTableSource.Rows[0][dc.ColumnName]);
                    }
                }
                if (updateQuery.EndsWith(", ")) updateQuery = updateQuery.Substring(0, updateQuery.Length - 2);
            }
            catch (SqlException ex)
            {
                throw new CustomException(CustomException.GetSqlExceptionMessage(ex));
            }
            catch (Exception ex)
            {
                if (ex is CustomException) throw ex;
                throw new CustomException(ex.Message);
            }
        }
        // Gán giá trị cho tham số của lệnh, thêm mới nếu lệnh chưa có tham số đó
        private static void SetParameter(SqlCommand cmd, string name, object value)
        {
            // Parameters stay on a command when its CommandText changes, so a name set for an
            // earlier statement gets its value replaced here instead of a second parameter of the
            // same name being added; parameters the current text does not use are still sent
            // along.
            if (cmd.Parameters.Contains(name))
                cmd.Parameters[name].Value = value;
            else
                cmd.Parameters.AddWithValue(name, value);
        }
        // <summary>
        // Hàm viết riêng trường hợp với bảng là multifildkey (nó có tận 1 2 3 cái khóa nên no rất khó update)
        // </summary>
        // <param name="tableName"></param>
        // <param name="dtTableSource"></param>
        // <param name="recordID"></param>
        // <param name="storeID"></param>
        // <param name="cmd1"></param>
        // <param name="cmd2"></param>
        // <param name="isTrungTamDenTram"></param>
        private void DeleteAndReInsertRecordInTableMultiFieldIsKeys(string tableName, DataTable dtTableSource, string recordID, string storeID, SqlCommand cmd1, SqlCommand cmd2, bool isTrungTamDenTram)
        {
            // Copies a record of a table keyed by several columns by deleting the target row with
            // the source row's key values and inserting the source row again. isTrungTamDenTram
            // true writes through cmd2 and then deletes the SynInfo entry through cmd1; false does
            // the reverse. Only the twelve tables named in the switch get a delete statement, and
            // for any other name query stays empty. The switch reads Rows[0], so an empty
            // dtTableSource fails there as a CustomException before anything is deleted.
            string query = "";
            object[] keyValues = new object[0];
            // Xóa query
            try
            {
                switch (tableName)
                {
                    case "TonKho":
                        // A TonKho row is found by ThoiDiemKhoaSoID, KhoID and VatTuHangHoaID,
                        // which the loop below binds to @Key0, @Key1 and @Key2 in that order.
                        query = "DELETE FROM TonKho WHERE ThoiDiemKhoaSoID = @Key0 AND KhoID = @Key1 AND VatTuHangHoaID = @Key2";
                        keyValues = new object[] { dtTableSource.Rows[0]["ThoiDiemKhoaSoID"], dtTableSource.Rows[0]["KhoID"], dtTableSource.Rows[0]["VatTuHangHoaID"] };
                        break;
                    case "SoDuTaiKhoan":
                        query = "DELETE FROM SoDuTaiKhoan WHERE ThoiDiemKhoaSoID = @Key0 AND TaiKhoanID = @Key1";
                        keyValues = new object[] { dtTableSource.Rows[0]["ThoiDiemKhoaSoID"], dtTableSource.Rows[0]["TaiKhoanID"] };
                        break;
                    case "SoDuTheoDoiTuong":
                        query = "DELETE FROM SoDuTheoDoiTuong WHERE ThoiDiemKhoaSoID = @Key0 AND TaiKhoanID = @Key1 AND DoiTuongNghiepVuID = @Key2";
                        keyValues = new object[] { dtTableSource.Rows[0]["ThoiDiemKhoaSoID"], dtTableSource.Rows[0]["TaiKhoanID"], dtTableSource.Rows[0]["DoiTuongNghiepVuID"] };
                        break;
                    case "GhiNo":
                        query = "DELETE FROM GhiNo WHERE ButToanID = @Key0 AND TaiKhoanID = @Key1";
                        keyValues = new object[] { dtTableSource.Rows[0]["ButToanID"], dtTableSource.Rows[0]["TaiKhoanID"] };
                        break;
                    case "GhiCo":
                        query = "DELETE FROM GhiCo WHERE ButToanID = @Key0 AND TaiKhoanID = @Key1";
                        keyValues = new object[] { dtTableSource.Rows[0]["ButToanID"], dtTableSource.Rows[0]["TaiKhoanID"] };
                        break;
                    case "GiaoDienFormDanhSachChungTu":
                        query = "DELETE FROM GiaoDienFormDanhSachChungTu WHERE LoaiChungTuID = @Key0 AND ColumnID = @Key1";
                        keyValues = new object[] { dtTableSource.Rows[0]["LoaiChungTuID"], dtTableSource.Rows[0]["ColumnID"] };
                        break;
                    case "GiaoDienNhapChungTu":
                        query = "DELETE FROM GiaoDienNhapChungTu WHERE LoaiChungTuID = @Key0 AND ColumnID = @Key1";
                        keyValues = new object[] { dtTableSource.Rows[0]["LoaiChungTuID"], dtTableSource.Rows[0]["ColumnID"] };
                        break;
                    case "User_Role":
                        query = "DELETE FROM User_Role WHERE UserID = @Key0 AND RoleID = @Key1";
                        keyValues = new object[] { dtTableSource.Rows[0]["UserID"], dtTableSource.Rows[0]["RoleID"] };
                        break;
                    case "Role_Function":
                        query = "DELETE FROM Role_Function WHERE RoleID = @Key0 AND FunctionID = @Key1";
                        keyValues = new object[] { dtTableSource.Rows[0]["RoleID"], dtTableSource.Rows[0]["FunctionID"] };
                        break;
                    case "ChiTietKhuyenMaiTheoThoiGian":
                        query = "DELETE FROM ChiTietKhuyenMaiTheoThoiGian WHERE ChuongTrinhKhuyenMaiID = @Key0 AND VatTuHangHoaID = @Key1";
                        keyValues = new object[] { dtTableSource.Rows[0]["ChuongTrinhKhuyenMaiID"], dtTableSource.Rows[0]["VatTuHangHoaID"] };
                        break;
                    case "ChiTietKhuyenMaiTheoTongTienTichLuy":
                        query = "DELETE FROM ChiTietKhuyenMaiTheoTongTienTichLuy WHERE ChuongTrinhKhuyenMaiID = @Key0 AND TongTienTu = @Key1 AND TongTienDen = @Key2";
                        keyValues = new object[] { dtTableSource.Rows[0]["ChuongTrinhKhuyenMaiID"], dtTableSource.Rows[0]["TongTienTu"], dtTableSource.Rows[0]["TongTienDen"] };
                        break;
                    case "DoiTuongKhuyenMai":
                        query = "DELETE FROM DoiTuongKhuyenMai WHERE ChuongTrinhKhuyenMaiID = @Key0 AND DoiTuongNghiepVuID = @Key1";
                        keyValues = new object[] { dtTableSource.Rows[0]["ChuongTrinhKhuyenMaiID"], dtTableSource.Rows[0]["DoiTuongNghiepVuID"] };
                        break;
                }
            }
            catch (SqlException ex)
            {
                throw new CustomException(CustomException.GetSqlExceptionMessage(ex));
            }
            catch (Exception ex)
            {
                if (ex is CustomException) throw ex;
                throw new CustomException(ex.Message);
            }
            string values, listOfColumns;
            if (isTrungTamDenTram)
            {
                cmd2.CommandText = query;
                cmd2.Parameters.Clear();
                // Adds @Key0, @Key1 and so on in the order of keyValues, matching the names
                // written into query.
                for (int k = 0; k < keyValues.Length; k++) cmd2.Parameters.AddWithValue("@Key" + k, keyValues[k]);
                // The delete runs outside the try below, so its SqlException reaches the caller
                // unconverted.
                cmd2.ExecuteNonQuery();
                values = ""; listOfColumns = "";
                try
                {
                    if (dtTableSource.Rows.Count > 0)
                    {
                        GetListOfColumnsForInsert(out listOfColumns, out values, cmd2, dtTableSource);
                        cmd2.CommandText = string.Format(@"INSERT INTO {0}({1}) VALUES ({2})", tableName,
                                                                                                listOfColumns, values);
                        cmd2.ExecuteNonQuery();
                    }
                    // The SynInfo entry is removed by RecordID and StoreID on the source side only
                    // after the insert has run, so a failed insert leaves it pending.
                    cmd1.CommandText = "DELETE FROM SynInfo WHERE RecordID = @SynRecordID AND StoreID = @SynStoreID";
                    SetParameter(cmd1, "@SynRecordID", recordID);
                    SetParameter(cmd1, "@SynStoreID", storeID);
                    cmd1.ExecuteNonQuery();

                }
                catch (SqlException ex)
                {
                    throw new CustomException(CustomException.GetSqlExceptionMessage(ex));
                }
                catch (Exception ex)
                {
                    if (ex is CustomException) throw ex;
                    throw new CustomException(ex.Message);
                }
            }
            else
            {
                // Same steps with the two databases swapped.
                cmd1.CommandText = query;
                cmd1.Parameters.Clear();
                for (int k = 0; k < keyValues.Length; k++) cmd1.Parameters.AddWithValue("@Key" + k, keyValues[k]);
                cmd1.ExecuteNonQuery();
                values = ""; listOfColumns = "";
                try
                {
                    if (dtTableSource.Rows.Count > 0)
                    {
                        GetListOfColumnsForInsert(out listOfColumns, out values, cmd1, dtTableSource);
                        cmd1.CommandText = string.Format(@"INSERT INTO {0}({1}) VALUES ({2})", tableName,
                                                                                                listOfColumns, values);
                        cmd1.ExecuteNonQuery();
                    }
                    cmd2.CommandText = "DELETE FROM SynInfo WHERE RecordID = @SynRecordID AND StoreID = @SynStoreID";
                    SetParameter(cmd2, "@SynRecordID", recordID);
                    SetParameter(cmd2, "@SynStoreID", storeID);
                    cmd2.ExecuteNonQuery();

                }
                catch (SqlException ex)
                {
                    throw new CustomException(CustomException.GetSqlExceptionMessage(ex));
                }
                catch (Exception ex)
                {
                    if (ex is CustomException) throw ex;
                    throw new CustomException(ex.Message);
                }
            }
        }
        /// <summary>
        /// One sync pass. It opens both databases, loads the pending SynInfo entries (all of them,
        /// or a block of up to 100 per half of the query), and for the directions ChieuDongBo
        /// allows replays each entry of the first database onto the second and each entry of the
        /// second onto the first. An entry leaves its SynInfo table only after its copy is written.
        /// An error on one entry is reported and the loop moves on; an error outside the loops ends
        /// the pass and is reported the same way. In block mode the pass calls itself again while
        /// it still removes entries.
        /// </summary>
        public void SynData()
        {
            #region // XÂY DỰNG CHUỖI KẾT NỐI & BIẾN

            SqlConnection cnn1 = new SqlConnection();
            SqlConnection cnn2 = new SqlConnection();
            try
            {
                // Setting ConnectionString parses it, so an ill-formed string from the settings
                // fails here, outside the main try, and leaves the method as an exception to the
                // caller.
                cnn1.ConnectionString = ConnectionString1;
                cnn2.ConnectionString = ConnectionString2;
            }
            catch (SqlException ex)
            {
                throw new CustomException(CustomException.GetSqlExceptionMessage(ex));
            }
            catch (Exception ex)
            {
                if (ex is CustomException) throw ex;
                _ErrorMessage = string.Format("Lỗi chuỗi kết nối: {0}", ex.Message);
                throw new Exception(_ErrorMessage);
            }
            // done and done2 count the entries handled in each direction and removed counts the
            // SynInfo rows actually deleted; i is 0 here, so the if below always holds.
            int i = 0, recordCount = 0, recordCount1 = 0, recordCount2 = 0, done = 0, done2 = 0, removed = 0;
            #endregion
            // Kiểm tra phiên đồng bộ có dữ liệu cần đồng bộ hay không, vì đôi khi chỉ là picking vị trí xem con gì thì nó đồng bộ thiếu data nên nó vẫn xuống đây
            if (i >= 0)
            {
                try
                {
                    #region // XÂY DỰNG THAM SỐ
                    #region //I. KHAI BÁO
                    // I.1 Lệnh, Adapter, DataReader
                    SqlCommand cmd1, cmd2;
                    SqlDataReader dr1 = null;
                    // I.2
                    string tableName = "", storeID = "", tableKey = "", sRecordID = "";
                    ChangeType changeType = ChangeType.None;
                    // Read once, so the whole pass uses one direction.
                    ChieuDongBo chieuDongBo = LocalSettings.HeThong.ChieuDongBo;
                    #endregion
                    #region //II. CẤU HÌNH

                        // Mở kết nối
                        try
                        {
                            // Each Open has its own message, so the report names the database that
                            // could not be reached; the SqlException's own text is not kept.
                            cnn1.Open();
                        }
                        catch (Exception)
                        {
                            throw new Exception("Lỗi kết nối đến CSDL Trung tâm");
                        }
                        try
                        {
                            cnn2.Open();
                        }
                        catch (Exception)
                        {
                            throw new Exception("Lỗi kết nối đến CSDL Trạm");
                        }

                        // Load những thông tin cần đồng bộ vào Memory
                        if (LocalSettings.HeThong.KieuDongBo == KieuDongBo.DongBoToanBo)
                        {
                            // When KieuDongBo is neither value nothing is loaded; the tables were
                            // emptied at the end of the last pass, so the count below is 0 and the
                            // pass ends.
                            LoadSyninfoToMemory();
                        }
                        else if (LocalSettings.HeThong.KieuDongBo == KieuDongBo.DongBoTheoBlock)
                        {
                            LoadSyninfoToMemory(100);
                        }
                        recordCount1 = _DataTableSynInfo1.Rows.Count;
                        recordCount2 = _DataTableSynInfo2.Rows.Count;
                        // e.g. 130 entries from the first database and 45 from the second give
                        // recordCount 175, which the final message compares with done + done2.
                        recordCount = recordCount1 + recordCount2;

                        //II.1>>> Chuẩn bị công cụ
                        cmd1 = cnn1.CreateCommand();
                        cmd2 = cnn2.CreateCommand();
                        // Thong bao
                        if (recordCount == 0)
                        {
                            ShowMessageAutoClose("Không có bản ghi cần đồng bộ!", "Chương trình đồng bộ", 3500U, false, false);
                            // return still runs the finally at the end, which empties the tables
                            // and closes both connections; LastUpdate is not moved on this path.
                            return;
                        }
                    #endregion
                    #endregion
                    #region //III. XỬ LÝ ĐỒNG BỘ THUẬN CHIỀU TRUNG TÂM->TRẠM
                        if (chieuDongBo == ChieuDongBo.HaiChieu || chieuDongBo == ChieuDongBo.TrungTamDenTram)
                        {
                            #region // BẮT ĐẦU TỪ TRUNG TÂM 
                            //-- 1.2. Đưa vào dataTable
                            // Push first
                            done = 0; i = 0;
                            // In one-way mode an empty first list ends the pass with the same
                            // notice; in two-way mode the loop simply does nothing and the second
                            // direction still runs.
                            if (recordCount1 <= 0 && chieuDongBo == ChieuDongBo.TrungTamDenTram)
                            {
                                ShowMessageAutoClose("Không có bản ghi cần đồng bộ!", "Chương trình đồng bộ", 3500U, false, false);
                                return;
                            }

                            // Rows are visited by index and nothing removes them from the table
                            // during the loop, so each loaded entry is handled once.
                            while (_DataTableSynInfo1.Rows.Count > i)
                            {
                                DataRow drSynInfo1 = _DataTableSynInfo1.Rows[i]; i++;
                                try
                                {
                                    storeID = drSynInfo1[1].ToString();// Mã cửa hàng
                                    tableName = drSynInfo1[2].ToString();// Tên bản (bảng) dữ liệu
                                    // e.g. ChungTu gives ChungTuID; only ChungTu and
                                    // KhoanMucChungTu are matched on that column below, every
                                    // other table on ID.
                                    tableKey = tableName + "ID";// Tên trường ID (bản)
                                    sRecordID = drSynInfo1[3].ToString();// Trường ID (bản)
                                    changeType = (ChangeType)Convert.ToInt32(drSynInfo1[4].ToString());// Loại cập nhật insert | update | delete

                                    // Mở kết nối
                                    if (!(cnn1.State == ConnectionState.Open)) cnn1.Open();
                                    if (!(cnn2.State == ConnectionState.Open)) cnn2.Open();

                                    SqlDataAdapter dapt = new SqlDataAdapter();
                                    DataTable dtt = new DataTable();

                                    #region TRƯỜNG HỢP LÀ UPDATE
                                    // The change type recorded on the source is corrected against
                                    // the target, the second database: an insert whose record
                                    // already exists there becomes an update, and below an update
                                    // whose record is missing there becomes an insert. Delete
                                    // entries pass both checks unchanged.
                                    if (changeType == ChangeType.Insert)
                                    {
                                        dtt.Clear();
                                        cmd2.Parameters.Clear();
                                        if (tableName == "ChungTu" || tableName == "KhoanMucChungTu")
                                        {
                                            cmd2.CommandText = string.Format(@"SELECT * FROM [{0}] WHERE {1} = @SynRecordID", tableName, tableKey);  
                                        }
                                        else
                                        {
                                            cmd2.CommandText = string.Format(@"SELECT * FROM [{0}] WHERE ID = @SynRecordID", tableName);
                                        }
                                        SetParameter(cmd2, "@SynRecordID", sRecordID);
                                        dapt.SelectCommand = cmd2;
                                        dapt.Fill(dtt);
                                        if (dtt.Rows.Count != 0)
                                        {
                                            changeType = ChangeType.Update;
                                        }
                                    }
                                    #endregion / TRƯỜNG HỢP LÀ UPDATE
                                    #region TRƯỜNG HỢP LÀ INSERT
                                    // An insert just turned into an update passes this check too
                                    // and stays an update, because its row was just found.
                                    if (changeType == ChangeType.Update)
                                    {
                                        dtt.Clear();
                                        cmd2.Parameters.Clear();
                                        if (tableName == "ChungTu" || tableName == "KhoanMucChungTu")
                                        {
                                            cmd2.CommandText = string.Format(@"SELECT * FROM [{0}] WHERE {1} = @SynRecordID", tableName, tableKey);
                                        }
                                        else
                                        {
                                            cmd2.CommandText = string.Format(@"SELECT * FROM [{0}] WHERE ID = @SynRecordID", tableName);
                                        }
                                        SetParameter(cmd2, "@SynRecordID", sRecordID);
                                        dapt.SelectCommand = cmd2;
                                        dapt.Fill(dtt);
                                        if (dtt.Rows.Count == 0)
                                        {
                                            changeType = ChangeType.Insert;
                                        }
                                    }
                                    #endregion / TRƯỜNG HỢP LÀ INSERT

                                    // Lấy dữ liệu của bản ghi đó ở CSDL Trung Tâm
                                    if (tableName == "ChungTu" || tableName == "KhoanMucChungTu")
                                    {
                                        cmd1.CommandText = string.Format(@"SELECT * FROM [{0}] WHERE {1} = @SynRecordID", tableName, tableKey);
                                    }
                                    else
                                    {
                                        cmd1.CommandText = string.Format(@"SELECT * FROM [{0}] WHERE ID = @SynRecordID", tableName);
                                    }
                                    SetParameter(cmd1, "@SynRecordID", sRecordID);
                                    // The source row comes from the first database into dt; an
                                    // empty dt means the record no longer exists there.
                                    _DataAdapter.SelectCommand = cmd1;
                                    DataTable dt = new DataTable();
                                    _DataAdapter.Fill(dt);

                                    // Clear paramaters
                                    cmd2.Parameters.Clear();

                                    // Only Insert, Update and Delete have a case; an entry of any
                                    // other type is neither written nor removed and is not counted
                                    // in done.
                                    switch (changeType)
                                    {
                                        #region TRƯỜNG HỢP LÀ INSERT
                                        case ChangeType.Insert:
                                            string values = "", listOfColumns = "";
                                            try
                                            {
                                                if (dt.Rows.Count > 0)
                                                {
                                                    // Builds "INSERT INTO [table]([col1], ...) VALUES
                                                    // (@col1, ...)" with one parameter per column of the
                                                    // source row, ID included, so the record keeps the
                                                    // same key on both sides.
                                                    GetListOfColumnsForInsert(out listOfColumns, out values, cmd2, dt);
                                                    cmd2.CommandText = string.Format(@"INSERT INTO [{0}]({1}) VALUES ({2})", tableName, listOfColumns, values);
                                                    cmd2.ExecuteNonQuery();
                                                    if (tableName == "ChungTu" || tableName == "KhoanMucChungTu")
                                                    {
                                                        cmd2.CommandText = string.Format(@"SELECT * FROM [{0}] WHERE {1} = @SynRecordID", tableName, tableKey);
                                                    }
                                                    else
                                                    {
                                                        cmd2.CommandText = string.Format(@"SELECT * FROM [{0}] WHERE ID = @SynRecordID", tableName);
                                                    }
                                                    SetParameter(cmd2, "@SynRecordID", sRecordID);
                                                    // The inserted row is read back from the second
                                                    // database before the entry is removed; the reader
                                                    // holds cnn2 until the finally closes it, while the
                                                    // SynInfo delete runs on cnn1 and so is not held up
                                                    // by the open reader.
                                                    dr1 = cmd2.ExecuteReader();
                                                    if (dr1.Read())
                                                    {
                                                        cmd1.CommandText = @"DELETE FROM SynInfo WHERE RecordID = @SynRecordID AND StoreID = @SynStoreID";
                                                        SetParameter(cmd1, "@SynRecordID", sRecordID);
                                                        SetParameter(cmd1, "@SynStoreID", storeID);
                                                        // ExecuteNonQuery returns the number of SynInfo rows
                                                        // deleted; removed decides in block mode whether
                                                        // another pass follows.
                                                        removed += cmd1.ExecuteNonQuery();
                                                    }
                                                }
                                                // done is counted even when the source row was
                                                // missing and nothing was written; that entry stays
                                                // in SynInfo.
                                                done++;
                                            }
                                            catch (SqlException ex)
                                            {
                                                // The CustomException carries the text of both
                                                // commands at the moment of failure; the catch at
                                                // the end of the entry passes them on to the mail.
                                                throw new CustomException(CustomException.GetSqlExceptionMessage(ex), cmd1.CommandText, cmd2.CommandText);
                                            }
                                            catch (Exception ex)
                                            {
                                                throw new CustomException(ex.Message, cmd1.CommandText, cmd2.CommandText);
                                            }
                                            finally
                                            {
                                                // dr1 is shared by both directions and not reset, so
                                                // it may already be closed here; closing a closed
                                                // reader again does nothing.
                                                if (dr1 != null) dr1.Close();
                                            }
                                            break;
                                        #endregion / TRƯỜNG HỢP LÀ INSERT
                                        #region TRƯỜNG HỢP LÀ UPDATE
                                        case ChangeType.Update:
                                            string updateQuery = "";
                                            try
                                            {
                                                if (dt.Rows.Count > 0)
                                                {
                                                    // The SET list leaves out ID; the row is matched by
                                                    // its key column instead, with @SynRecordID set
                                                    // after GetListOfColumnsForUpdate has cleared cmd2's
                                                    // parameters.
                                                    GetListOfColumnsForUpdate(out updateQuery, cmd2, dt);
                                                    if (tableName == "ChungTu" || tableName == "KhoanMucChungTu")
                                                    {
                                                        cmd2.CommandText = string.Format(@"UPDATE [{0}] SET {1} WHERE {2} = @SynRecordID", tableName, updateQuery, tableKey);
                                                    }
                                                    else
                                                    {
                                                        cmd2.CommandText = string.Format(@"UPDATE [{0}] SET {1} WHERE ID = @SynRecordID", tableName, updateQuery);
                                                    }
                                                    SetParameter(cmd2, "@SynRecordID", sRecordID);
                                                    cmd2.ExecuteNonQuery();
                                                    cmd1.CommandText = @"DELETE FROM SynInfo WHERE RecordID = @SynRecordID AND StoreID = @SynStoreID";
                                                    SetParameter(cmd1, "@SynRecordID", sRecordID);
                                                    SetParameter(cmd1, "@SynStoreID", storeID);
                                                    removed += cmd1.ExecuteNonQuery();
                                                }
                                                done++;
                                            }
                                            catch (SqlException ex)
                                            {
                                                throw new CustomException(CustomException.GetSqlExceptionMessage(ex), cmd1.CommandText, cmd2.CommandText);
                                            }
                                            catch (Exception ex)
                                            {
                                                throw new CustomException(ex.Message, cmd1.CommandText, cmd2.CommandText);
                                            }
                                            break;
                                        #endregion / TRƯỜNG HỢP LÀ UPDATE
                                        #region TRƯỜNG HỢP LÀ DELETE
                                        case ChangeType.Delete:
                                            try
                                            {
                                                // The target is not checked first; if it has no such
                                                // row, the DELETE affects nothing and the entry is
                                                // still removed and counted.
                                                if (tableName == "ChungTu" || tableName == "KhoanMucChungTu")
                                                {
                                                    cmd2.CommandText = string.Format(@"DELETE FROM [{0}] WHERE {1} = @SynRecordID", tableName, tableKey);
                                                }
                                                else
                                                {
                                                    cmd2.CommandText = string.Format(@"DELETE FROM [{0}] WHERE ID = @SynRecordID", tableName);
                                                }
                                                SetParameter(cmd2, "@SynRecordID", sRecordID);
                                                cmd2.ExecuteNonQuery();
                                                cmd1.CommandText = @"DELETE FROM SynInfo WHERE RecordID = @SynRecordID AND StoreID = @SynStoreID";
                                                SetParameter(cmd1, "@SynRecordID", sRecordID);
                                                SetParameter(cmd1, "@SynStoreID", storeID);
                                                removed += cmd1.ExecuteNonQuery();
                                                done++;
                                            }
                                            catch (SqlException ex)
                                            {
                                                throw new CustomException(CustomException.GetSqlExceptionMessage(ex), cmd1.CommandText, cmd2.CommandText);
                                            }
                                            catch (Exception ex)
                                            {
                                                throw new CustomException(ex.Message, cmd1.CommandText, cmd2.CommandText);
                                            }
                                            break;
                                        #endregion / TRƯỜNG HỢP LÀ DELETE
                                    }
                                }
                                catch (CustomException cex)
                                {
                                    // The per-entry catches report and go on with the next entry,
                                    // so one bad record does not stop the pass;
                                    // ShowMessageAutoClose also mails and logs the message with
                                    // both SQL texts.
                                    _ErrorMessage = cex.ToString();
                                    ShowMessageAutoClose(_ErrorMessage, _CaptionInShowErrorMessage, 5000U, true, true, cex.SQL1, cex.SQL2);
                                }
                                catch (Exception ex)
                                {
                                    _ErrorMessage = ex.ToString();
                                    ShowMessageAutoClose(_ErrorMessage, _CaptionInShowErrorMessage, 5000U, true, true);
                                }
                            }
                            #endregion / BẮT ĐẦU TỪ TRUNG TÂM
                        }
                    #endregion / XỬ LÝ ĐỒNG BỘ THUẬN CHIỀU TRUNG TÂM->TRẠM
                    #region //IV. XỬ LÝ ĐỒNG BỘ THUẬN CHIỀU TRẠM->TRUNG TÂM
                        // Same steps as the first direction with the roles swapped: entries from
                        // _DataTableSynInfo2 are checked against and written to the first database
                        // through cmd1, and their SynInfo rows are deleted in the second database
                        // through cmd2.
                        if (chieuDongBo == ChieuDongBo.HaiChieu || chieuDongBo == ChieuDongBo.TramDenTrungTam)
                    {
                        #region // BẮT ĐẦU TỪ TRẠM
                        //-- 2.2. Đưa vào dataTable
                        // Push first
                        done2 = 0; i = 0;
                        // In two-way mode an empty second list just skips the loop and the pass
                        // goes on to its final message.
                        if (recordCount2 == 0 && chieuDongBo == ChieuDongBo.TramDenTrungTam)
                        {
                            ShowMessageAutoClose("Không có bản ghi cần đồng bộ!", "Chương trình đồng bộ", 3500U, false, false);
                            return;
                        }

                        while (_DataTableSynInfo2.Rows.Count > i)
                        {
                            DataRow drSynInfo2 = _DataTableSynInfo2.Rows[i]; i++;
                            try
                            {
                                storeID = drSynInfo2[1].ToString();// Mã cửa hàng
                                tableName = drSynInfo2[2].ToString();// Tên bản (bảng) dữ liệu
                                tableKey = tableName + "ID";// Tên trường ID (bản)
                                sRecordID = drSynInfo2[3].ToString();// Trường ID (bản)
                                changeType = (ChangeType)Convert.ToInt32(drSynInfo2[4].ToString());// Loại cập nhật insert | update | delete

                                // Mở kết nối
                                if (!(cnn1.State == ConnectionState.Open)) cnn1.Open();
                                if (!(cnn2.State == ConnectionState.Open)) cnn2.Open();

                                SqlDataAdapter dapt = new SqlDataAdapter();

                                DataTable dtt = new DataTable();

                                #region TRƯỜNG HỢP LÀ UPDATE
                                // Here the checks that turn an insert into an update and back look
                                // at the first database.
                                if (changeType == ChangeType.Insert)
                                {
                                    cmd1.Parameters.Clear();
                                    if (tableName == "ChungTu" || tableName == "KhoanMucChungTu")
                                    {
                                        cmd1.CommandText = string.Format(@"SELECT * FROM [{0}] WHERE {1} = @SynRecordID", tableName, tableKey);
                                    }
                                    else
                                    {
                                        cmd1.CommandText = string.Format(@"SELECT * FROM [{0}] WHERE ID = @SynRecordID", tableName);
                                    }
                                    SetParameter(cmd1, "@SynRecordID", sRecordID);
                                    dapt.SelectCommand = cmd1;
                                    dapt.Fill(dtt);
                                    if (dtt.Rows.Count != 0)
                                    {
                                        changeType = ChangeType.Update;
                                    }
                                }
                                #endregion / TRƯỜNG HỢP LÀ UPDATE
                                #region TRƯỜNG HỢP LÀ INSERT
                                if (changeType == ChangeType.Update)
                                {
                                    cmd1.Parameters.Clear();
                                    if (tableName == "ChungTu" || tableName == "KhoanMucChungTu")
                                    {
                                        cmd1.CommandText = string.Format(@"SELECT * FROM [{0}] WHERE {1} = @SynRecordID", tableName, tableKey);
                                    }
                                    else
                                    {
                                        cmd1.CommandText = string.Format(@"SELECT * FROM [{0}] WHERE ID = @SynRecordID", tableName);
                                    }
                                    SetParameter(cmd1, "@SynRecordID", sRecordID);
                                    dapt.SelectCommand = cmd1;
                                    dapt.Fill(dtt);
                                    if (dtt.Rows.Count == 0)
                                    {
                                        changeType = ChangeType.Insert;
                                    }
                                }
                                #endregion / TRƯỜNG HỢP LÀ INSERT

                                // Lấy dữ liệu của bản ghi đó ở CSDL Trạm
                                if (tableName == "ChungTu" || tableName == "KhoanMucChungTu")
                                {
                                    cmd2.CommandText = string.Format(@"SELECT * FROM [{0}] WHERE {1} = @SynRecordID", tableName, tableKey);
                                }
                                else
                                {
                                    cmd2.CommandText = string.Format(@"SELECT * FROM [{0}] WHERE ID = @SynRecordID", tableName);
                                }
                                SetParameter(cmd2, "@SynRecordID", sRecordID);
                                _DataAdapter.SelectCommand = cmd2;
                                DataTable dt = new DataTable();
                                // The source row comes from the second database; an empty dt means
                                // the record is gone there, and then nothing is written or removed
                                // for the entry.
                                _DataAdapter.Fill(dt);

                                // Clear paramaters
                                cmd1.Parameters.Clear();

                                switch (changeType)
                                {
                                    #region TRƯỜNG HỢP LÀ INSERT
                                    case ChangeType.Insert:
                                        string values = "", listOfColumns = "";
                                        try
                                        {
                                            if (dt.Rows.Count > 0)
                                            {
                                                GetListOfColumnsForInsert(out listOfColumns, out values, cmd1, dt);
                                                cmd1.CommandText = string.Format(@"INSERT INTO [{0}]({1}) VALUES ({2})", tableName, listOfColumns, values);
                                                cmd1.ExecuteNonQuery();
                                                if (tableName == "ChungTu" || tableName == "KhoanMucChungTu")
                                                {
                                                    cmd1.CommandText = string.Format(@"SELECT * FROM [{0}] WHERE {1} = @SynRecordID", tableName, tableKey);
                                                }
                                                else
                                                {
                                                    cmd1.CommandText = string.Format(@"SELECT * FROM [{0}] WHERE ID = @SynRecordID", tableName);
                                                }
                                                SetParameter(cmd1, "@SynRecordID", sRecordID);
                                                // The read-back uses cnn1 while the SynInfo delete
                                                // runs on cnn2, so the open reader does not block
                                                // it; it is closed in the finally below.
                                                dr1 = cmd1.ExecuteReader();
                                                if (dr1.Read())
                                                {
                                                    cmd2.CommandText = @"DELETE FROM SynInfo WHERE RecordID = @SynRecordID AND StoreID = @SynStoreID";
                                                    SetParameter(cmd2, "@SynRecordID", sRecordID);
                                                    SetParameter(cmd2, "@SynStoreID", storeID);
                                                    removed += cmd2.ExecuteNonQuery();
                                                }
                                            }
                                            done2++;
                                        }
                                        catch (SqlException ex)
                                        {
                                            throw new CustomException(CustomException.GetSqlExceptionMessage(ex), cmd1.CommandText, cmd2.CommandText);
                                        }
                                        catch (Exception ex)
                                        {
                                            throw new CustomException(ex.Message, cmd1.CommandText, cmd2.CommandText);
                                        }
                                        finally
                                        {
                                            if (dr1 != null) dr1.Close();
                                        }
                                        break;
                                    #endregion / TRƯỜNG HỢP LÀ INSERT
                                    #region TRƯỜNG HỢP LÀ UPDATE
                                    case ChangeType.Update:
                                        string updateQuery = "";
                                        cmd1.Parameters.Clear();
                                        try
                                        {
                                            if (dt.Rows.Count > 0)
                                            {
                                                // The SET list leaves out ID, and @SynRecordID is
                                                // added after the list builder has cleared cmd1's
                                                // parameters.
                                                GetListOfColumnsForUpdate(out updateQuery, cmd1, dt);
                                                if (tableName == "ChungTu" || tableName == "KhoanMucChungTu")
                                                {
                                                    cmd1.CommandText = string.Format(@"UPDATE [{0}] SET {1} WHERE {2} = @SynRecordID", tableName, updateQuery, tableKey);
                                                }
                                                else
                                                {
                                                    cmd1.CommandText = string.Format(@"UPDATE [{0}] SET {1} WHERE ID = @SynRecordID", tableName, updateQuery);
                                                }
                                                SetParameter(cmd1, "@SynRecordID", sRecordID);
                                                cmd1.ExecuteNonQuery();
                                                cmd2.CommandText = @"DELETE FROM SynInfo WHERE RecordID = @SynRecordID AND StoreID = @SynStoreID";
                                                SetParameter(cmd2, "@SynRecordID", sRecordID);
                                                SetParameter(cmd2, "@SynStoreID", storeID);
                                                removed += cmd2.ExecuteNonQuery();
                                            }
                                            done2++;
                                        }
                                        catch (SqlException ex)
                                        {
                                            throw new CustomException(CustomException.GetSqlExceptionMessage(ex), cmd1.CommandText, cmd2.CommandText);
                                        }
                                        catch (Exception ex)
                                        {
                                            throw new CustomException(ex.Message, cmd1.CommandText, cmd2.CommandText);
                                        }
                                        break;
                                    #endregion / TRƯỜNG HỢP LÀ UPDATE
                                    #region TRƯỜNG HỢP LÀ DELETE
                                    case ChangeType.Delete:
                                        try
                                        {
                                            if (tableName == "ChungTu" || tableName == "KhoanMucChungTu")
                                            {
                                                cmd1.CommandText = string.Format(@"DELETE FROM [{0}] WHERE {1} = @SynRecordID", tableName, tableKey);
                                            }
                                            else
                                            {
                                                cmd1.CommandText = string.Format(@"DELETE FROM [{0}] WHERE ID = @SynRecordID", tableName);
                                            }
                                            SetParameter(cmd1, "@SynRecordID", sRecordID);
                                            // Deletes in the first database without a prior check;
                                            // a missing row affects nothing and the entry is still
                                            // removed and counted.
                                            cmd1.ExecuteNonQuery();
                                            cmd2.CommandText = @"DELETE FROM SynInfo WHERE RecordID = @SynRecordID AND StoreID = @SynStoreID";
                                            SetParameter(cmd2, "@SynRecordID", sRecordID);
                                            SetParameter(cmd2, "@SynStoreID", storeID);
                                            removed += cmd2.ExecuteNonQuery();
                                            done2++;
                                        }
                                        catch (SqlException ex)
                                        {
                                            throw new CustomException(CustomException.GetSqlExceptionMessage(ex), cmd1.CommandText, cmd2.CommandText);
                                        }
                                        catch (Exception ex)
                                        {
                                            throw new CustomException(ex.Message, cmd1.CommandText, cmd2.CommandText);
                                        }
                                        break;
                                    #endregion / TRƯỜNG HỢP LÀ DELETE
                                }
                            }
                            catch (CustomException cex)
                            {
                                // As in the first direction, the error is reported with both SQL
                                // texts and the loop carries on with the next entry.
                                _ErrorMessage = cex.ToString();
                                ShowMessageAutoClose(_ErrorMessage, _CaptionInShowErrorMessage, 5000U, true, true, cex.SQL1, cex.SQL2);
                            }
                            catch (Exception ex)
                            {
                                _ErrorMessage = ex.ToString();
                                ShowMessageAutoClose(_ErrorMessage, _CaptionInShowErrorMessage, 5000U, true, true);
                            }
                        }
                        
                        #endregion / BẮT ĐẦU TỪ TRẠM
                    }
                    #endregion / XỬ LÝ ĐỒNG BỘ THUẬN CHIỀU TRẠM->TRUNG TÂM
                    #region //V. KẾT THÚC SYN

                        //-- Set last time
                        LocalSettings.HeThong.LastUpdate = DateTime.Now;
                        // LastUpdate is set just above even when some entries failed, so the timer
                        // waits a full cycle before trying them again; e.g. done 130 and done2 40
                        // give 170 affected.
                        int numberRowSynAffected = done + done2;

                        // When every loaded entry was counted as done the success balloon shows
                        // without mail; otherwise, e.g. 170 of 175, the "Chỉ đồng bộ được" balloon
                        // shows and a mail goes out. In one-way mode the other side's entries are
                        // in recordCount but never in done, so 130 and 45 entries with
                        // TrungTamDenTram report 130 / 175.
                        if (recordCount - done - done2 == 0 && recordCount != 0)
                        {
                            _ErrorMessage = "Đã đồng bộ xong!\nĐược " + numberRowSynAffected + " bản ghi.";
                            ShowMessageAutoClose(_ErrorMessage, "Chương trình đồng bộ", 4000U, true, false);
                        }
                        else if (recordCount != 0)
                        {
                            _ErrorMessage = "Chỉ đồng bộ được : " + numberRowSynAffected + " / " + recordCount + " bản ghi.";
                            ShowMessageAutoClose(_ErrorMessage, "Chương trình đồng bộ", 4000U, true, true);
                        }

                        // Nếu <Đồng bộ theo blocks> thì phải liên tục tình trạng check rằng liệu còn bản ghi nào thỏa điều kiện không... Nếu có thì tiếp tục
                        // đồng bộ, nếu không thì dừng lại vòng lặp
                        // A pass that removed no SynInfo entry leaves the same entries pending, so
                        // the loop stops there. This pass's connections are closed before the next.
                        if (LocalSettings.HeThong.KieuDongBo == KieuDongBo.DongBoTheoBlock && removed > 0)
                        {
                            // Each further pass is a nested call made before this call's finally
                            // runs and loads a fresh block from the databases, so the call depth
                            // grows by one per block.
                            cnn1.Close();
                            cnn2.Close();
                            SynData();
                        }
                    #endregion / KẾT THÚC SYN
                }
                catch (CustomException ex)
                {
                    // Errors that end the pass, such as an unreachable database or a failed load,
                    // are reported here once, with the SQL texts when the exception carries them.
                    _ErrorMessage = ex.ToString();
                    ShowMessageAutoClose(_ErrorMessage, _CaptionInShowErrorMessage, 5000U, true, true, ex.SQL1, ex.SQL2);
                }
                catch (Exception ex)
                {
                    _ErrorMessage = ex.ToString();
                    ShowMessageAutoClose(_ErrorMessage, _CaptionInShowErrorMessage, 5000U, true, true);
                }
                finally
                {
                    // Kết thúc đồng bộ, giải phóng bộ nhớ
                    _DataTableSynInfo1.Clear();
                    // The finally empties both tables so the next pass sees only what
                    // LoadSyninfoToMemory reads, and closes both connections on every exit, the
                    // early returns included.
                    _DataTableSynInfo2.Clear();
                    cnn1.Close();
                    cnn2.Close();
                }
            }
        }

        /// <summary>
        /// Checks that a store with the given name exists in the Store table of the database behind
        /// connectionString. It throws, with a message naming CSDL Trung tâm or CSDL Trạm depending
        /// on isTrungTam, when no row matches and both DB_Name and DB_Name2 in the settings are
        /// non-empty; with either name empty a missing store passes. It returns true or throws,
        /// never false, and a failure to open the connection is thrown as well.
        /// </summary>
        private bool ValidateStoreNameInDB(string connectionString, bool isTrungTam, string storeName)
        {
            using (SqlConnection cnn = new SqlConnection())
            {
                cnn.ConnectionString = connectionString;
                DataTable dt = new DataTable();
                SqlDataAdapter dapt = new SqlDataAdapter();
                try
                {
                    cnn.Open();
                    SqlCommand cmd = cnn.CreateCommand();
                    try
                    {
                        cmd.CommandText = "SELECT * FROM Store WHERE Name = @StoreName";
                        // A null name is searched as an empty string.
                        cmd.Parameters.AddWithValue("@StoreName", storeName ?? "");
                        dapt.SelectCommand = cmd;
                        DataTable dtt = new DataTable();
                        dapt.Fill(dtt);
                        if (dtt.Rows.Count <= 0 && LocalSettings.HeThong.DB_Name != "" && LocalSettings.HeThong.DB_Name2 != "")
                        {
                            if (isTrungTam)
                            {
                                throw new Exception("Lỗi CSDL Trung tâm.\nThông tin cửa hàng không có trong CSDL Trung tâm.\nBạn cần nhập đúng tên cửa hàng.");
                            }
                            else
                            {
                                throw new Exception("Lỗi CSDL Trạm.\nThông tin cửa hàng không có trong CSDL Trạm.\nBạn cần nhập đúng tên cửa hàng.");
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        throw ex;
                    }
                }
                catch (Exception ex)
                {
                    throw ex;
                }
                finally
                {                    
                    if (cnn.State == ConnectionState.Open)
                        cnn.Close();
                }
            }
            return true;
        }
        #region CÁC EVENT
        
        private void notifyIcon_MouseDoubleClick(object sender, MouseEventArgs e)
        {
        }
        /// <summary>
        /// Tray menu "Bắt đầu đồng bộ": runs one sync pass at once.
        /// </summary>
        private void bắtĐầuĐồngBộToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // SynData catches and reports the errors from connecting, loading and copying, so a
            // failed pass shows up as a balloon, mail and log entry rather than as an exception in
            // the click handling.
            SynData();
        }
        #endregion
        #region Component Designer

        /// <summary>
        /// components is the container handed to the tray icon and the context menu when
        /// InitializeComponent creates them, so disposing it disposes both along with the service.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Creates the tray icon, visible at once and with its icon from the resources, and a
        /// context menu of four items; only "Bắt đầu đồng bộ" gets a Click handler, and the menu is
        /// attached to the icon later by Use_Notify. It also sets ServiceName, the name the service
        /// host uses for this service. The constructor captures the synchronization context right
        /// after this call, on the same thread.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(DongBoDuLieu));
            this.notifyIcon = new System.Windows.Forms.NotifyIcon(this.components);
            this.contextMenuStrip = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.hiệnToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.bắtĐầuĐồngBộToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.tựĐộngĐồngBộToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.đóngToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.contextMenuStrip.SuspendLayout();
            // 
            // notifyIcon
            // 
            this.notifyIcon.Icon = ((System.Drawing.Icon)(resources.GetObject("notifyIcon.Icon")));
            this.notifyIcon.Text = "Đồng bộ CSDL";
            this.notifyIcon.Visible = true;
            this.notifyIcon.MouseDoubleClick += new System.Windows.Forms.MouseEventHandler(this.notifyIcon_MouseDoubleClick);
            // 
            // contextMenuStrip
            this.contextMenuStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.hiệnToolStripMenuItem,
            this.bắtĐầuĐồngBộToolStripMenuItem,
            this.tựĐộngĐồngBộToolStripMenuItem,
            this.đóngToolStripMenuItem});
            this.contextMenuStrip.Name = "contextMenuStrip";
            this.contextMenuStrip.Size = new System.Drawing.Size(168, 114);
            // 
            // hiệnToolStripMenuItem
            // 
            this.hiệnToolStripMenuItem.Name = "hiệnToolStripMenuItem";
            this.hiệnToolStripMenuItem.Size = new System.Drawing.Size(167, 22);
            this.hiệnToolStripMenuItem.Text = "Bảng điều khiển";

            // bắtĐầuĐồngBộToolStripMenuItem
            this.bắtĐầuĐồngBộToolStripMenuItem.Font = new System.Drawing.Font("Segoe UI", 9f);

            
            this.bắtĐầuĐồngBộToolStripMenuItem.Name = "bắtĐầuĐồngBộToolStripMenuItem";
            this.bắtĐầuĐồngBộToolStripMenuItem.Size = new System.Drawing.Size(167, 22);
            this.bắtĐầuĐồngBộToolStripMenuItem.Text = "Bắt đầu đồng bộ";
            this.bắtĐầuĐồngBộToolStripMenuItem.Click += new System.EventHandler(this.bắtĐầuĐồngBộToolStripMenuItem_Click);
            // 
            // tựĐộngĐồngBộToolStripMenuItem
            // 
            this.tựĐộngĐồngBộToolStripMenuItem.Name = "tựĐộngĐồngBộToolStripMenuItem";
            this.tựĐộngĐồngBộToolStripMenuItem.Size = new System.Drawing.Size(167, 22);
            this.tựĐộngĐồngBộToolStripMenuItem.Text = "Tự động đồng bộ";
            // 
            // đóngToolStripMenuItem
            // 
            this.đóngToolStripMenuItem.Name = "đóngToolStripMenuItem";
            this.đóngToolStripMenuItem.Size = new System.Drawing.Size(167, 22);
            this.đóngToolStripMenuItem.Text = "Đóng";
            // 
            // DongBoDuLieu
            // 
            this.ServiceName = "DongBoDuLieu";
            this.contextMenuStrip.ResumeLayout(false);
        }

        #endregion
    }
}

namespace DongBoDuLieu {
    
    
    public partial class DongBoDuLieu : global::System.ServiceProcess.ServiceBase {
        private global::System.Threading.Timer _timer;
        private global::System.Windows.Forms.NotifyIcon notifyIcon;
        private global::System.Windows.Forms.ContextMenuStrip contextMenuStrip;
        private global::System.Windows.Forms.ToolStripMenuItem hiệnToolStripMenuItem;
        private global::System.Windows.Forms.ToolStripMenuItem bắtĐầuĐồngBộToolStripMenuItem;
        private global::System.Windows.Forms.ToolStripMenuItem tựĐộngĐồngBộToolStripMenuItem;
        private global::System.Windows.Forms.ToolStripMenuItem đóngToolStripMenuItem;
        private string smtpAddress = "smtp.gmail.com";
        private int portNumber = 587;
        private bool enableSSL = true;
        private string emailFrom = "sync.sender@mail.example";
        private string password = "YOUR_EMAIL_PASSWORD";
        private string emailTo = "sync.receiver@mail.example";
        private string subject = "";
        private string body = "";
        private global::System.Data.SqlClient.SqlDataAdapter _DataAdapter = new global::System.Data.SqlClient.SqlDataAdapter();
        private global::System.Data.DataTable _DataTableSynInfo1 = new global::System.Data.DataTable();
        private global::System.Data.DataTable _DataTableSynInfo2 = new global::System.Data.DataTable();
        private string _ErrorMessage = "";
        private string _CaptionInShowErrorMessage = "Lỗi đồng bộ";
        private string _BangCanUuTien = "'VatTuHangHoa', 'NhomVatTuHangHoa', 'DoiTuongNghiepVu'";
        private global::System.ComponentModel.IContainer components = null;
    }
}

/*
 * Wraps application errors and turns any exception into a message box. The first constructor sets
 * an ExceptionType, and one other stores two SQL strings. HandleException picks the text by the
 * exception's runtime type. A CustomException shows its own message. A SqlException goes through
 * GetSqlExceptionMessage, which maps a few SQL Server error numbers to fixed texts. Anything else
 * gets its message after a fixed prefix.
 */
using System;
using System.Data.SqlClient;
using System.Windows.Forms;

namespace DongBoDuLieu
{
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
        /// <summary>
        /// Only this constructor sets ExceptionType. ExceptionType declares no named values, so
        /// with every other constructor the field stays 0.
        /// </summary>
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

        /// <summary>
        /// SQL1 and SQL2 are only kept for callers to read; neither HandleException nor
        /// GetSqlExceptionMessage shows them.
        /// </summary>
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
        /// A CustomException is shown without any prefix, so its message must read as a complete
        /// error on its own.
        /// </summary>
        public static void HandleException(Exception ex)
        {
            if (ex is CustomException)
            {
                MessageBox.Show(ex.Message);
            }
            else if (ex is SqlException)
            {
                // The cast cannot give null here, because the type test just above passed.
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
            // Number is the number of the first error the server sent. Number 547 keeps the
            // server's own text after the fixed one, so the name of the failing constraint stays
            // visible. Any unlisted number, for example 208, shows sqlEx.Message unchanged.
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

using System;
using System.Text;
using System.Windows.Forms;
using System.Data;
using System.Data.SqlClient;
using System.Configuration;
using System.Security;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Management;

namespace DongBoDuLieu
{
    public class CommonLib
    {
        public static string GetSoMay()
        {
            // Pads the machine number to two digits so prefixes keep a fixed width: 5 gives "05",
            // 12 gives "12".
            if (LocalSettings.HeThong.MayTinhID > 9)
                return LocalSettings.HeThong.MayTinhID.ToString();
            else
                return "0" + LocalSettings.HeThong.MayTinhID.ToString();
        }

        #region Su dung khi tao code tu dong

        /// <summary>
        /// Thuc hien cau lenh de tra ve chuoi so hieu mac dinh
        /// Phat sinh khi SoHieu duoc theo thoi gian, But toan
        /// </summary>
        /// <param name="tableName"></param>
        /// <param name="fieldName"></param>
        /// <param name="prefix"></param>
        /// <param name="noDigits"></param>
        /// <returns></returns>
        public static string GetSoHieuMacDinh(string tableName, string fieldName, string prefix, int noDigits)
        {
            string strRet = "";
            if (fieldName == "")
                fieldName = "So";
            using (SqlConnection cn = new SqlConnection(LocalSettings.ConnectString))
            {
                try
                {
                    cn.Open();
                    //lay so hieu tu dong theo dang HD______________000*
                    //Lay soHieu moi nhat
                    string safeTableName = tableName.Replace("]", "]]");
                    // Doubling "]" keeps the name inside the bracketed identifier. The key column
                    // is assumed to be the table name plus "ID", and the newest row is picked by
                    // that key, not by the value of fieldName.
                    string sqlCmd =
                        string.Format("SELECT TOP 1 * FROM [{0}] ORDER BY [{0}ID] DESC", safeTableName);
                    SqlCommand cmd = new SqlCommand(sqlCmd, cn);
                    SqlDataReader reader = cmd.ExecuteReader();
                    if (reader.Read())
                    {
                        // A NULL in fieldName makes this cast throw, and the outer catch then
                        // returns "".
                        string soHieu = (string)reader[fieldName];
                        // The lookbehind always matches, so this takes the first run of digits
                        // anywhere in the value, prefix included.
                        Regex regex =
                            new Regex(@"(?<=.*?)(\d)+");
                        Match mat = regex.Match(soHieu);
                        int sonew = 0;
                        try
                        {
                            // No digits, or a run too long for int, leaves sonew at 0, so the
                            // result restarts at 1.
                            sonew = int.Parse(mat.Value);
                        }
                        catch
                        {}
                        sonew = sonew + 1;
                        string newSoHieu = sonew.ToString();
                        int lengthSoHieu = newSoHieu.Length;
                        // Padding only widens the number. A number longer than noDigits is kept
                        // whole: 10000 with noDigits 4 stays "10000".
                        for (int i = lengthSoHieu; i < noDigits; i++)
                        {
                            newSoHieu = "0" + newSoHieu;
                        }
                        // With prefix "HD", stored "HD0012" and noDigits 4, the result is
                        // "HD0013".
                        strRet = string.Format("{0}{1}", prefix, newSoHieu);
                    }
                    else  //neu la so hieu dau tien
                    {
                        //tao Mau so goi y
                        string newSoHieu = "1";
                        int lengthSoHieu = newSoHieu.Length;
                        for (int i = lengthSoHieu; i < noDigits; i++)
                        {
                            newSoHieu = "0" + newSoHieu;
                        }
                        strRet = string.Format("{0}{1}", prefix, newSoHieu);
                    }
                }
                catch (Exception ex)
                { }
            }
            // Any failure, including a missing table or column, yields "".
            return strRet;
        }

        public static string GetSoChungTuMacDinh(string prefix, int noDigits, bool tangTheoTungSoMay)
        {
            SqlConnection cn = new SqlConnection(LocalSettings.ConnectString);
            try
            {
                cn.Open();
                SqlCommand cmd = cn.CreateCommand();
                SqlDataReader reader = null;
                // Putting the machine number in front gives each machine its own sequence.
                if (tangTheoTungSoMay)
                    prefix = GetSoMay() + prefix;
                string newPrefix = prefix;
                // Each "_" in LIKE matches exactly one character, so only numbers of exactly
                // prefix length plus noDigits are found.
                for (int i = 0; i < noDigits; i++)//ban dau
                {
                    newPrefix = newPrefix + "_";
                }
                // Matches all have the same length and end in zero-padded digits, so text order
                // here equals numeric order.
                cmd.CommandText = "SELECT TOP 1 SO FROM ChungTu WHERE So LIKE @Pattern ORDER BY So DESC";
                cmd.Parameters.Clear();
                cmd.Parameters.AddWithValue("@Pattern", newPrefix);
                long counter = 0;
                reader = cmd.ExecuteReader();
                if (reader.Read())
                {
                    String number = (string)reader["So"];
                    // Stripping the prefix keeps its digits, such as the machine number, out of
                    // the counter.
                    if (number.StartsWith(prefix))
                        number = number.Substring(prefix.Length);
                    Regex reg = new Regex(@"(?<=.*)(\d)+");
                    Match match = reg.Match(number);
                    try
                    {
                        // If parsing fails, counter stays 0 and the sequence starts at 1.
                        counter = long.Parse(match.Value);
                    }
                    catch (Exception ex)
                    { }
                    
                }
                reader.Close();
                // Tries successive numbers until one is not in ChungTu. This covers gaps and
                // numbers that the LIKE pattern did not see.
                while (true)
                {
                    counter = counter + 1;
                    string newPostFix = counter.ToString();
                    int len = newPostFix.Length;
                    for (int i = len; i < noDigits; i++) { newPostFix = "0" + newPostFix; }
                    // prefix already holds the machine number when tangTheoTungSoMay is set
                    string newSoChungTu = prefix + newPostFix;
                    // The reader from the previous query must be closed before this command runs
                    // again, because a connection allows one open reader unless MARS is enabled.
                    cmd.CommandText = "SELECT So FROM ChungTu WHERE So = @So ";
                    cmd.Parameters.Clear();
                    cmd.Parameters.AddWithValue("@So", newSoChungTu);
                    reader = cmd.ExecuteReader();
                    if (!reader.Read())
                    {
                        reader.Close();
                        return newSoChungTu;
                    }
                    reader.Close();
                }
            }
            catch (Exception ex)
            {
                // Every failure returns "". The finally block still closes the connection.
                return "";
            }
            finally
            {
                cn.Close();
            }
        }
        /// <summary>
        /// Tra ve ma so chung tu moi nhat
        /// </summary>
        /// <returns></returns>
        public static string GetSoChungTuMacDinh(int loaiChungTuID)
        {
            SqlConnection cn = new SqlConnection(LocalSettings.ConnectString);
            try
            {
                cn.Open();
                SqlCommand cmd = cn.CreateCommand();
                SqlDataReader reader = null;
                // The id is an int, so formatting it inline cannot bring SQL text into the
                // command.
                cmd.CommandText = string.Format("SELECT Top 1 TienToSoHieuMacDinh, DoDaiSoHieuMacDinh FROM LoaiChungTu WHERE LoaiChungTuID = {0}",loaiChungTuID);
                reader = cmd.ExecuteReader();
                // NULL columns arrive as DBNull and fail these type checks, and the method then
                // returns "".
                if (reader.Read() && reader["TienToSoHieuMacDinh"] is string && reader["DoDaiSoHieuMacDinh"] is int)
                {
                    // Same two-digit machine number as GetSoMay, so these numbers also count per
                    // machine.
                    string tienToDauNam = "";
                    if (LocalSettings.HeThong.MayTinhID > 9)
                        tienToDauNam = LocalSettings.HeThong.MayTinhID.ToString();
                    else
                        tienToDauNam = "0" + LocalSettings.HeThong.MayTinhID.ToString();
                     string tienTo = tienToDauNam + (string)reader["TienToSoHieuMacDinh"];
                     int lenPostFix = (int)reader["DoDaiSoHieuMacDinh"];
                    reader.Close();
                    cmd.CommandText = "SELECT TOP 1 SO FROM ChungTu WHERE So LIKE @Pattern ORDER BY So DESC";
                    cmd.Parameters.Clear();
                    // With "%" any length matches. Ordering is by text, so the newest row found is
                    // the greatest string, not always the greatest number. The probe loop below
                    // skips any number already taken.
                    cmd.Parameters.AddWithValue("@Pattern", tienTo + "%");
                    int counter = 0;
                    reader = cmd.ExecuteReader();
                    if (reader.Read())
                    {
                        String newestNumber = (string)reader["So"];
                        // tienTo is read as regex text, and the "*?" binds only to its last
                        // character. The digits must directly follow tienTo: for tienTo "03PN",
                        // "03PN0005" yields "0005", and with lenPostFix 4 the next number is
                        // "03PN0006".
                        Regex reg = new Regex(string.Format(@"(?<={0}*?)(\d)+", tienTo));
                        Match match = reg.Match(newestNumber);
                        try
                        {
                            // If parsing fails, counter stays 0 and numbering starts at 1.
                            counter = int.Parse(match.Value);
                        }
                        catch { }
                    }
                    reader.Close();
                    // Probes upward from the newest counter until it finds a number no row uses.
                    while (true)
                    {
                        counter= counter+1;
                        string newPostFix = counter.ToString();
                        int len = newPostFix.Length;
                        for (int i = len; i < lenPostFix; i++) { newPostFix = "0" + newPostFix; }
                        string newSoChungTu = string.Format("{0}{1}", tienTo, newPostFix);
                        cmd.CommandText = "SELECT So FROM ChungTu WHERE So = @So ";
                        cmd.Parameters.Clear();
                        cmd.Parameters.AddWithValue("@So", newSoChungTu);
                        reader = cmd.ExecuteReader();
                        if (!reader.Read())
                        {
                            reader.Close();
                            return newSoChungTu;
                        }
                        reader.Close();
                    }
                }
                reader.Close();
                // Reached when the type row is missing or its prefix or length column is not a
                // string or int.
                return "";
            }
            catch (Exception ex)
            {
                return "";
            }
            finally
            {
                cn.Close();
            }
        }
        #endregion

        /// <summary>
        /// Uses the database server's clock, so all machines stamp the same time.
        /// </summary>
        public static DateTime GetSystemDateTime()
        {
            SqlConnection cn = new SqlConnection(LocalSettings.ConnectString);
            try
            {
                cn.Open();
                SqlCommand cmd = cn.CreateCommand();
                return GetSystemDateTime(cmd);
            }
            catch (SqlException ex)
            {
                throw new Exception("Lỗi khi lấy thời gian hệ thống " + GetSqlExceptionMessage(ex));
            }
            finally
            {
                cn.Close();
            }
        }

        /// <summary>
        /// The caller owns cmd and its open connection. This replaces CommandText but leaves any
        /// existing parameters on the command.
        /// </summary>
        public static DateTime GetSystemDateTime(SqlCommand cmd)
        {
            cmd.CommandText = "SELECT GETDATE()";
            return (DateTime)cmd.ExecuteScalar();
        }

        /// <summary>
        /// Returns the latest date among the closing vouchers of type 302 and the ThoiDiemKhoaSo
        /// entries.
        /// </summary>
        public static DateTime GetThoiDiemKetChuyenGanNhat()
        {
            SqlConnection cn = new SqlConnection(LocalSettings.ConnectString);
            // 1900-01-01 is the result when neither source has a row.
            DateTime dt = new DateTime(1900,1,1);
            try
            {
                cn.Open();
                SqlCommand cmd = cn.CreateCommand();
                cmd.CommandText = "SELECT TOP 1 A.Ngay \n"
                    + "FROM (SELECT Ngay FROM ChungTu WHERE LoaiChungTuID = 302 \n"
                    + "UNION \n"
                    + "SELECT ThoiDiem AS Ngay FROM ThoiDiemKhoaSo ) A \n"
                    + "ORDER BY Ngay DESC";
                SqlDataReader reader=cmd.ExecuteReader();
                if (reader.Read())
                {
                    // A NULL Ngay makes this cast throw, which surfaces as the generic message
                    // below.
                    dt = (DateTime)reader["Ngay"];
                    reader.Close();
                }
                else
                {
                    dt = new DateTime(1900, 1, 1, 0, 0, 0);
                }
            }
            catch(SqlException ex)
            {
                // Keeps the SQL message so the caller can see the server error.
                throw new Exception("Lỗi khi lấy thời điểm khóa sổ gần nhất: " + GetSqlExceptionMessage(ex));
            }
            catch(Exception ex)
            {
                throw new Exception("Lỗi khi lấy thời điểm khóa sổ gần nhất");
            }
            finally
            {
                cn.Close();
            }
            return dt;
        }

        /// <summary>
        /// Khong bao gom chinh ngay thang duoc trao cho ham
        /// </summary>
        /// <param name="thoiDiem"></param>
        /// <returns></returns>
        public static DateTime GetThoiDiemKetChuyenGanNhat(DateTime thoiDiem)
        {
            SqlConnection cn = new SqlConnection(LocalSettings.ConnectString);
            DateTime dt = new DateTime(1900, 1, 1);
            try
            {
                cn.Open();
                SqlCommand cmd = cn.CreateCommand();
                // The strict "<" drops a date equal to thoiDiem, including its time part, from
                // both sources.
                cmd.CommandText = "SELECT TOP 1 A.Ngay \n"
                    + "FROM (SELECT Ngay FROM ChungTu WHERE Ngay < @ThoiDiem AND LoaiChungTuID = 302 \n"
                    + "UNION \n"
                    + "SELECT ThoiDiem AS Ngay FROM ThoiDiemKhoaSo WHERE ThoiDiem < @ThoiDiem) A \n"
                    + "ORDER BY Ngay DESC";
                cmd.Parameters.Clear();
                cmd.Parameters.AddWithValue("ThoiDiem", thoiDiem);
                SqlDataReader reader = cmd.ExecuteReader();
                if (reader.Read())
                {
                    dt = (DateTime)reader["Ngay"];
                    reader.Close();
                }
                else
                {
                    dt = new DateTime(1900, 1, 1, 0, 0, 0);
                }
            }
            catch (SqlException ex)
            {
                throw new Exception("Lỗi khi lấy thời điểm khóa sổ gần nhất: " + GetSqlExceptionMessage(ex));
            }
            catch (Exception ex)
            {
                throw new Exception("Lỗi khi lấy thời điểm khóa sổ gần nhất");
            }
            finally
            {
                cn.Close();
            }
            return dt;
        }
        
        /// <summary>
        /// Takes the date from specifyDate and the time down to milliseconds from the server clock.
        /// </summary>
        public static DateTime GetSystemTimeOfDate(DateTime specifyDate)
        {
            DateTime systemDateTime = CommonLib.GetSystemDateTime();
            return new DateTime(specifyDate.Year, specifyDate.Month, specifyDate.Day,
                systemDateTime.Hour, systemDateTime.Minute, systemDateTime.Second,systemDateTime.Millisecond);
        }

        /// <summary>
        /// Parts are not zero-padded and the order is day/month/year.
        /// </summary>
        public static string DateTimeVNToString(DateTime dateTime)
        {
            return dateTime.Day.ToString() + "/" + dateTime.Month.ToString() + "/" + dateTime.Year.ToString();
        }
       

        public static string ThuMucGoc
        {
            get
            {
                return Application.StartupPath;
            }
        }

        /// <summary>
        /// Drops the fraction and groups thousands with ".": -1234567.89 gives "-1.234.567".
        /// </summary>
        public static string Double2Money(double money){
            string str="";
            bool IsNegative=false;
            if (money < 0) {
                money = -money;
                IsNegative = true;
            }
            // Floor runs on the absolute value, so -0.5 comes out as "-0".
            double x=Math.Floor(money);
            while(x>=1000){
                string first = ((int)(x % 1000)).ToString();
                // Inner groups are padded to three digits (5 becomes "005"). The leading group
                // added after the loop is not padded.
                if (first.Length == 1) first = "00" + first;
                else if(first.Length==2) first = "0" + first;
                str=first+"."+str;
                x=Math.Floor(x/1000);
            }
            str = ((int)(x % 1000)).ToString() + "." + str;
            // Removes the trailing separator left when the amount is below 1000.
            if (str.EndsWith(".")) str = str.Substring(0,str.Length-1);
            if (IsNegative) str = "-" + str;
            return str;
        }

        /// <summary>
        /// Month-day-year with no padding, for building SQL date literals.
        /// </summary>
        public static string SQLDate(DateTime date){
            return date.Month.ToString()+"-"+date.Day.ToString()+"-"+date.Year.ToString();
        }

        /// <summary>
        /// Spells an amount in Vietnamese words followed by donViTien.
        /// </summary>
        public  static String DocTien(long tien, string donViTien)
        {
            String str="";
            int x;
            if (tien >= 1000000000)
            {
                // The billions part is spelled by a recursive call with no unit, so it can itself
                // contain triệu and nghìn.
                x = (int)(tien / 1000000000);
                tien = tien % 1000000000;
                str = str + DocTien(x, "").Trim() + " tỉ ";
            }
            // Once a higher group is written, every lower group is written too, even when it is
            // zero.
            if (str != "" || tien >= 1000000)
            {
                x = (int)(tien / 1000000);
                tien = tien % 1000000;
                str = str + DocHangTram(x) + " triệu ";
            }
            if (str != "" || tien >= 1000)
            {
                x = (int)(tien / 1000);
                tien = tien % 1000;
                str = str + DocHangTram(x) + " nghìn ";
            }
            // Zero gives "không". A negative amount produces no number words, because DocHangTram
            // returns "" outside 0–999.
            if (str == "" || tien != 0) str += DocHangTram(tien);
            str += " " + donViTien;
            str = str.Trim();
            // Collapses one level of doubled spaces left by the pieces that end in a space.
            str=str.Replace("  "," ");
            // Capitalises the first letter. This needs a non-empty string, so an empty unit with
            // no number words would throw here.
            string first = str.Substring(0, 1);
            first = first.ToUpper();
            str = str.Substring(1, str.Length - 1);
            str = first + str;
            return str;
        }

        /// <summary>
        /// Same as DocTien(tien, donViTien) with the unit fixed to "đồng".
        /// </summary>
        public static string DocTien(long tien)
        {
            String temp = "";
            int x;
            if (tien >= 1000000000)
            {
                x = (int)(tien / 1000000000);
                tien = tien % 1000000000;
                temp = temp + DocTien(x, "").Trim() + " tỉ ";
            }
            if (temp != "" || tien >= 1000000)
            {
                x = (int)(tien / 1000000);
                tien = tien % 1000000;
                temp = temp + DocHangTram(x) + " triệu ";
            }
            if (temp != "" || tien >= 1000)
            {
                x = (int)(tien / 1000);
                tien = tien % 1000;
                temp = temp + DocHangTram(x) + " nghìn ";
            }
            // For 1500 the result is "Một nghìn năm trăm đồng".
            if (temp == "" || tien != 0) temp += DocHangTram(tien);
            temp += " đồng";
            temp = temp.Trim();
            temp = temp.Replace("  ", " ");
            String first = temp.Substring(0, 1);
            first = first.ToUpper();
            temp = temp.Substring(1, temp.Length - 1);
            temp = first + temp;
            return temp;
        }

        /// <summary>
        /// Doc hang tram
        /// </summary>
        /// <param name="so"></param>
        /// <returns></returns>
        private static String DocHangTram(long so)
        {
            // Handles one three-digit group only. Anything outside 0–999 gives "".
            if (so >= 0 && so <= 999)
            {
                if (so <= 10) return DocSo(so);
                else if (so < 20)
                {
                    // 15 gives "mười năm".
                    return "mười " + DocSo(so % 10);
                }
                else if (so < 100)
                {
                    int a = (int)(so / 10);
                    int b = (int)(so % 10);
                    // 21 gives "hai mươi một", and 20 gives "hai mươi".
                    if (b != 0) return DocSo(a) + " mươi " + DocSo(b);
                    else return DocSo(a) + " mươi ";
                }
                else
                {
                    long a = so / 100;
                    long b = so - (a * 100);
                    if (b == 0)
                    {
                        return DocSo(a) + " trăm ";
                    }
                    else
                    {
                        if (b < 10)
                        {
                            // A units digit under a hundred needs "linh": 105 gives "một trăm linh
                            // năm".
                            return DocSo(a) + " trăm linh " + DocSo(b);
                        }
                        else {
                            // 10–99 after the hundreds goes back through the tens rules: 215 gives
                            // "hai trăm mười năm".
                            return DocSo(a) + " trăm " + DocHangTram(b);
                        }
                    }
                }
            }
            else return "";
        }

        /// <summary>
        /// Doc so
        /// </summary>
        /// <param name="so"></param>
        /// <returns></returns>
        private static String DocSo(long so)
        {
            switch (so)
            {
                case 0: return "không";
                case 1: return "một";
                case 2: return "hai";
                case 3: return "ba";
                case 4: return "bốn";
                case 5: return "năm";
                case 6: return "sáu";
                case 7: return "bảy";
                case 8: return "tám";
                case 9: return "chín";
                case 10: return "mười";
            }
            // Reached only for values outside 0–10.
            return "";
        }

        /// <summary>
        /// Tra ve chuoi duoc ma hoa bang MD5
        /// </summary>
        /// <param name="strInput"></param>
        /// <returns></returns>
        public static string MaHoaMD5(string strInput)
        {
            // Returns 32 upper-case hex characters. ASCII encoding turns non-ASCII characters into
            // "?" before hashing, so such inputs can share a hash.
            MD5CryptoServiceProvider HashProvider = new MD5CryptoServiceProvider();
            //Convert input string to a byte array
            byte[] bytValue = System.Text.Encoding.ASCII.GetBytes(strInput);
            //Pass it through provider to generate Hash value
            bytValue = HashProvider.ComputeHash(bytValue);
            StringBuilder sbTemp = new StringBuilder();
            foreach (byte b in bytValue)
            {
                sbTemp.Append(b.ToString("x2").ToUpper());
            }
            return sbTemp.ToString();
        }

        #region Ma hoa du lieu su dung TripleDES, Trả về chuoi base64 string
        /// <summary>
        /// Ma hoa TripleDES, Trả về chuoi base64 string
        /// </summary>
        /// <param name="clearString"></param>
        /// <returns></returns>
        public static String Encrypt(String clearString, String password)
        {
            //Set up a Byte Array from original Clear (unencrypted) Text
            byte[] ClearTextByteArray;
            //Convert the clear text into the Byte Array
            ClearTextByteArray = System.Text.Encoding.UTF8.GetBytes(clearString);

            //Array to hold the encryption key derived from the password
            byte[] PasswordHashByteArray;
            //Create an instance of MD5 Crypto Service Provider 
            MD5CryptoServiceProvider HashProvider = new MD5CryptoServiceProvider();

            //Set the PasswordHash Byte Array to the value returned from the
            //computed Hash value of the passwordHash 
            PasswordHashByteArray = HashProvider.ComputeHash(
                System.Text.Encoding.UTF8.GetBytes(password));

            //clear the HashPRovider as you have acquired the resuired key
            HashProvider.Clear();


            //Set up an instance of the 3DES Crypto Service Provider
            TripleDESCryptoServiceProvider TDESProvider = new TripleDESCryptoServiceProvider();

            //set the TripleDES Key to the returned Hash Password
            TDESProvider.Key = PasswordHashByteArray;
            //Set the Cipher Mode  and the padding Mode
            TDESProvider.Mode = CipherMode.ECB;
            // The 16-byte MD5 of the password becomes a two-key TripleDES key. ECB uses no IV, so
            // the same text and password always give the same output. Decrypt must derive the key
            // and set mode and padding the same way.
            TDESProvider.Padding = PaddingMode.PKCS7;

            //Create an Encryptor for the Insrtance of the 3DES Crypto Service Provider
            ICryptoTransform DesEncrypt = TDESProvider.CreateEncryptor();
            //Return the base64 string of the encrypted bytes
            byte[] outarray = DesEncrypt.TransformFinalBlock(ClearTextByteArray, 0, ClearTextByteArray.Length);
            // Clears key material once the output bytes exist.
            TDESProvider.Clear();
            return Convert.ToBase64String(outarray, 0, outarray.Length);
        }


        /// <summary>
        /// Giai ma TripleDES tu chuoi base64 string
        /// </summary>
        /// <param name="cipherString"></param>
        /// <returns></returns>
        public static String Decrypt(String cipherString, String password)
        {
            //Convert the encrypted Base64 String to an Encrypted Byte Array
            Byte[] EncryptedByteArray = Convert.FromBase64String(cipherString);

            //Key array derived from the password
            Byte[] PasswordHashByteArray;
            //Create an instance of MD5 Crypto Service Provider
            MD5CryptoServiceProvider HashProvider = new MD5CryptoServiceProvider();

            //Create the key array
            PasswordHashByteArray = HashProvider.ComputeHash(
                System.Text.Encoding.UTF8.GetBytes(password));
            //Clear the MD5 so you can open another instance
            HashProvider.Clear();

            //Create an instnace of the 3DES Crypto Service Provider
            TripleDESCryptoServiceProvider TDESProvider = new TripleDESCryptoServiceProvider();
            //Set the Key to the key array
            TDESProvider.Key = PasswordHashByteArray;
            //Set the cipher mode and the padding mode
            TDESProvider.Mode = CipherMode.ECB;
            // Must match the Encrypt settings. A wrong password usually fails the padding check
            // and throws.
            TDESProvider.Padding = PaddingMode.PKCS7;

            //Create a Decryptor instance from the TDES Provider.
            ICryptoTransform TDESDecrypter = TDESProvider.CreateDecryptor();
            // Input that is not valid Base64 has already thrown a FormatException above.
            byte[] DecryptedByteArray = TDESDecrypter.TransformFinalBlock(EncryptedByteArray, 0, EncryptedByteArray.Length);
            TDESProvider.Clear();
            return System.Text.Encoding.UTF8.GetString(DecryptedByteArray);
        }

        public static string EncryptBytes2String(byte[] clearStringArray, String password)
        {
            //Array to hold the encryption key derived from the password
            byte[] PasswordHashByteArray;
            //Create an instance of MD5 Crypto Service Provider 
            MD5CryptoServiceProvider HashProvider = new MD5CryptoServiceProvider();

            //Set the PasswordHash Byte Array to the value returned from the
            //computed Hash value of the passwordHash 
            PasswordHashByteArray = HashProvider.ComputeHash(
                System.Text.Encoding.UTF8.GetBytes(password));

            //clear the HashPRovider as you have acquired the resuired key
            HashProvider.Clear();


            //Set up an instance of the 3DES Crypto Service Provider
            TripleDESCryptoServiceProvider TDESProvider = new TripleDESCryptoServiceProvider();

            //set the TripleDES Key to the returned Hash Password
            TDESProvider.Key = PasswordHashByteArray;
            //Set the Cipher Mode  and the padding Mode
            TDESProvider.Mode = CipherMode.ECB;
            // Same key derivation and settings as Encrypt, so DecryptString2Bytes can reverse it.
            TDESProvider.Padding = PaddingMode.PKCS7;

            //Create an Encryptor for the Insrtance of the 3DES Crypto Service Provider
            ICryptoTransform DesEncrypt = TDESProvider.CreateEncryptor();
            //Return the base64 string of the encrypted bytes
            byte[] outarray = DesEncrypt.TransformFinalBlock(clearStringArray, 0, clearStringArray.Length);
            TDESProvider.Clear();
            return Convert.ToBase64String(outarray, 0, outarray.Length);
        }

        public static byte[] DecryptString2Bytes(String cipherString, String password)
        {
            //Convert the encrypted Base64 String to an Encrypted Byte Array
            Byte[] EncryptedByteArray = Convert.FromBase64String(cipherString);

            //Key array derived from the password
            Byte[] PasswordHashByteArray;
            //Create an instance of MD5 Crypto Service Provider
            MD5CryptoServiceProvider HashProvider = new MD5CryptoServiceProvider();

            //Create the key array
            PasswordHashByteArray = HashProvider.ComputeHash(
                System.Text.Encoding.UTF8.GetBytes(password));
            //Clear the MD5 so you can open another instance
            HashProvider.Clear();

            //Create an instnace of the 3DES Crypto Service Provider
            TripleDESCryptoServiceProvider TDESProvider = new TripleDESCryptoServiceProvider();
            //Set the Key to the key array
            TDESProvider.Key = PasswordHashByteArray;
            //Set the cipher mode and the padding mode
            TDESProvider.Mode = CipherMode.ECB;
            TDESProvider.Padding = PaddingMode.PKCS7;

            //Create a Decryptor instance from the TDES Provider.
            ICryptoTransform TDESDecrypter = TDESProvider.CreateDecryptor();
            TDESProvider.Clear();
            byte[] DecryptedByteArray = TDESDecrypter.TransformFinalBlock(EncryptedByteArray, 0, EncryptedByteArray.Length);
            return DecryptedByteArray;
        }
        #endregion

        /// <summary>
        /// Tra ve ID cua CPU may. Nen dung tham so nay de mo khoa phan mem
        /// </summary>
        /// <returns></returns>
        public static String GetCpuID()
        {
            // WMI query. It needs the management service and throws the generic CPU error when the
            // query fails.
            ManagementObjectSearcher searcher = new ManagementObjectSearcher("select * from Win32_Processor");
            try
            {
                //Lay theo kinh nghiem
                foreach (ManagementObject mo in searcher.Get())
                {
                    // Returns the id of the first processor that has the property. A null value
                    // throws and ends up as the same generic error.
                    if (mo.Properties["ProcessorId"] != null)
                    {
                        PropertyData pd = mo.Properties["ProcessorId"];
                        return pd.Value.ToString();

                    }
                }
                // Reached when no processor exposes ProcessorId.
                throw new Exception("Lỗi khi lấy thông tin CPU");
            }
            catch (Exception ex)
            {
                throw new Exception("Lỗi khi lấy thông tin CPU");
            }
        }

        /// <summary>
        /// Tra ve Mac address cua card mang. Dung tham so nay de mo khoa phan mem
        /// </summary>
        /// <returns></returns>
        public static String GetMacAddressID()
        {
            try
            {
                ManagementClass mc = new ManagementClass("Win32_NetworkAdapterConfiguration");
                ManagementObjectCollection moc = mc.GetInstances();
                String macAddress = String.Empty;
                foreach (ManagementObject mo in moc)
                {
                    // Keeps the first IP-enabled adapter only. The loop still runs to the end so
                    // every object gets disposed.
                    if (macAddress == String.Empty)
                    {
                        if ((bool)mo["IPEnabled"] == true) macAddress = mo["MacAddress"].ToString();
                    }
                    mo.Dispose();
                }
                // Colons are removed, so the result is twelve hex characters, or "" when no
                // adapter is IP-enabled.
                macAddress = macAddress.Replace(":", "");
                return macAddress;
            }
            catch (Exception ex)
            {
                throw new Exception("Lỗi khi lấy thông tin CPU");
            }
        }

        /// <summary>
        /// Tra ve chuoi bao hieu sql error
        /// </summary>
        /// <param name="sqlEx"></param>
        public static string GetSqlExceptionMessage(SqlException sqlEx)
        {
            return sqlEx.Message;
        }

        /// <summary>
        /// Goi trang help, mo trang help tuong ung
        /// </summary>
        /// <param name="objectName"></param>
        public static void ShowHelp(string objectName)
        {
            try
            {
                string helpfileValue = "";
                // Looks up a help page keyed by objectName and falls back to the general page when
                // no key is configured.
                helpfileValue = System.Configuration.ConfigurationSettings.AppSettings.Get(objectName);
                if (helpfileValue == null)
                {
                    helpfileValue = @"./Gioi thieu/Gioi thieu chung.htm";
                }
                string helpFileName = System.Configuration.ConfigurationSettings.AppSettings.Get("HelpFileName");
                // Any failure leaves the user with no help window and no message.
                Help.ShowHelp(null, helpFileName, helpfileValue);
            }
            catch (Exception ex)
            { }
        }
    }
}

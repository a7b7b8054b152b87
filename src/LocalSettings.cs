/*
 * Holds the per-machine settings (two database connections, sync direction and mode, store, form
 * and number-format values) and stores them as one encrypted text file, Settings.dat, under
 * CommonLib.ThuMucGoc. Save2File serializes the object with BinaryFormatter, turns the bytes into
 * text with CommonLib.EncryptBytes2String and a fixed key, and writes the file. LoadFromFile
 * reverses these steps through a binder that limits which types may be built, and returns a new
 * default object on any failure. The static HeThong is loaded once, when the type is first used.
 * ConnectString reloads the file whenever NeedReloadConnectString is set, which Save2File does
 * after each successful write.
 */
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
        /// This runs during type initialization and is not refreshed later. Save2File and
        /// ConnectString read and write the file on their own, so HeThong can differ from the file
        /// after a save.
        /// </summary>
        public static LocalSettings HeThong = LocalSettings.LoadFromFile();
        public string CpuID;
        public string SerialKey;
        public DateTime HanSuDung = new DateTime(2000, 1, 1);

        private static string _ConnectString = "";
        public static bool NeedReloadConnectString = true;
        public static string ConnectString
        {
            get
            {
                // The flag starts true, so the first read loads the file; after that the cached
                // string is returned until Save2File sets the flag again. For example, with expert
                // mode off, server srv, database db1 and user u, the result begins "SERVER = srv;
                // DATABASE = db1; UID= u;". The *2 connection fields are not used here.
                if (NeedReloadConnectString)
                {
                    LocalSettings localSettings = LocalSettings.LoadFromFile();
                    if (localSettings.UseExpertMode)
                    {
                        _ConnectString = localSettings.DB_ConnectionString;
                    }
                    else
                    {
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
        /// The getter always returns the fixed pattern. A value that is set only reaches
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


        public void Save2File()
        {
            // Any failure, from serializing to writing, is swallowed without a report, and
            // NeedReloadConnectString is then left as it was.
            try
            {
                string path = CommonLib.ThuMucGoc + @"\Settings.dat";

                System.IO.MemoryStream ms = new System.IO.MemoryStream();
                System.Runtime.Serialization.Formatters.Binary.BinaryFormatter formatter = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
                formatter.Serialize(ms, this);

                // GetBuffer returns the stream's whole internal array, which can be longer than
                // the bytes written. The extra zero bytes are encrypted too; when loading,
                // Deserialize stops at the end of the object graph.
                string stringSaveSetting = CommonLib.EncryptBytes2String(ms.GetBuffer(), "abc");

                // The old file is deleted only once the new text is ready; a failure in writing
                // after this point leaves no settings file, and the next load falls back to defaults.
                if (System.IO.File.Exists(path))
                    File.Delete(path);
                System.IO.StreamWriter sw = new System.IO.StreamWriter(path);
                sw.Write(stringSaveSetting);
                sw.Close();

                // This makes the next ConnectString read pick up the values just saved.
                NeedReloadConnectString = true;
            }
            catch { }
        }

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

                    byte[] raw = CommonLib.DecryptString2Bytes(encrypt, "abc");

                    //load setting
                    System.IO.MemoryStream ms = new System.IO.MemoryStream(raw);
                    System.Runtime.Serialization.Formatters.Binary.BinaryFormatter formatter = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
                    // The binder runs before any object is created, so a type it refuses ends the
                    // load in the catch below.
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
                // Through the setter this only changes _NumbericFormatString; the
                // NumbericFormatString getter still returns its fixed pattern.
                localSettings.NumbericFormatString = "###.###,";
            }
            catch
            {
                // A missing key, bad text, a refused type or a failed cast all end here. All
                // settings in memory reset to defaults, while the file on disk is left as it is.
                localSettings = new LocalSettings();
            }
            return localSettings;
        }

        private sealed class LocalSettingsBinder : System.Runtime.Serialization.SerializationBinder
        {
            /// <summary>
            /// The assembly name in the stream is ignored; names are looked up only in this
            /// assembly. For example, DongBoDuLieu.ChieuDongBo binds because it is an enum here,
            /// and DongBoDuLieu.LocalSettings binds as well. System.DateTime is not found in this
            /// assembly, so it is mapped explicitly. Any other name, such as
            /// System.Collections.Hashtable, ends as null and throws.
            /// </summary>
            public override Type BindToType(string assemblyName, string typeName)
            {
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
}

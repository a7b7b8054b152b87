/*
 * Creates throwaway databases by copying a template file into the SQL server's data folder, runs
 * SQL against them, and drives a DongBoDuLieu service instance through reflection. A Harness
 * instance makes a central and a branch database and moves the process's current directory into a
 * new temporary folder. Start then writes the settings file there and calls OnStart, and Dispose
 * calls OnStop and restores the old current directory. Tests share the current directory and the
 * settings, so test parallelization is turned off for the assembly.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Reflection;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DongBoDuLieu.Tests
{
    /// <summary>
    /// Databases on the SQL Server stand-in that scripts/test.sh starts (DONGBO_TEST_SQL_PORT,
    /// DONGBO_TEST_SQL_DATA, with template.sqlite made from db/schema.sql), and a service instance
    /// run from a working folder of its own, as mono-service runs it.
    /// </summary>
    public class Harness : IDisposable
    {
        /// <summary>
        /// Without the environment variables, port 14330 and a folder under /tmp are used.
        /// </summary>
        public static readonly string Port = Environment.GetEnvironmentVariable("DONGBO_TEST_SQL_PORT") ?? "14330";
        static readonly string DataFolder = Environment.GetEnvironmentVariable("DONGBO_TEST_SQL_DATA") ?? "/tmp/dongbo-test-data";
        public readonly string Central, Branch, Folder;
        /// <summary>
        /// Captured when the instance is built, before the constructor changes directory, so
        /// Dispose can return to it.
        /// </summary>
        readonly string _OldFolder = Directory.GetCurrentDirectory();
        public global::DongBoDuLieu.DongBoDuLieu Service;

        public Harness()
        {
            string id = Guid.NewGuid().ToString("N").Substring(0, 8);
            Central = NewDatabase("central_" + id);
            Branch = NewDatabase("branch_" + id);
            foreach (string db in new[] { Central, Branch })
                Sql(db, "INSERT INTO Store (StoreID, Name) VALUES (1, N'Trung tam'), (2, N'Tram 1')");
            Folder = Path.Combine(Path.GetTempPath(), "dongbo_" + id);
            Directory.CreateDirectory(Folder);
            // The service and the settings files resolve their paths against this folder.
            Directory.SetCurrentDirectory(Folder);
        }

        public static string NewDatabase(string name)
        {
            File.Copy(Path.Combine(DataFolder, "template.sqlite"), Path.Combine(DataFolder, name + ".db"));
            return name;
        }

        public static string ConnectionString(string db)
        {
            return string.Format("SERVER = 127.0.0.1,{0}; DATABASE = {1}; UID= sa; PWD=x", Port, db);
        }

        public static object Sql(string db, string sql, params object[] values)
        {
            using (SqlConnection cn = new SqlConnection(ConnectionString(db)))
            {
                cn.Open();
                SqlCommand cmd = new SqlCommand(sql, cn);
                for (int i = 0; i < values.Length; i++) cmd.Parameters.AddWithValue("@p" + i, values[i]);
                return cmd.ExecuteScalar();
            }
        }

        public static int Count(string db, string table)
        {
            return Convert.ToInt32(Sql(db, "SELECT COUNT(*) FROM " + table));
        }

        /// <summary>The 13 lines of c:\SynSettings.txt, in the working folder.</summary>
        public void WriteSettings(string server, ChieuDongBo chieu, KieuDongBo kieu, int chuKy = 1)
        {
            // On Unix the Windows-style name is not rooted, so Path.Combine keeps it as a literal
            // file name inside Folder; the 13 lines hold server, user, password and database for
            // central and then branch, the two store names, the period, and direction and kind as
            // integers.
            File.WriteAllLines(Path.Combine(Folder, @"c:\SynSettings.txt"), new[] {
                server, "sa", "pw1", Central, server, "sa", "pw2", Branch, "Trung tam", "Tram 1",
                chuKy.ToString(), ((int)chieu).ToString(), ((int)kieu).ToString() });
        }

        public void Start(ChieuDongBo chieu = ChieuDongBo.TrungTamDenTram, KieuDongBo kieu = KieuDongBo.DongBoToanBo)
        {
            WriteSettings("127.0.0.1," + Port, chieu, kieu);
            Service = new global::DongBoDuLieu.DongBoDuLieu();
            // The string array is wrapped in its own object array so params passes it as OnStart's
            // single argument.
            Call("OnStart", new object[] { new string[0] });
        }

        public object Call(string method, params object[] args)
        {
            // NonPublic is included so methods that are not public can be reached as well; an
            // unknown name makes GetMethod return null and Invoke then throw.
            return typeof(global::DongBoDuLieu.DongBoDuLieu).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).Invoke(Service, args);
        }

        public string Log
        {
            get
            {
                // An absent log file reads as empty text.
                string path = Path.Combine(Folder, @"C:\LoiDongBo.txt");
                return File.Exists(path) ? File.ReadAllText(path) : "";
            }
        }

        public void Dispose()
        {
            // OnStop is called only when Start created a service.
            if (Service != null) Call("OnStop");
            Directory.SetCurrentDirectory(_OldFolder);
        }
    }
}

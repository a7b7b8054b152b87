/*
 * Tests CommonLib's document numbering, server time and closing-date lookups, money and date text,
 * and encryption, plus the LocalSettings file round trip. The database tests first call
 * UseDatabase, which copies a fresh database and saves its name into the shared HeThong settings,
 * so every later CommonLib call reaches it. The rows each test then inserts through Harness.Sql
 * change what CommonLib returns.
 */
using System;
using Xunit;

namespace DongBoDuLieu.Tests
{
    public class CommonLibTests
    {
        // A new database on the stand-in, named in Settings.dat so that LocalSettings.ConnectString reads it.
        static string UseDatabase()
        {
            // The eight hex characters from a new Guid give each call a new file name, which
            // Harness.NewDatabase needs because File.Copy throws when the target exists.
            string db = Harness.NewDatabase("common_" + Guid.NewGuid().ToString("N").Substring(0, 8));
            LocalSettings s = LocalSettings.HeThong;
            // With expert mode off, ConnectString is built from the server, name, user and
            // password fields set below.
            s.UseExpertMode = false;
            s.DB_Server = "127.0.0.1," + Harness.Port;
            s.DB_Name = db;
            s.DB_UID = "sa";
            s.DB_PASS = "x";
            s.MayTinhID = 1;
            // Saving must come last, after every field is set, or CommonLib would still read the
            // previous database name.
            s.Save2File();
            return db;
        }

        [Fact]
        public void DocumentNumbersFollowTheNewestInTheDatabase()
        {
            string db = UseDatabase();
            // On an empty ChungTu table numbering starts at 1, zero-padded to the given width; the
            // expected leading 01 appears only when the third argument is true.
            Assert.Equal("01PN0001", CommonLib.GetSoChungTuMacDinh("PN", 4, true));
            Assert.Equal("PX001", CommonLib.GetSoChungTuMacDinh("PX", 3, false));
            Assert.Equal("HD0001", CommonLib.GetSoHieuMacDinh("ChungTu", "", "HD", 4));

            Harness.Sql(db, "INSERT INTO ChungTu (ChungTuID, So) VALUES (1, N'01PN0001'), (2, N'PX007'), (3, N'HD0041')");
            Harness.Sql(db, "INSERT INTO LoaiChungTu (LoaiChungTuID, TienToSoHieuMacDinh, DoDaiSoHieuMacDinh) VALUES (5, N'PN', 4)");
            // Each number is the newest stored one plus one with its width kept: 01PN0001 gives
            // 01PN0002, PX007 gives PX008, HD0041 gives HD0042.
            Assert.Equal("01PN0002", CommonLib.GetSoChungTuMacDinh("PN", 4, true));
            Assert.Equal("PX008", CommonLib.GetSoChungTuMacDinh("PX", 3, false));
            Assert.Equal("HD0042", CommonLib.GetSoHieuMacDinh("ChungTu", "So", "HD", 4));
            // Type 5 stores prefix PN and width 4, so this overload is expected to match the
            // ("PN", 4, true) call above; type 6 has no LoaiChungTu row and gives empty text.
            Assert.Equal("01PN0002", CommonLib.GetSoChungTuMacDinh(5));
            Assert.Equal("", CommonLib.GetSoChungTuMacDinh(6));
        }

        [Fact]
        public void ServerTimeAndLatestClosingDate()
        {
            string db = UseDatabase();
            Assert.InRange(CommonLib.GetSystemDateTime(), DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
            DateTime day = new DateTime(2026, 2, 3);
            // Only the date part is checked; the time of day comes from the server.
            Assert.Equal(day, CommonLib.GetSystemTimeOfDate(day).Date);

            // With no closing voucher and no lock row, a fixed fallback date is expected.
            Assert.Equal(new DateTime(1900, 1, 1), CommonLib.GetThoiDiemKetChuyenGanNhat());
            // Row 1 has type 302, which the later comment calls a closing voucher; row 2 is a
            // later voucher of type 1 that must not count as a closing date.
            Harness.Sql(db, "INSERT INTO ChungTu (ChungTuID, So, Ngay, LoaiChungTuID) VALUES (1, N'KC01', @p0, 302), (2, N'PN01', @p1, 1)",
                new DateTime(2026, 3, 31), new DateTime(2026, 9, 1));
            Harness.Sql(db, "INSERT INTO ThoiDiemKhoaSo (ThoiDiemKhoaSoID, ThoiDiem) VALUES (1, @p0)", new DateTime(2026, 6, 30));
            // The lock time is later than the closing voucher and wins, so the newer of the two
            // sources is expected.
            Assert.Equal(new DateTime(2026, 6, 30), CommonLib.GetThoiDiemKetChuyenGanNhat());
            Assert.Equal(new DateTime(2026, 3, 31), CommonLib.GetThoiDiemKetChuyenGanNhat(new DateTime(2026, 5, 1)));
            // A cutoff equal to the voucher's own date excludes it, so the comparison is strict
            // and the fallback comes back.
            Assert.Equal(new DateTime(1900, 1, 1), CommonLib.GetThoiDiemKetChuyenGanNhat(new DateTime(2026, 3, 31)));

            // A later closing voucher, stored after the first one, is the newest.
            Harness.Sql(db, "INSERT INTO ChungTu (ChungTuID, So, Ngay, LoaiChungTuID) VALUES (3, N'KC02', @p0, 302)", new DateTime(2026, 8, 31));
            Assert.Equal(new DateTime(2026, 8, 31), CommonLib.GetThoiDiemKetChuyenGanNhat());
            Assert.Equal(new DateTime(2026, 8, 31), CommonLib.GetThoiDiemKetChuyenGanNhat(new DateTime(2026, 9, 15)));
        }

        [Fact]
        public void AmountsAndDatesAsText()
        {
            // A zero thousands group is still read out as "không nghìn", and the second argument
            // replaces the default currency word.
            Assert.Equal("Hai tỉ ba trăm triệu không nghìn đồng", CommonLib.DocTien(2300000000));
            Assert.Equal("Hai tỉ ba trăm triệu không nghìn USD", CommonLib.DocTien(2300000000, "USD"));
            // A zero tens digit followed by a units digit is read as "linh".
            Assert.Equal("Một trăm linh năm nghìn hai trăm mười ba đồng", CommonLib.DocTien(105213));
            Assert.Equal("Không đồng", CommonLib.DocTien(0));
            // The fraction .89 is dropped rather than rounded up, and thousands are split with
            // dots.
            Assert.Equal("1.234.567", CommonLib.Double2Money(1234567.89));
            Assert.Equal("-1.005", CommonLib.Double2Money(-1005));
            // Day and month have no leading zeros; SQLDate puts the month first and uses dashes.
            Assert.Equal("3/2/2026", CommonLib.DateTimeVNToString(new DateTime(2026, 2, 3)));
            Assert.Equal("2-3-2026", CommonLib.SQLDate(new DateTime(2026, 2, 3)));
        }

        [Fact]
        public void EncryptionRoundTripsAndMd5()
        {
            string cipher = CommonLib.Encrypt("Mật khẩu", "khóa");
            Assert.NotEqual("Mật khẩu", cipher);
            Assert.Equal("Mật khẩu", CommonLib.Decrypt(cipher, "khóa"));
            // A wrong key is expected to make Decrypt throw rather than return wrong text.
            Assert.ThrowsAny<Exception>(() => CommonLib.Decrypt(cipher, "khóa khác"));
            byte[] data = { 0, 1, 2, 250 };
            // Bytes 0 and 250 must survive the trip through the string form unchanged.
            Assert.Equal(data, CommonLib.DecryptString2Bytes(CommonLib.EncryptBytes2String(data, "abc"), "abc"));
            // The digest is expected as upper-case hex.
            Assert.Equal("900150983CD24FB0D6963F7D28E17F72", CommonLib.MaHoaMD5("abc"));
        }

        [Fact]
        public void SettingsFileGivesBackTheSavedValues()
        {
            // A new instance, not HeThong, so the test checks only what Save2File writes and
            // LoadFromFile reads back.
            LocalSettings saved = new LocalSettings();
            saved.DB_Server = "srv";
            saved.DB_Name = "shop";
            saved.DB_UID = "u";
            saved.DB_PASS = "p";
            saved.ChieuDongBo = ChieuDongBo.TramDenTrungTam;
            saved.LastUpdate = new DateTime(2026, 1, 2, 3, 4, 5);
            saved.Save2File();

            LocalSettings loaded = LocalSettings.LoadFromFile();
            Assert.Equal(new object[] { "srv", "shop", "u", "p", ChieuDongBo.TramDenTrungTam, new DateTime(2026, 1, 2, 3, 4, 5) },
                new object[] { loaded.DB_Server, loaded.DB_Name, loaded.DB_UID, loaded.DB_PASS, loaded.ChieuDongBo, loaded.LastUpdate });
            // Without expert mode the four saved fields fill a fixed connection-string pattern.
            Assert.Equal("SERVER = srv; DATABASE = shop; UID= u; PWD=p", LocalSettings.ConnectString);

            saved.UseExpertMode = true;
            saved.DB_ConnectionString = "Data Source=x";
            saved.Save2File();
            // Once expert mode is saved, the stored connection string is returned as it stands and
            // the separate fields are ignored.
            Assert.Equal("Data Source=x", LocalSettings.ConnectString);
        }
    }
}

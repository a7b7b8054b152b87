/*
 * Runs the service's OnStart by reflection through Harness.Call and checks what it does with the
 * settings file. A well-formed file fills LocalSettings.HeThong, and the failed connection to an
 * unreachable central server is logged. A malformed line makes OnStart throw a FormatException
 * whose message also goes to the log.
 */
using System;
using System.IO;
using System.Reflection;
using Xunit;

namespace DongBoDuLieu.Tests
{
    public class ServiceStartTests
    {
        [Fact]
        public void OnStartMapsTheThirteenLinesAndLogsTheConnectionError()
        {
            using (Harness h = new Harness())
            {
                // Nothing listens on port 1 of this machine: the central database can't be reached.
                h.WriteSettings("127.0.0.1,1", ChieuDongBo.TramDenTrungTam, KieuDongBo.DongBoTheoBlock, 30);
                h.Service = new global::DongBoDuLieu.DongBoDuLieu();
                h.Call("OnStart", new object[] { new string[0] });

                LocalSettings s = LocalSettings.HeThong;
                // These ten strings, with the cycle, direction and mode checked below, make the
                // thirteen settings.
                Assert.Equal(new[] { "127.0.0.1,1", "sa", "pw1", h.Central, "127.0.0.1,1", "sa", "pw2", h.Branch, "Trung tam", "Tram 1" },
                    new[] { s.DB_Server, s.DB_UID, s.DB_PASS, s.DB_Name, s.DB_Server2, s.DB_UID2, s.DB_PASS2, s.DB_Name2, s.StoreName1, s.StoreName2 });
                Assert.Equal(30, s.ChuKyTuDongDongBo);
                Assert.Equal(ChieuDongBo.TramDenTrungTam, s.ChieuDongBo);
                Assert.Equal(KieuDongBo.DongBoTheoBlock, s.KieuDongBo);
                Assert.Contains("Lỗi kết nối đến CSDL Trung tâm", h.Log);
            }
        }

        [Fact]
        public void OnStartWithABadSettingsLineLogsTheErrorFailsAndStops()
        {
            using (Harness h = new Harness())
            {
                h.WriteSettings("127.0.0.1," + Harness.Port, ChieuDongBo.TrungTamDenTram, KieuDongBo.DongBoToanBo);
                // Path.Combine returns the second argument alone when it is rooted, so on Windows
                // this is the fixed c:\ path; elsewhere it names a file inside the harness folder.
                string file = Path.Combine(h.Folder, @"c:\SynSettings.txt");
                string[] lines = File.ReadAllLines(file);
                // Index 10, the eleventh line, gets non-numeric text so that parsing it throws a
                // FormatException.
                lines[10] = "mỗi phút";
                File.WriteAllLines(file, lines);
                h.Service = new global::DongBoDuLieu.DongBoDuLieu();
                // Call invokes by reflection, so OnStart's exception arrives wrapped in a
                // TargetInvocationException.
                Exception ex = Assert.Throws<TargetInvocationException>(() => h.Call("OnStart", new object[] { new string[0] }));
                Assert.IsType<FormatException>(ex.InnerException);
                Assert.Contains(ex.InnerException.Message, h.Log);
                // Leaving the using block runs OnStop with no timer made.
            }
        }
    }
}

/*
 * Checks that clicking the tray menu's start item runs a sync pass at once. After the service
 * starts, a central item and its SynInfo entry for store 2 are inserted. The private menu field is
 * then read by reflection and clicked. The item must reach the branch and its entry must leave
 * SynInfo.
 */
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace DongBoDuLieu.Tests
{
    public class TrayMenuTests
    {
        [Fact]
        public void StartSyncMenuItemRunsAPass()
        {
            using (Harness h = new Harness())
            {
                h.Start(ChieuDongBo.TrungTamDenTram);
                Harness.Sql(h.Central, "INSERT INTO VatTuHangHoa (ID, Ma, Ten) VALUES (1, N'HH1', N'Từ menu')");
                Harness.Sql(h.Central, "INSERT INTO SynInfo VALUES (1, 2, N'VatTuHangHoa', 1, 1)");

                // The field is private and found by its exact name; if it is renamed, GetField
                // returns null and GetValue throws.
                ToolStripMenuItem item = (ToolStripMenuItem)typeof(global::DongBoDuLieu.DongBoDuLieu)
                    .GetField("bắtĐầuĐồngBộToolStripMenuItem", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(h.Service);
                item.PerformClick();

                Assert.Equal("Từ menu", Harness.Sql(h.Branch, "SELECT Ten FROM VatTuHangHoa WHERE ID = 1"));
                Assert.Equal(0, Harness.Count(h.Central, "SynInfo"));
            }
        }
    }
}

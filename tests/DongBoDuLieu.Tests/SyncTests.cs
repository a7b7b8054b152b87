/*
 * Runs whole sync passes between the two harness databases, central and branch. Each test seeds
 * rows plus SynInfo entries, then starts the service with a direction and, where given, a mode. It
 * then checks the target rows, that entries which moved left SynInfo, and the log text. The
 * helpers bind their arguments to @p0, @p1 and so on in order. The cases cover each direction,
 * both at once, date columns in document tables, block mode over several passes, a table the
 * target lacks, and the timer cycle.
 */
using System;
using System.Text.RegularExpressions;
using Xunit;

namespace DongBoDuLieu.Tests
{
    public class SyncTests
    {
        // The branch is store 2: central holds the entries pending for it; the branch holds those
        // pending for the central store, 1.
        static void Pending(string db, int storeID, int synInfoID, string table, int recordID, ChangeType type)
        {
            // The enum is cast to int because the column holds its number.
            Harness.Sql(db, "INSERT INTO SynInfo (SynInfoID, StoreID, TableName, RecordID, ChangeType) VALUES (@p0, @p1, @p2, @p3, @p4)",
                synInfoID, storeID, table, recordID, (int)type);
        }

        static void Item(string db, int id, string ten)
        {
            // Ma is built from the id, so id 7 gives "HH7".
            Harness.Sql(db, "INSERT INTO VatTuHangHoa (ID, Ma, Ten) VALUES (@p0, @p1, @p2)", id, "HH" + id, ten);
        }

        static object Ten(string db, int id)
        {
            // The delete checks expect null here when the row is absent.
            return Harness.Sql(db, "SELECT Ten FROM VatTuHangHoa WHERE ID = @p0", id);
        }

        // Source: an insert of item 1, an update of item 2, a delete of item 3, all pending.
        static void ThreeChanges(string source, string target, int storeID)
        {
            Item(source, 1, "Mới");
            Item(source, 2, "Tên mới");
            // The target already holds item 2 under its old name and item 3, so the update and the
            // delete have rows to act on.
            Item(target, 2, "Tên cũ");
            Item(target, 3, "Đã xóa");
            Pending(source, storeID, 1, "VatTuHangHoa", 1, ChangeType.Insert);
            Pending(source, storeID, 2, "VatTuHangHoa", 2, ChangeType.Update);
            Pending(source, storeID, 3, "VatTuHangHoa", 3, ChangeType.Delete);
        }

        static void AssertThreeChangesArrived(string source, string target)
        {
            Assert.Equal("Mới", Ten(target, 1));
            Assert.Equal("Tên mới", Ten(target, 2));
            Assert.Null(Ten(target, 3));
            // Every entry that moved is gone from the source's SynInfo.
            Assert.Equal(0, Harness.Count(source, "SynInfo"));
        }

        [Fact]
        public void CentralToBranchMovesInsertUpdateAndDelete()
        {
            using (Harness h = new Harness())
            {
                // Store 2 is the branch, so these entries wait in central for it.
                ThreeChanges(h.Central, h.Branch, 2);
                h.Start(ChieuDongBo.TrungTamDenTram);
                AssertThreeChangesArrived(h.Central, h.Branch);
                Assert.Contains("Đã đồng bộ xong!\nĐược 3 bản ghi.", h.Log);
            }
        }

        [Fact]
        public void BranchToCentralMovesInsertUpdateAndDelete()
        {
            using (Harness h = new Harness())
            {
                ThreeChanges(h.Branch, h.Central, 1);
                h.Start(ChieuDongBo.TramDenTrungTam);
                AssertThreeChangesArrived(h.Branch, h.Central);
            }
        }

        [Fact]
        public void OneWayPassLeavesTheOtherSidePending()
        {
            using (Harness h = new Harness())
            {
                Item(h.Branch, 7, "Ở trạm");
                // The entry is queued on the branch for store 1, and a central-to-branch pass
                // leaves it, so it is still there afterwards.
                Pending(h.Branch, 1, 1, "VatTuHangHoa", 7, ChangeType.Insert);
                h.Start(ChieuDongBo.TrungTamDenTram);
                Assert.Null(Ten(h.Central, 7));
                Assert.Equal(1, Harness.Count(h.Branch, "SynInfo"));
                Assert.Contains("Không có bản ghi cần đồng bộ!", h.Log);
            }
        }

        [Fact]
        public void TwoWayPassMovesBothSides()
        {
            using (Harness h = new Harness())
            {
                Item(h.Central, 1, "Từ trung tâm");
                Pending(h.Central, 2, 1, "VatTuHangHoa", 1, ChangeType.Insert);
                Item(h.Branch, 2, "Từ trạm");
                Harness.Sql(h.Branch, "INSERT INTO NhomVatTuHangHoa (ID, Ten) VALUES (5, N'Nhóm')");
                Pending(h.Branch, 1, 1, "VatTuHangHoa", 2, ChangeType.Insert);
                // A second table in the same pass checks that entries for different tables both
                // move.
                Pending(h.Branch, 1, 2, "NhomVatTuHangHoa", 5, ChangeType.Insert);
                h.Start(ChieuDongBo.HaiChieu);
                Assert.Equal("Từ trung tâm", Ten(h.Branch, 1));
                Assert.Equal("Từ trạm", Ten(h.Central, 2));
                Assert.Equal("Nhóm", Harness.Sql(h.Central, "SELECT Ten FROM NhomVatTuHangHoa WHERE ID = 5"));
                Assert.Equal(0, Harness.Count(h.Central, "SynInfo") + Harness.Count(h.Branch, "SynInfo"));
            }
        }

        [Fact]
        public void DocumentTablesAreKeyedByTheirOwnIDColumn()
        {
            using (Harness h = new Harness())
            {
                // The date includes seconds, so the check below shows the value arrives unchanged;
                // RecordID 9 is matched against ChungTuID.
                Harness.Sql(h.Central, "INSERT INTO ChungTu (ChungTuID, So, Ngay, LoaiChungTuID) VALUES (9, N'PN0009', @p0, 1)", new DateTime(2026, 3, 4, 5, 6, 7));
                Pending(h.Central, 2, 1, "ChungTu", 9, ChangeType.Insert);
                h.Start(ChieuDongBo.TrungTamDenTram);
                Assert.Equal(new DateTime(2026, 3, 4, 5, 6, 7), Harness.Sql(h.Branch, "SELECT Ngay FROM ChungTu WHERE ChungTuID = 9"));
            }
        }

        [Fact]
        public void BlockModeRepeatsUntilNothingIsPending()
        {
            using (Harness h = new Harness())
            {
                // With 130 entries, block mode takes a pass of 100 and then one of 30, and the log
                // shows both counts.
                for (int i = 1; i <= 130; i++)
                {
                    Item(h.Central, i, "Hàng " + i);
                    Pending(h.Central, 2, i, "VatTuHangHoa", i, ChangeType.Insert);
                }
                h.Start(ChieuDongBo.TrungTamDenTram, KieuDongBo.DongBoTheoBlock);
                Assert.Equal(130, Harness.Count(h.Branch, "VatTuHangHoa"));
                Assert.Equal(0, Harness.Count(h.Central, "SynInfo"));
                Assert.Contains("Được 100 bản ghi.", h.Log);
                Assert.Contains("Được 30 bản ghi.", h.Log);
            }
        }

        [Fact]
        public void BlockModeStopsOnceAPassRemovesNothing()
        {
            using (Harness h = new Harness())
            {
                Item(h.Central, 1, "Sang");
                Pending(h.Central, 2, 1, "VatTuHangHoa", 1, ChangeType.Insert);
                // Item 9 is no longer in central: its entry stays pending after each pass.
                Pending(h.Central, 2, 2, "VatTuHangHoa", 9, ChangeType.Insert);
                h.Start(ChieuDongBo.TrungTamDenTram, KieuDongBo.DongBoTheoBlock);
                Assert.Equal("Sang", Ten(h.Branch, 1));
                Assert.Equal(1, Harness.Count(h.Central, "SynInfo"));
                // The first pass moves item 1 and the second removes nothing, which ends the loop:
                // two completion messages and no timeout.
                Assert.Equal(2, Regex.Matches(h.Log, "Đã đồng bộ xong!").Count);
                Assert.DoesNotContain("Timeout", h.Log);
            }
        }

        [Fact]
        public void RowWhoseTableTheTargetLacksIsReportedAndTheOthersMove()
        {
            using (Harness h = new Harness())
            {
                // The table exists only in central, so the insert at the branch fails while the
                // other entry still moves.
                Harness.Sql(h.Central, "CREATE TABLE KhoHang (ID INT NOT NULL PRIMARY KEY, Ten NVARCHAR(50))");
                Harness.Sql(h.Central, "INSERT INTO KhoHang (ID, Ten) VALUES (4, N'Kho 4')");
                Pending(h.Central, 2, 1, "KhoHang", 4, ChangeType.Insert);
                Item(h.Central, 1, "Vẫn sang");
                Pending(h.Central, 2, 2, "VatTuHangHoa", 1, ChangeType.Insert);
                h.Start(ChieuDongBo.TrungTamDenTram);
                Assert.Equal("Vẫn sang", Ten(h.Branch, 1));
                Assert.Equal(1, Harness.Count(h.Central, "SynInfo"));
                // The server's error text and the count, 1 of 2, both reach the log.
                Assert.Contains("Invalid object name 'KhoHang'", h.Log);
                Assert.Contains("Chỉ đồng bộ được : 1 / 2 bản ghi.", h.Log);
            }
        }

        [Fact]
        public void TimerRunsAPassOnlyOnceTheCycleHasPassed()
        {
            using (Harness h = new Harness())
            {
                h.Start(ChieuDongBo.TrungTamDenTram);
                Item(h.Central, 1, "Theo chu kỳ");
                Pending(h.Central, 2, 1, "VatTuHangHoa", 1, ChangeType.Insert);

                // With LastUpdate set to now, the cycle has not passed, so the event leaves the
                // entry pending.
                LocalSettings.HeThong.LastUpdate = DateTime.Now;
                h.Call("OnTimedEvent", new object[] { null });
                Assert.Equal(1, Harness.Count(h.Central, "SynInfo"));

                // Two minutes back lies past the cycle that Start configured, so this call runs a
                // pass.
                LocalSettings.HeThong.LastUpdate = DateTime.Now.AddMinutes(-2);
                h.Call("OnTimedEvent", new object[] { null });
                Assert.Equal("Theo chu kỳ", Ten(h.Branch, 1));
                Assert.Equal(0, Harness.Count(h.Central, "SynInfo"));
            }
        }
    }
}

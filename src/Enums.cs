namespace DongBoDuLieu
{
    // Loại thay đổi ghi trong cột ChangeType của bảng SynInfo
    public enum ChangeType
    {
        None = 0,
        Insert = 1,
        Update = 2,
        Delete = 3
    }

    // Chiều đồng bộ: dòng 12 của tệp c:\SynSettings.txt
    public enum ChieuDongBo
    {
        HaiChieu = 0,
        TrungTamDenTram = 1,
        TramDenTrungTam = 2
    }

    // Kiểu đồng bộ: dòng 13 của tệp c:\SynSettings.txt
    public enum KieuDongBo
    {
        DongBoToanBo = 0,
        DongBoTheoBlock = 1
    }

    public enum HinhThucKeToan
    {
        NhatKyChung = 0
    }

    public enum ExceptionType
    {
    }
}

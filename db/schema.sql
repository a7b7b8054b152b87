-- Các bảng mà chương trình đồng bộ và CommonLib dùng (T-SQL thuần, SQL Server và bản thay thế đều nhận)
CREATE TABLE Store (
    StoreID INT NOT NULL PRIMARY KEY,
    Name NVARCHAR(100) NOT NULL
);

-- Thứ tự cột cố định: SynData đọc theo vị trí (0 SynInfoID, 1 StoreID, 2 TableName, 3 RecordID, 4 ChangeType)
CREATE TABLE SynInfo (
    SynInfoID INT NOT NULL PRIMARY KEY,
    StoreID INT NOT NULL REFERENCES Store (StoreID),
    TableName NVARCHAR(100) NOT NULL,
    RecordID INT NOT NULL,
    ChangeType INT NOT NULL
);

CREATE TABLE NhomVatTuHangHoa (
    ID INT NOT NULL PRIMARY KEY,
    Ten NVARCHAR(200) NULL
);

CREATE TABLE VatTuHangHoa (
    ID INT NOT NULL PRIMARY KEY,
    Ma NVARCHAR(50) NULL,
    Ten NVARCHAR(200) NULL
);

CREATE TABLE DoiTuongNghiepVu (
    ID INT NOT NULL PRIMARY KEY,
    Ten NVARCHAR(200) NULL
);

CREATE TABLE LoaiChungTu (
    LoaiChungTuID INT NOT NULL PRIMARY KEY,
    TienToSoHieuMacDinh NVARCHAR(20) NULL,
    DoDaiSoHieuMacDinh INT NULL
);

CREATE TABLE ChungTu (
    ChungTuID INT NOT NULL PRIMARY KEY,
    So NVARCHAR(50) NULL,
    Ngay DATETIME NULL,
    LoaiChungTuID INT NULL
);

CREATE TABLE KhoanMucChungTu (
    KhoanMucChungTuID INT NOT NULL PRIMARY KEY,
    ChungTuID INT NOT NULL REFERENCES ChungTu (ChungTuID),
    VatTuHangHoa1ID INT NULL REFERENCES VatTuHangHoa (ID)
);

CREATE TABLE ThoiDiemKhoaSo (
    ThoiDiemKhoaSoID INT NOT NULL PRIMARY KEY,
    ThoiDiem DATETIME NOT NULL
);

-- The licence database: tables, procedures and first rows.
CREATE TABLE ClientMaster (
    ClientId NVARCHAR(50) PRIMARY KEY,
    Pan NVARCHAR(20) NOT NULL,
    CName NVARCHAR(250),
    CAddress NVARCHAR(250),
    Email NVARCHAR(250),
    Mobile NVARCHAR(15),
    Alias NVARCHAR(200),
    Branches INT,
    Terminals INT,
    ConcurrentUsers INT,
    LicenseExpiryDate DATETIME,
    lastModifiedBy NVARCHAR(50),
    appId NVARCHAR(100),
    isIrdBillingApproved BIT NOT NULL DEFAULT 0,
    isOffline BIT NOT NULL DEFAULT 0,
    BillingPatch INT NOT NULL DEFAULT 0,
    BackendPatch INT NOT NULL DEFAULT 0,
    WinKotPatch INT NOT NULL DEFAULT 0,
    isDemo BIT NOT NULL DEFAULT 0
);
CREATE UNIQUE INDEX UX_ClientMaster_Pan ON ClientMaster (Pan);
CREATE TABLE ClientServers (ServerId NVARCHAR(50) PRIMARY KEY, ClientId NVARCHAR(50), ServerName NVARCHAR(50), ServerAddress NVARCHAR(500), InitialCatalog NVARCHAR(500));
CREATE TABLE ClientServerCredentials (CredentialId NVARCHAR(50) PRIMARY KEY, ServerId NVARCHAR(50), UserName NVARCHAR(500), Password NVARCHAR(500));
CREATE TABLE ServerAccessApproval (
    ID INTEGER IDENTITY(1,1) PRIMARY KEY,
    CredentialId NVARCHAR(50),
    RequestingUser NVARCHAR(30),
    RequestStamp DATETIME,
    IsApproved BIT NOT NULL DEFAULT 0,
    IsDenied BIT NOT NULL DEFAULT 0,
    Approver NVARCHAR(30),
    ApproveStamp DATETIME,
    AccessExpiry DATETIME,
    Remarks NVARCHAR(500)
);
CREATE TABLE ServerAccessLog (UserName NVARCHAR(30), [Action] NVARCHAR(100), Reference NVARCHAR(100), LogTime DATETIME);
CREATE TABLE SeriesCounter (Series NVARCHAR(50) PRIMARY KEY, CurNo INT NOT NULL);

CREATE TABLE ClientList (
    CompanyName NVARCHAR(250),
    CompanyPan NVARCHAR(50),
    Branch NVARCHAR(50),
    Terminal NVARCHAR(50),
    HostName NVARCHAR(100),
    AppName NVARCHAR(100),
    BuildNo INT,
    CheckOnlineLicense INT,
    LicenseExpiryDate DATE,
    LastLoginDate DATETIME,
    LicenseMessage NVARCHAR(500)
);
CREATE TABLE AppMinVersion (AppName NVARCHAR(100) PRIMARY KEY, MinBuildNo INT);
CREATE TABLE Holidays ([DATE] DATE PRIMARY KEY);
CREATE TABLE LicenseUpdateLog (CompanyPan NVARCHAR(50), OldExpDate DATETIME, NewExpDate DATETIME, UpdateDate DATETIME, UpdateBy NVARCHAR(30), Remarks NVARCHAR(500));
CREATE TABLE S3BackupLog (BucketName NVARCHAR(100), FileName NVARCHAR(500), FileSize FLOAT, LogDate DATETIME);
CREATE TABLE ClientBackupLog (CompanyPan NVARCHAR(50), Branch NVARCHAR(50), PhiscalId NVARCHAR(50), BackupDate DATETIME);
CREATE TABLE OTP (PWD NVARCHAR(10), OTPTIME DATETIME, UNAME NVARCHAR(30));

CREATE TABLE ClientBranches (ClientId NVARCHAR(50), CompanyPan NVARCHAR(50), BranchCode NVARCHAR(50), BranchName NVARCHAR(250), [Status] BIT, LicenseExpiryDate DATETIME, registeredOn DATETIME);
CREATE UNIQUE INDEX UX_ClientBranches ON ClientBranches (ClientId, CompanyPan, BranchCode);
CREATE TABLE ClientTerminal (
    ClientId NVARCHAR(50),
    DeviceFingerPrint NVARCHAR(250),
    CompanyPan NVARCHAR(50),
    BranchCode NVARCHAR(50),
    TerminalCode NVARCHAR(50),
    TerminalName NVARCHAR(250),
    Hostname NVARCHAR(100),
    [Status] BIT,
    BillingAppBuildNo INT,
    BillingAppLastLogin DATETIME,
    BackentAppBuildNo INT,
    BackendAppLastLogin DATETIME
);
CREATE UNIQUE INDEX UX_ClientTerminal ON ClientTerminal (ClientId, CompanyPan, DeviceFingerPrint);

CREATE TABLE UserProfiles (UNAME NVARCHAR(30) PRIMARY KEY, [PASSWORD] NVARCHAR(100), EncryptedPwd NVARCHAR(500), EMAIL NVARCHAR(200), [Disabled] BIT NOT NULL DEFAULT 0);
CREATE TABLE UserRoles (UNAME NVARCHAR(30), [Role] NVARCHAR(50));
CREATE TABLE Roles ([Role] NVARCHAR(50) PRIMARY KEY, [Description] NVARCHAR(250), AccessBy NVARCHAR(250));

CREATE TABLE PartyLedger (ACID NVARCHAR(50), TrnDate DATE, VchrNo NVARCHAR(50), Particulars NVARCHAR(500), Dr DECIMAL(18, 2) NOT NULL DEFAULT 0, Cr DECIMAL(18, 2) NOT NULL DEFAULT 0);
GO

-- One row a company; @Flag 1 keeps only expired licences. @CompanyName and @CompanyPan, when given, pick one company.
CREATE PROCEDURE SP_ClientList @Flag INT = NULL, @CompanyName NVARCHAR(250) = NULL, @CompanyPan NVARCHAR(50) = NULL
AS
SELECT MAX(CompanyName) CompanyName, CompanyPan, COUNT(DISTINCT HostName) HostCount, COUNT(DISTINCT Branch) BranchCount,
    COUNT(DISTINCT CONCAT(Branch, '/', Terminal)) TerminalCount, MAX(LastLoginDate) LastActivity, MAX(LicenseExpiryDate) LicenseExpiryDate
FROM ClientList
WHERE (@CompanyName IS NULL OR CompanyName LIKE @CompanyName ESCAPE '\') AND (@CompanyPan IS NULL OR CompanyPan LIKE @CompanyPan ESCAPE '\')
GROUP BY CompanyPan
HAVING ISNULL(@Flag, 0) = 0 OR MAX(LicenseExpiryDate) < CONVERT(DATE, GETDATE())
ORDER BY MAX(CompanyName)
GO

-- The hosts of one company.
CREATE PROCEDURE SP_ClientDetails @CompanyName NVARCHAR(250) = NULL, @CompanyPan NVARCHAR(50) = NULL
AS
SELECT HostName, Branch, Terminal, AppName, BuildNo, LastLoginDate, LicenseExpiryDate
FROM ClientList
WHERE (@CompanyName IS NULL OR CompanyName LIKE @CompanyName ESCAPE '\') AND (@CompanyPan IS NULL OR CompanyPan LIKE @CompanyPan ESCAPE '\')
ORDER BY Branch, Terminal, HostName
GO

-- A row a terminal of one company, for the CSV of api/GetLicenseDetails.
CREATE PROCEDURE SP_LicenseDetails @CompanyPan NVARCHAR(50)
AS
SELECT ROW_NUMBER() OVER (ORDER BY BranchCode, TerminalCode, Hostname) SNo, Hostname HostName,
    CASE WHEN BillingAppLastLogin IS NULL OR BackendAppLastLogin > BillingAppLastLogin THEN BackendAppLastLogin ELSE BillingAppLastLogin END LastActivity,
    BackentAppBuildNo BackendBuild, BackendAppLastLogin BackendLastActivity, BillingAppBuildNo BillingBuild, BillingAppLastLogin BillingLastActivity
FROM ClientTerminal
WHERE CompanyPan LIKE @CompanyPan ESCAPE '\'
ORDER BY SNo
GO

-- The party ledger of one account between two dates, with the running balance.
CREATE PROCEDURE NSP_PARTYLEDGER_APP @dateFrom DATE, @dateTo DATE, @selectedCompanyACID NVARCHAR(50)
AS
SELECT ACID, TrnDate, VchrNo, Particulars, Dr, Cr, SUM(Dr - Cr) OVER (ORDER BY TrnDate, VchrNo ROWS UNBOUNDED PRECEDING) Balance
FROM PartyLedger
WHERE ACID = @selectedCompanyACID AND TrnDate BETWEEN @dateFrom AND @dateTo
ORDER BY TrnDate, VchrNo
GO

INSERT INTO Roles ([Role], [Description], AccessBy) VALUES
    ('Admin', 'Everything, users and roles included', 'Admin'),
    ('DevOps', 'Users, clients, servers and credentials', 'Admin,DevOps'),
    ('LicenseManager', 'Clients and licence renewal', 'Admin,DevOps'),
    ('LicenseViewer', 'Reads clients and licences', 'Admin,DevOps'),
    ('ServerReadFull', 'Reads servers and credentials', 'Admin,DevOps'),
    ('ServerReadApproved', 'Reads a credential once a request is approved', 'Admin,DevOps'),
    ('ApproveReadRequest', 'Approves or denies credential requests', 'Admin,DevOps');
-- The first admin; change this password with api/changePassword.
INSERT INTO UserProfiles (UNAME, [PASSWORD], EMAIL, [Disabled]) VALUES ('admin', 'admin', 'admin@localhost', 0);
INSERT INTO UserRoles (UNAME, [Role]) VALUES ('admin', 'Admin');
INSERT INTO SeriesCounter (Series, CurNo) VALUES ('Client', 0), ('Server', 0), ('User', 0);

-- Archive database: the tables Ixretix.DataAccess (004), 014 and 016 read and write.
-- Columns are in the order the code reads them by position. Per-archive tables ssArchive{N} are made by
-- ssArchives_AddArchive, the Field{N} columns of ssFields/ssMVFields by Fields.CreateField/addMVColumn,
-- the table-field tables ssField{N} (ArchiveID, DocID, Field{M}...) by whoever sets up a table field.

CREATE TABLE ssArchives (IID int IDENTITY(1,1) NOT NULL, Name varchar(255) NOT NULL, ParentId int NOT NULL DEFAULT 0,
    WFEnabled bit NOT NULL DEFAULT 0, Properties int NOT NULL DEFAULT 0, BasePath varchar(512) NULL, FullTextPath varchar(512) NULL,
    NotifyFrom varchar(255) NULL, NotifyTo varchar(1000) NULL, NotifySubject varchar(255) NULL, NotifyMessageType int NULL,
    NotifyMessagePath varchar(512) NULL);
CREATE TABLE ssCatalog (IID int IDENTITY(1,1) NOT NULL, Name varchar(255) NOT NULL, QuickSearch int NULL, DataType int NOT NULL,
    Properties int NOT NULL DEFAULT 0, Size int NOT NULL DEFAULT 0, DisplayFormat varchar(255) NULL, RegEx varchar(1000) NULL,
    ListID int NULL, Filter1ID int NULL, Filter2ID int NULL);
CREATE TABLE ssArchiveFields (ArchiveID int NOT NULL, FieldID int NOT NULL);
CREATE TABLE ssTableFields (ParentID int NOT NULL, FieldID int NOT NULL);
CREATE TABLE ssFields (iID int IDENTITY(1,1) NOT NULL, ArchiveID int NOT NULL, DocID int NOT NULL);
CREATE TABLE ssMVFields (iID int IDENTITY(1,1) NOT NULL, ArchiveID int NOT NULL, DocID int NOT NULL);
CREATE TABLE sscounters (ArchiveID int NOT NULL, [Count] int NOT NULL DEFAULT 0);
CREATE TABLE ssDefaults (IID int NOT NULL, Value varchar(512) NULL);
CREATE TABLE ssinfo (Name varchar(100) NOT NULL, Value varchar(255) NULL);
CREATE TABLE ssInboxes (IID int IDENTITY(1,1) NOT NULL, Name varchar(255) NOT NULL, Path varchar(512) NOT NULL);
CREATE TABLE ssSecurity (FolderID int NOT NULL, [User] varchar(255) NOT NULL, SecurityLevel int NOT NULL DEFAULT 0, [Type] int NOT NULL DEFAULT 0);
CREATE TABLE ssInboxSecurity (InboxID int NULL, [User] varchar(255) NOT NULL, SecurityLevel int NOT NULL DEFAULT 0, [Type] int NOT NULL DEFAULT 0);
CREATE TABLE ssAudit (IID int IDENTITY(1,1) NOT NULL, DocID int NOT NULL, ArchiveID int NOT NULL, [Date] datetime NOT NULL, [Action] varchar(1000) NULL, UserName varchar(255) NULL);
CREATE TABLE ssNotification (Host varchar(255) NULL, Port int NULL, [User] varchar(255) NULL, Password varchar(255) NULL);
CREATE TABLE ssSearches (IID int IDENTITY(1,1) NOT NULL, Name varchar(100) NULL, Parent int NOT NULL DEFAULT 0, SearchNested bit NOT NULL DEFAULT 0,
    Options int NOT NULL DEFAULT 0, Fuzziness int NOT NULL DEFAULT 0, Grouping varchar(2000) NULL);
CREATE TABLE ssSearchesIncluded (IID int IDENTITY(1,1) NOT NULL, QueryID int NOT NULL, IncludedArchive int NOT NULL);
CREATE TABLE ssSearchDetail (IID int IDENTITY(1,1) NOT NULL, QueryID int NOT NULL, FieldID int NOT NULL, RowId int NOT NULL DEFAULT 0,
    Operator int NOT NULL DEFAULT 0, Value varchar(1000) NULL, Prompt varchar(255) NULL);
CREATE TABLE ssList (IID int IDENTITY(1,1) NOT NULL, Name varchar(255) NOT NULL, ExternalAssembly varchar(512) NULL, AssemblyParameters varchar(1000) NULL);
CREATE TABLE ssListValues (ListID int NOT NULL, Value varchar(255) NULL);
CREATE TABLE ssListMapping (FieldID int NOT NULL, Filter1Value varchar(255) NULL, Filter2Value varchar(255) NULL, ListID int NOT NULL);
CREATE TABLE ssArchiveWorkflows (IID int IDENTITY(1,1) NOT NULL, ArchiveID int NOT NULL, WFName varchar(255) NOT NULL, WFDescription varchar(1000) NULL,
    isSystemWorkflow bit NOT NULL DEFAULT 0, SetFields bit NOT NULL DEFAULT 0, MoveToArchive bit NOT NULL DEFAULT 0, NotifyUser bit NOT NULL DEFAULT 0,
    NotifyFrom varchar(255) NULL, NotifyTo int NULL, NotifySubject varchar(255) NULL, NotifyBody varchar(max) NULL,
    MoveToArchiveID int NULL, MoveToArchiveField int NULL, hasCheckCriteria bit NOT NULL DEFAULT 0, Options int NOT NULL DEFAULT 0, CSVExport bit NOT NULL DEFAULT 0);
CREATE TABLE ssWFCriteria (IID int IDENTITY(1,1) NOT NULL, WorkflowID int NOT NULL, FieldID int NOT NULL, Operator int NOT NULL, Value varchar(1000) NULL);
CREATE TABLE ssWFCheckPoints (IID int IDENTITY(1,1) NOT NULL, WorkflowID int NOT NULL, CheckArchiveID int NOT NULL, Description varchar(255) NULL);
CREATE TABLE ssWFCheckCriteria (IID int IDENTITY(1,1) NOT NULL, CheckID int NOT NULL, FieldID int NOT NULL, Operator int NOT NULL, Linked bit NOT NULL DEFAULT 0, Value varchar(1000) NULL);
CREATE TABLE ssWFSetFields (IID int IDENTITY(1,1) NOT NULL, WorkflowID int NOT NULL, FieldID int NOT NULL, Value varchar(1000) NULL);
CREATE TABLE ssWFCSVExport (IID int IDENTITY(1,1) NOT NULL, WorkflowID int NOT NULL, CSVExportPath varchar(512) NULL);
CREATE TABLE ssUsers (iID int IDENTITY(1,1) NOT NULL, Name varchar(255) NOT NULL, Email varchar(255) NULL, OutOfOffice bit NOT NULL DEFAULT 0, DelegateTo int NULL, FieldID int NULL);
CREATE TABLE PdfPending (DocID int NOT NULL, ArchiveID int NOT NULL);
CREATE TABLE ssDataXCSource (IID int IDENTITY(1,1) NOT NULL, ArchiveID int NOT NULL, SourceName varchar(255) NOT NULL, ConnectionString varchar(1000) NOT NULL, TableName varchar(255) NOT NULL);
CREATE TABLE ssDataXCMapping (SourceID int NOT NULL, FieldID int NOT NULL, SourceField varchar(255) NOT NULL);
CREATE TABLE ssDocuSignTracking (IID int IDENTITY(1,1) NOT NULL, Token varchar(255) NOT NULL, EnvelopeID varchar(255) NOT NULL, DatabaseID int NOT NULL, ArchiveID int NOT NULL, DocumentID int NOT NULL);
CREATE TABLE ssBatchSecurity (IID int IDENTITY(1,1) NOT NULL, Name varchar(255) NOT NULL, UserName varchar(255) NULL, Password varchar(255) NULL, WhiteListID int NOT NULL DEFAULT 0, [Type] int NOT NULL DEFAULT 0);
CREATE TABLE ssBatchUsers (BatchID int NOT NULL, Name varchar(255) NOT NULL, [Type] int NOT NULL DEFAULT 0, SecurityLevel int NOT NULL DEFAULT 0);
CREATE TABLE ssWhiteList (IID int IDENTITY(1,1) NOT NULL, URL varchar(1000) NULL);

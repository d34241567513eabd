-- System database "GetSys": the registry of archive databases, connection groups and system settings
-- that Ixretix.DataAccess (004) and 016 read. Columns are in the order the code reads them by position.

CREATE TABLE ssConnectionStrings (ID int IDENTITY(1,1) NOT NULL, Name varchar(255) NOT NULL, ConnectionString varchar(1000) NOT NULL);
CREATE TABLE ssConnections (ConnectionName varchar(255) NOT NULL, GroupName varchar(255) NOT NULL, SecurityLevel int NOT NULL DEFAULT 0);
CREATE TABLE ssSystem (Description varchar(255) NOT NULL, Value varchar(1000) NULL);
CREATE TABLE ssUserLicenses (DatabaseName varchar(255) NOT NULL, UserName varchar(255) NOT NULL, LicenseType int NOT NULL DEFAULT 0);

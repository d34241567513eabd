-- Roles database of the web login: the ASP.NET membership tables that DAUserAdmin (004) writes, with Email and
-- MobileAlias on aspnet_Users, and the application 'ssRolesApp' the code looks up.

CREATE TABLE aspnet_Applications (ApplicationName nvarchar(256) NOT NULL, LoweredApplicationName nvarchar(256) NOT NULL, ApplicationId uniqueidentifier NOT NULL, Description nvarchar(256) NULL);
CREATE TABLE aspnet_Users (ApplicationId uniqueidentifier NOT NULL, UserId uniqueidentifier NOT NULL, UserName nvarchar(256) NOT NULL, LoweredUserName nvarchar(256) NOT NULL,
    MobileAlias nvarchar(16) NULL, Email nvarchar(256) NULL, IsAnonymous bit NOT NULL DEFAULT 0, LastActivityDate datetime NOT NULL);
CREATE TABLE aspnet_Roles (ApplicationId uniqueidentifier NOT NULL, RoleId uniqueidentifier NOT NULL, RoleName nvarchar(256) NOT NULL, LoweredRoleName nvarchar(256) NOT NULL, Description nvarchar(256) NULL);
CREATE TABLE aspnet_UsersInRoles (UserId uniqueidentifier NOT NULL, RoleId uniqueidentifier NOT NULL);
CREATE TABLE UserProfile (UserId int IDENTITY(1,1) NOT NULL, UserName nvarchar(56) NOT NULL);
CREATE TABLE webpages_Membership (UserId int NOT NULL, CreateDate datetime NULL, ConfirmationToken nvarchar(128) NULL, IsConfirmed bit NULL DEFAULT 0,
    LastPasswordFailureDate datetime NULL, PasswordFailuresSinceLastSuccess int NOT NULL DEFAULT 0, Password nvarchar(128) NOT NULL,
    PasswordChangedDate datetime NULL, PasswordSalt nvarchar(128) NOT NULL, PasswordVerificationToken nvarchar(128) NULL, PasswordVerificationTokenExpirationDate datetime NULL);
INSERT INTO aspnet_Applications (ApplicationName, LoweredApplicationName, ApplicationId) VALUES ('ssRolesApp', 'ssrolesapp', '6F1C2B8E-3A4D-4C5B-9E7F-0A1B2C3D4E5F');

/*
 * Runs the connector's request methods one NUnit test at a time against a portal on the local
 * machine. The tests cover administration of databases, archives, inboxes, fields, table fields,
 * lists, searches, email settings, stamps and data exchange sources, plus licensing, uploads,
 * documents and user security. One IxretixApi instance is built in the one-time setup after the
 * configuration settings are mocked, and every test reaches the server through its Requests
 * groups. Most tests first take a license with GetLicense, keep its token in the shared Token
 * field and pass it to the call under test. After each test, EndTest releases whatever Token
 * holds. Many tests use fixed database, archive, field, list, search or document IDs, so their
 * results depend on those records existing on the server at run time.
 */
using NUnit.Framework;
using System;
using System.IO;
using Ixretix.ApiConnector.Models;
using Ixretix.Cryptography;
using Ixretix.Objects;
using RestSharp;
using Ixretix.ApiConnector;
using System.Collections.Generic;

namespace Ixretix.ApiConnector.UnitTests
{
    /// <summary>
    /// Marks the class as an NUnit fixture, so InitTestFixture runs once before any test and api
    /// exists before the first test body uses it.
    /// </summary>
    [TestFixture]
    class TestApiConnector
    {
        /// <summary>
        /// Holds the token from the most recent GetLicense call. It is a field rather than a local
        /// so that EndTest can release it after each test. Nothing resets it between tests, so a
        /// test that never takes a license leaves the previous test's token here. Until some test
        /// stores a token it holds an empty string, and that is what a teardown then releases.
        /// </summary>
        string Token = "";
        /// <summary>
        /// Created once in InitTestFixture and shared by every test.
        /// TestGetLicenseTokenBasicAuthRequest assigns a new instance to it, so any test that runs
        /// after that one uses the replacement.
        /// </summary>
        IxretixApi api;
        
        [Test, Description("See if a feature is licensed")]
        public void TestisFeatureLicensedRequest()
        {
            // No license is taken for this call. IsFeatureLicensed gets only the feature prefix,
            // and the test passes only when the call returns true for that prefix.
            bool 
            response = api.Requests.Admin.IsFeatureLicensed("dwf");
            Assert.IsTrue(response);
        }
        
        [Test, Description("See if it returns a list of all feature prefixes and product descriptions currently registered")]
        public void TestGetFeatures()
        {
            // Like most tests below, this stores the token in the shared field rather than a
            // local, so EndTest can release it even when the assertion fails.
            Token = api.Requests.Licenses.GetLicense().Token;
            // The result maps string keys to string values. The assertion checks only that a
            // dictionary came back, not what entries it holds.
            Dictionary<string, string>
            response = api.Requests.Admin.GetFeatures(Token);
            Assert.IsNotNull(response);
        }
        
        [Test, Description("Retrieve registration information")]
        public void TestGetRegistration()
        {
            Token = api.Requests.Licenses.GetLicense().Token;
            Registration response = api.Requests.Admin.GetRegistration(Token);
            Assert.IsNotNull(response);
        }
        
        [Test, Description("Submits a request to Square 9's registration server for the customers " +
                            "current registration data.")]
        public void TestRequestWebRegistration()
        {
            Token = api.Requests.Licenses.GetLicense().Token;
            // The Registration is sent exactly as the default constructor leaves it, with no
            // property set by the test.
            Registration request = new Registration();
            Registration response = api.Requests.Admin.RequestWebRegistration(request, Token);
            Assert.IsNotNull(response);
        }
        
        [Test, Description("Manually registers the server using the provided registration number " +
                            "rather than requesting it from Square 9's servers.")]
        public void TestManualRegistration()
        {
            Token = api.Requests.Licenses.GetLicense().Token;
            // An empty Registration is sent here too, so the test supplies no registration number
            // of its own.
            Registration request = new Registration();
            Registration response = api.Requests.Admin.ManualRegistration(request, Token);
            Assert.IsNotNull(response);
        }
        
        [Test, Description("Create a new database and return data")]
        public void TestCreateAdminDatabase()
        {
            Token = api.Requests.Licenses.GetLicense().Token;
            AdminDatabase createDatabase = new AdminDatabase();
            // The auth type is set to windows while user and password stay empty strings. The same
            // values are used again in TestUpdateAdminDatabase.
            AdminAuth adminAuth = new AdminAuth();
            adminAuth.Pass = "";
            adminAuth.Type = "windows";
            adminAuth.User = "";
            // No ID is set on the request, unlike TestUpdateAdminDatabase, which targets an
            // existing record by ID.
            createDatabase.Name = "NewDatabase1";
            createDatabase.Server = "sqlhost.example\\GETSMART";
            createDatabase.Auth = adminAuth;
            AdminDatabase response = api.Requests.Admin.CreateAdminDatabase(createDatabase, Token);
            Assert.IsNotNull(response);
        }
        
        [Test, Description("Update a database and return data")]
        public void TestUpdateAdminDatabase()
        {
            Token = api.Requests.Licenses.GetLicense().Token;
            AdminDatabase updatedDatabase = new AdminDatabase();
            AdminAuth adminAuth = new AdminAuth();
            adminAuth.Pass = "";
            adminAuth.Type = "windows";
            adminAuth.User = "";
            // ID 21 picks the database to change. TestDeleteAdminDatabase removes the same ID, and
            // no ordering attribute is present, so the update only finds the record if the delete
            // has not already run.
            updatedDatabase.ID = 21;
            updatedDatabase.Name = "NewDatabaseChanged";
            updatedDatabase.Server = "sqlhost.example\\GETSMART";
            updatedDatabase.Auth = adminAuth;
            AdminDatabase response = api.Requests.Admin.UpdateAdminDatabase(updatedDatabase, Token);
            Assert.IsNotNull(response);
        }
        
        [Test, Description("Delete specified database and return boolean of success")]
        public void TestDeleteAdminDatabase()
        {
            Token = api.Requests.Licenses.GetLicense().Token;
            // The test passes only when the call returns true. That requires a database with ID 21
            // to exist when this test runs.
            bool response = api.Requests.Admin.DeleteAdminDatabase(21, Token);
            Assert.IsTrue(response);
        }

        [Test, Description("Delete specified database with drop and return boolean of success")]
        public void TestDeleteAdminDatabaseDrop()
        {
            Token = api.Requests.Licenses.GetLicense().Token;
            // ID 15 is a different database from the plain delete test's 21, and the extra boolean
            // is passed as true.
            bool response = api.Requests.Admin.DeleteAdminDatabaseDrop(15, true, Token);
            Assert.IsNotNull(response);
        }

        [Test, Description("Return all databases")]
        public void TestGetAllAdminDatabases()
        {
            Token = api.Requests.Licenses.GetLicense().Token;
            // Lists every database the token can reach. The test checks only that the list is not
            // null, so an empty list also passes.
            List<AdminDatabase> response = api.Requests.Admin.GetAllAdminDatabases(Token);
            Assert.IsNotNull(response);
        }

        [Test, Description("Return specified database")]
        public void TestGetAdminDatabase()
        {
            Token = api.Requests.Licenses.GetLicense().Token;
            // Database 3 must exist on the server for a record to come back.
            AdminDatabase response = api.Requests.Admin.GetAdminDatabase(3, Token);
            Assert.IsNotNull(response);
        }

        [Test, Description("Return specified database")]
        public void TestRunDatabaseIndexRebuild()
        {
            Token = api.Requests.Licenses.GetLicense().Token;
            // Targets database 3, the same ID that TestGetAdminDatabase reads.
            bool response = api.Requests.Admin.RunDatabaseIndexRebuild(3, Token);
            Assert.IsNotNull(response);
        }
        
        [Test, Description("Create a new database and return data")]
        public void TestCreateAdminArchive()
        {
            Token = api.Requests.Licenses.GetLicense().Token;
            // Each nested part of the archive request is created first and filled in below. This
            // way none of BasePath, Fields, Views or Notifications is left null when the archive
            // is sent.
            AdminArchive newArchive = new AdminArchive();
            BasePath basePath = new BasePath();
            List<int> archivedFields = new List<int>();
            Views views = new Views();
            List<StatusValue> statusValue = new List<StatusValue>();
            Notifications notifications = new Notifications();
            // Default is false and an explicit folder is given. TestCreateAdminInbox uses the
            // opposite pairing: Default true and a null Path.
            basePath.Default = false;
            basePath.Path = "C:\\SmartSearch\\archive\\SmartSearchDemo\\AddedFolder1";
            // Fields holds archive field IDs, and only field 1 is attached.
            archivedFields.Add(1);
            views.Enabled = true;
            // Views are enabled on status field 12 but get an empty list of status values, so no
            // StatusValue entries are sent.
            views.StatusField = 12;
            views.Values = statusValue;
            // Sender and recipient are the same address, and subject and message are fixed text
            // that the update test later changes.
            notifications.To = "test@company.example";
            notifications.From = "test@company.example";
            notifications.Subject = "Notification Subject";
            notifications.Message = "Notification Message";
            newArchive.Name = "AddedArchiveAPIConnector1";
            newArchive.BasePath = basePath;
            newArchive.CreateBrowse = true;
            newArchive.Fields = archivedFields;
            newArchive.Views = views;
            newArchive.ContentSearch = false;
            newArchive.RevisionControl = 0;
            newArchive.ConvertPdf = false;
            newArchive.Notifications = notifications;
            // The first argument, 1, is the database that receives the archive, and the archive
            // object itself carries no ID.
            AdminArchive response = api.Requests.Admin.CreateAdminArchive(1, newArchive, Token);
            Assert.IsNotNull(response);
        }
        
        [Test, Description("Update archive information and returns updated information")]
        public void TestUpdateAdminArchive()
        {
            Token = api.Requests.Licenses.GetLicense().Token;
            // Built in the same shape as the create request so that every member is sent. The
            // changed name, folder and notification text show which values the update should
            // replace.
            AdminArchive updateArchive = new AdminArchive();
            BasePath basePath = new BasePath();
            List<int> archivedFields = new List<int>();
            Views views = new Views();
            List<StatusValue> statusValue = new List<StatusValue>();
            Notifications notifications = new Notifications();
            basePath.Default = false;
            basePath.Path = "C:\\SmartSearch\\archive\\SmartSearchDemo\\ChangeFolderNNNN";
            archivedFields.Add(1);
            views.Enabled = true;
            views.StatusField = 12;
            views.Values = statusValue;
            notifications.To = "changed@company.example";
            notifications.From = "changed@company.example";
            notifications.Subject = "Notification changed Subject";
            notifications.Message = "Notification changed Message";
            // ID 6 selects the archive within database 1. TestGetAdminArchive reads the same
            // archive afterward.
            updateArchive.ID = 6;
            updateArchive.Name = "ChangedName";
            updateArchive.BasePath = basePath;
            updateArchive.CreateBrowse = true;
            updateArchive.Fields = archivedFields;
            updateArchive.Views = views;
            updateArchive.ContentSearch = false;
            updateArchive.RevisionControl = 0;
            updateArchive.ConvertPdf = false;
            updateArchive.Notifications = notifications;
            // The database ID comes first and the archive ID travels inside the object, not as a
            // separate argument.
            AdminArchive response = api.Requests.Admin.UpdateAdminArchive(1, updateArchive, Token);
            Assert.IsNotNull(response);
        }
        
        [Test, Description("Delete archive and return true if successful")]
        public void TestDeleteAdminArchive()
        {
            Token = api.Requests.Licenses.GetLicense().Token;
            // Removes archive 7 from database 1. The test passes only if the call returns true, so
            // archive 7 must exist beforehand.
            bool response = api.Requests.Admin.DeleteAdminArchive(1, 7, Token);
            Assert.IsTrue(response);
        }
        
        [Test, Description("Retrieve all archive information and return it")]
        public void TestGetAllAdminArchives()
        {
            Token = api.Requests.Licenses.GetLicense().Token;
            // Database 1 is the only scope given. Any list, even an empty one, satisfies the
            // assertion.
            List<AdminArchive> response = api.Requests.Admin.GetAllAdminArchives(1, Token);
            Assert.IsNotNull(response);
        }

        [Test, Description("Retrieve archive information and return it")]
        public void TestGetAdminArchive()
        {
            Token = api.Requests.Licenses.GetLicense().Token;
            // Reads archive 6 in database 1, the same record that TestUpdateAdminArchive changes.
            AdminArchive response = api.Requests.Admin.GetAdminArchive(1, 6, Token);
            Assert.IsNotNull(response);
        }
        
        [Test, Description("Updates archive adminOptions and return adminOptions")]
        public void TestUpdateAdminArchiveOptions()
        {
            Token = api.Requests.Licenses.GetLicense().Token;
            // Only ShowAll is set. The other AdminOptions members keep whatever values the
            // constructor gives them.
            AdminOptions adminOptions = new AdminOptions();
            adminOptions.ShowAll = true;
            AdminOptions response = api.Requests.Admin.UpdateAdminArchiveOptions(1, adminOptions, Token);
            Assert.IsNotNull(response);
        }
        
        [Test, Description("Retrieves archive adminOptions and return adminOptions")]
        public void TestGetAdminArchiveOptions()
        {
            Token = api.Requests.Licenses.GetLicense().Token;
            AdminOptions response = api.Requests.Admin.GetAdminArchiveOptions(1, Token);
            Assert.IsNotNull(response);
        }
        
        [Test, Description("Runs Content Index Rebuild on specified content search enabled archive")]
        public void TestContentIndexRebuild()
        {
            Token = api.Requests.Licenses.GetLicense().Token;
            // The ArchiveCount carries a Count of 1000 and is passed after the token. Database 2
            // and archive 2038 must name a content-search enabled archive for the call to return
            // true.
            ArchiveCount count = new ArchiveCount();
            count.Count = 1000;
            bool response = api.Requests.Admin.ContentIndexRebuild(2, 2038, Token, count);
            Assert.IsTrue(response);
        }
        
        [Test, Description("Create a new inbox and return inbox data")]
        public void TestCreateAdminInbox()
        {
            Token = api.Requests.Licenses.GetLicense().Token;
            AdminInbox createInbox = new AdminInbox();
            BasePath basePath = new BasePath();
            // Default true with a null Path, the reverse of the archive tests, which send an
            // explicit folder with Default false.
            basePath.Default = true;
            basePath.Path = null;
            createInbox.Name = "NewAPIInbox";
            createInbox.BasePath = basePath;
            // UniqueName is explicitly false. Running the test twice therefore sends the same
            // inbox name twice.
            createInbox.UniqueName = false;
            AdminInbox response = api.Requests.Admin.CreateAdminInbox(createInbox, Token);
            Assert.IsNotNull(response);
        }
        
        [Test, Description("Delete inbox and return true if successful")]
        public void TestDeleteAdminInbox()
        {
            Token = api.Requests.Licenses.GetLicense().Token;
            // Deletes inbox 42. The assertion requires true, so that inbox must exist when the
            // test runs.
            bool response = api.Requests.Admin.DeleteAdminInbox(42, Token);
            Assert.IsTrue(response);
        }
        
        [Test, Description("Retrieves all inboxes")]
        public void TestGetAllAdminInboxes()
        {
            Token = api.Requests.Licenses.GetLicense().Token;
            // Takes no database ID, unlike the archive and field reads, so inboxes are listed
            // without a database scope.
            List<AdminInbox> response = api.Requests.Admin.GetAllAdminInboxes(Token);
            Assert.IsNotNull(response);
        }
        
        [Test, Description("Retrieves admin inbox options")]
        public void TestGetInboxOptions()
        {
            Token = api.Requests.Licenses.GetLicense().Token;
            // Inbox options are read without a database ID, while archive options in
            // TestGetAdminArchiveOptions take database 1.
            AdminOptions response = api.Requests.Admin.GetInboxOptions(Token);
            Assert.IsNotNull(response);
        }
        
        [Test, Description("Updates admin inbox options")]
        public void TestUpdateInboxOptions()
        {
            Token = api.Requests.Licenses.GetLicense().Token;
            AdminOptions updateInboxOptions = new AdminOptions();
            // As with archive options, only ShowAll is set before the update is sent.
            updateInboxOptions.ShowAll = true;
            AdminOptions response = api.Requests.Admin.UpdateInboxOptions(updateInboxOptions, Token);
            Assert.IsNotNull(response);
        }
        
         [Test, Description("Create a new admin field and return data")]
        public void TestCreateAdminField()
        {
            Token = api.Requests.Licenses.GetLicense().Token;
            AdminField createField = new AdminField();
            // Every list member is zero or null, so the field request carries no list reference
            // values.
            AdminList adminList = new AdminList();
            adminList.ListId = 0;
            adminList.Primary = 0;
            adminList.Secondary = 0;
            adminList.Type = null;
            createField.Name = "FieldNameAPIConnector8";
            // A Character type with empty Format, Regex and SystemField strings, and a length of
            // 100 that the update test raises to 300.
            createField.Type = "Character";
            createField.Format = "";
            createField.Regex = "";
            createField.Length = 100;
            createField.Required = false;
            createField.MultiValue = false;
            createField.SystemField = "";
            createField.List = adminList;
            // Database 1 receives the field, and the response is checked only for being non-null.
            AdminField response = api.Requests.Admin.CreateAdminField(1, createField, Token);
            Assert.IsNotNull(response);
        }
        
         [Test, Description("Update an admin field and return data")]
        public void TestUpdateAdminField()
        {
            Token = api.Requests.Licenses.GetLicense().Token;
            AdminField updateField = new AdminField();
            AdminList adminList = new AdminList();
            adminList.ListId = 0;
            adminList.Primary = 0;
            adminList.Secondary = 0;
            adminList.Type = null;
            // ID 56 picks the field within database 1. The renamed field and its longer length are
            // the values the update is meant to change.
            updateField.ID = 56;
            updateField.Name = "FieldNameAPIConnectorCHANGED8";
            updateField.Type = "Character";
            updateField.Format = "";
            updateField.Regex = "";
            updateField.Length = 300;
            updateField.Required = false;
            updateField.MultiValue = false;
            updateField.SystemField = "";
            updateField.List = adminList;
            AdminField response = api.Requests.Admin.UpdateAdminField(1, updateField, Token);
            Assert.IsNotNull(response);
        }

        [Test, Description("Delete admin field, also ensures that it was deleted")]
        public void TestDeleteAdminField()
        {
            // Database and field are kept in named locals, making the argument order clear:
            // database 1, then field 57, then the token.
            int databaseId = 1;
            int fieldId = 57;
            Token = api.Requests.Licenses.GetLicense().Token;
            bool response = api.Requests.Admin.DeleteAdminField(databaseId, fieldId, Token);
            // Passes only when the call returns true, so field 57 must exist in database 1
            // beforehand.
            Assert.IsTrue(response);
        }

        [Test, Description("Return all admin fields")]
        public void TestGetAllAdminFields()
        {
            Token = api.Requests.Licenses.GetLicense().Token;
            // Lists the fields of database 1, and an empty list also passes.
            List<AdminField> response = api.Requests.Admin.GetAllAdminFields(1, Token);
            Assert.IsNotNull(response);
        }

        [Test, Description("Return specified admin field")]
        public void TestGetAdminField()
        {
            Token = api.Requests.Licenses.GetLicense().Token;
            // Field 40 in database 1 must exist for a record to come back.
            AdminField response = api.Requests.Admin.GetAdminField(1, 40, Token);
            Assert.IsNotNull(response);
        }

        [Test, Description("Create a new admin table field and return data")]
        public void TestCreateAdminTableField()
        {
            Token = api.Requests.Licenses.GetLicense().Token;
            TableField createTableField = new TableField();
            createTableField.Name = "New Table Field";
            // Items are added to Fields directly rather than assigning a list, which relies on a
            // new TableField already holding one. Field IDs 14 and 16 are grouped here.
            createTableField.Fields.Add(14);
            createTableField.Fields.Add(16);
            TableField response = api.Requests.Admin.CreateAdminTableField(1, createTableField, Token);
            Assert.IsNotNull(response);
        }

        [Test, Description("Update an admin table field and return data")]
        public void TestUpdateAdminTableField()
        {
            Token = api.Requests.Licenses.GetLicense().Token;
            TableField updateTableField = new TableField();
            // Unlike the other update tests, the target ID is passed as its own argument rather
            // than set on the object. TestDeleteAdminTableField removes the same ID, 58.
            int tableFieldId = 58;
            updateTableField.Name = "TableFieldCHANGE";
            // The update swaps field 14 for 15 and keeps 16, so the group sent differs from the
            // one created.
            updateTableField.Fields.Add(15);
            updateTableField.Fields.Add(16);
            TableField response = api.Requests.Admin.UpdateAdminTableField(1, tableFieldId, updateTableField, Token);
            Assert.IsNotNull(response);
        }

        [Test, Description("Delete admin table field, also ensures that it was deleted")]
        public void TestDeleteAdminTableField()
        {
            int databaseId = 1;
            int tableFieldId = 58;
            Token = api.Requests.Licenses.GetLicense().Token;
            // Requires true, so table field 58 must still exist in database 1 when this test runs.
            bool response = api.Requests.Admin.DeleteAdminTableField(databaseId, tableFieldId, Token);
            Assert.IsTrue(response);
        }

        [Test, Description("Return all admin table fields")]
        public void TestGetAllAdminTableFields()
        {
            Token = api.Requests.Licenses.GetLicense().Token;
            List<TableField> response = api.Requests.Admin.GetAllAdminTableFields(1, Token);
            Assert.IsNotNull(response);
        }

        [Test, Description("Return specified admin table field")]
        public void TestGetAdminTableField()
        {
            Token = api.Requests.Licenses.GetLicense().Token;
            // Reads table field 52, which is not one of the IDs the update and delete tests touch.
            TableField response = api.Requests.Admin.GetAdminTableField(1, 52, Token);
            Assert.IsNotNull(response);
        }

        [Test, Description("Create a new admin field list and return data")]
        public void TestCreateAdminFieldList()
        {
            Token = api.Requests.Licenses.GetLicense().Token;
            FieldList createFieldList = new FieldList();
            // Four plain string entries make up the list's values, and the update test replaces
            // all four.
            List<string> value = new List<string>();
            value.Add("first value");
            value.Add("second value");
            value.Add("third value");
            value.Add("fourth value");
            createFieldList.Name = "newListApiConnectorTest";
            // Assembly path and parameters are empty strings, unlike TestLoadAssemblyBoundList,
            // which names an assembly file and sends no string entries.
            createFieldList.AssemblyPath = "";
            createFieldList.AssemblyParameters = "";
            createFieldList.Values = value;
            FieldList response = api.Requests.Admin.CreateAdminFieldList(1, createFieldList, Token);
            Assert.IsNotNull(response);
        }

        [Test, Description("Update an admin field list and return data")]
        public void TestUpdateAdminFieldList()
        {
            Token = api.Requests.Licenses.GetLicense().Token;
            FieldList updateFieldList = new FieldList();
            List<string> value = new List<string>();
            // As with table fields, the list ID goes in as its own argument.
            // TestDeleteAdminFieldList deletes the same ID, 15.
            int listId = 15;
            value.Add("changed value");
            value.Add("change value");
            value.Add("chang value");
            value.Add("chan value");
            updateFieldList.Name = "ChangedLIST";
            updateFieldList.AssemblyPath = "";
            updateFieldList.AssemblyParameters = "";
            updateFieldList.Values = value;
            FieldList response = api.Requests.Admin.UpdateAdminFieldList(1, listId, updateFieldList, Token);
            Assert.IsNotNull(response);
        }

        [Test, Description("Delete admin field list, also ensures that it was deleted")]
        public void TestDeleteAdminFieldList()
        {
            int databaseId = 1;
            int fieldListId = 15;
            Token = api.Requests.Licenses.GetLicense().Token;
            // Requires true, so list 15 must exist in database 1 when this runs.
            bool response = api.Requests.Admin.DeleteAdminFieldList(databaseId, fieldListId, Token);
            Assert.IsTrue(response);
        }

        [Test, Description("Return all admin field lists")]
        public void TestGetAllAdminFieldLists()
        {
            Token = api.Requests.Licenses.GetLicense().Token;
            List<FieldList> response = api.Requests.Admin.GetAllAdminFieldLists(1, Token);
            Assert.IsNotNull(response);
        }

        [Test, Description("Return specified admin field list")]
        public void TestGetAdminFieldList()
        {
            Token = api.Requests.Licenses.GetLicense().Token;
            // Reads list 13 in database 1, a different ID from the one updated and deleted above.
            FieldList response = api.Requests.Admin.GetAdminFieldList(1, 13, Token);
            Assert.IsNotNull(response);
        }
        
        [Test, Description("Load values returned from an assembly to a list object")]
        public void TestLoadAssemblyBoundList()
        {
            Token = api.Requests.Licenses.GetLicense().Token;
            FieldList loadAssemblyBoundList = new FieldList();
            // The Values object is created empty and assigned as the list's values. The response
            // is checked only for being non-null, not for what entries the assembly produced.
            Values values = new Values();
            loadAssemblyBoundList.Name = "NewAssemblyList";
            // The assembly path points at a local DLL on the machine the call targets, and no
            // parameters are passed to it.
            loadAssemblyBoundList.AssemblyPath = "C:\\GetSmart\\staticAssemblyBoundList.dll";
            loadAssemblyBoundList.AssemblyParameters = "";
            loadAssemblyBoundList.Values = values;
            FieldList response = api.Requests.Admin.LoadAssemblyBoundList(1, loadAssemblyBoundList, Token);
            Assert.IsNotNull(response);
        }
        
        [Test, Description("Create a new search and return search data")]
        public void TestCreateAdminSearch()
        {
            Token = api.Requests.Licenses.GetLicense().Token;
            AdminSearch createSearch = new AdminSearch();
            // Search requests hold an archive list, a content search block and a parameter list,
            // and all three are built before the AdminSearch is filled.
            List<int> searchedArchives = new List<int>();
            ContentSearch contentSearch = new ContentSearch();
            List<AdminParameter> parameter = new List<AdminParameter>();
            AdminParameter adminParameter = new AdminParameter();
            searchedArchives.Add(1);
            // Content search is disabled, and every option under it is false or zero.
            contentSearch.Enabled = false;
            contentSearch.Fuzziness = false;
            contentSearch.FuzzinessValue = 0;
            contentSearch.Phonics = false;
            contentSearch.Stemming = false;
            // One parameter is defined: field 1 compared with Equals, with a prompt string
            // attached.
            adminParameter.Field = 1;
            adminParameter.Condition = "Equals";
            adminParameter.Prompt = "EMPLOYEE ID";
            parameter.Add(adminParameter);
            createSearch.Archives = searchedArchives;
            createSearch.ContentSearch = contentSearch;
            createSearch.DisplayViewTabs = false;
            createSearch.GrantAll = false;
            createSearch.ImageXChange = false;
            createSearch.MultiValue = false;
            createSearch.Name = "NewSearch2";
            createSearch.Parameters = parameter;
            createSearch.Parent = 1;
            createSearch.AdvancedGrouping = "";
            // The database argument is 1 and the search carries no ID, so the returned object is
            // the only place to find what was created.
            AdminSearch response = api.Requests.Admin.CreateAdminSearch(1, createSearch, Token);
            Assert.IsNotNull(response);
        }
        
        [Test, Description("Updates a search and return search data")]
        public void TestUpdateAdminSearch()
        {
            Token = api.Requests.Licenses.GetLicense().Token;
            AdminSearch updateSearch = new AdminSearch();
            List<int> searchedArchives = new List<int>();
            ContentSearch contentSearch = new ContentSearch();
            List<AdminParameter> parameter = new List<AdminParameter>();
            AdminParameter adminParameter = new AdminParameter();
            searchedArchives.Add(1);
            contentSearch.Enabled = false;
            contentSearch.Fuzziness = false;
            contentSearch.FuzzinessValue = 0;
            contentSearch.Phonics = false;
            contentSearch.Stemming = false;
            adminParameter.Field = 1;
            adminParameter.Condition = "Equals";
            adminParameter.Prompt = "EMPLOYEE ID";
            parameter.Add(adminParameter);
            updateSearch.Archives = searchedArchives;
            updateSearch.ContentSearch = contentSearch;
            updateSearch.DisplayViewTabs = false;
            updateSearch.GrantAll = false;
            updateSearch.ImageXChange = false;
            updateSearch.MultiValue = false;
            updateSearch.Name = "NewSearchChanged";
            updateSearch.Parameters = parameter;
            updateSearch.Parent = 1;
            updateSearch.AdvancedGrouping = "";
            // ID 9 selects the search to replace. The delete and read tests use ID 8 instead.
            updateSearch.ID = 9;
            AdminSearch response = api.Requests.Admin.UpdateAdminSearch(1, updateSearch, Token);
            Assert.IsNotNull(response);
        }
        
        [Test, Description("Deletes search and returns true if successful")]
        public void TestDeleteAdminSearch()
        {
            Token = api.Requests.Licenses.GetLicense().Token;
            // Requires true, so search 8 must exist in database 1. TestGetAdminSearch reads that
            // same ID, so deleting it first makes that read fail.
            bool response = api.Requests.Admin.DeleteAdminSearch(1, 8, Token);
            Assert.IsTrue(response);
        }
        
        [Test, Description("Retrieves all searches in specified databaseID")]
        public void TestGetAllAdminSearches()
        {
            Token = api.Requests.Licenses.GetLicense().Token;
            // Database 1 is the only scope, and any non-null list passes.
            List<AdminSearch> response = api.Requests.Admin.GetAllAdminSearches(1, Token);
            Assert.IsNotNull(response);
        }

        [Test, Description("Retrieves search in specified databaseID and searchID")]
        public void TestGetAdminSearch()
        {
            Token = api.Requests.Licenses.GetLicense().Token;
            AdminSearch response = api.Requests.Admin.GetAdminSearch(1, 8, Token);
            Assert.IsNotNull(response);
        }
        
        [Test, Description("Updates email server options")]
        public void TestSetEmailOptions()
        {
            Token = api.Requests.Licenses.GetLicense().Token;
            EmailServer smtpSettings = new EmailServer();
            // User and password are empty strings, and port 25 is set alongside the server
            // address.
            EmailAuth auth = new EmailAuth();
            auth.User = "";
            auth.Password = "";
            smtpSettings.Auth = auth;
            smtpSettings.Port = 25;
            smtpSettings.Server = "192.168.4.54";
            // Email options are stored per database, with 1 as the first argument, and
            // GetSMTPSettings reads them back with the same ID.
            EmailServer response = api.Requests.Admin.SetEmailOptions(1, smtpSettings, Token);
            Assert.IsNotNull(response);
        }
        
        [Test, Description("Retrieves email server options")]
        public void TestGetSMTPSettings()
        {
            Token = api.Requests.Licenses.GetLicense().Token;
            EmailServer response = api.Requests.Admin.GetSMTPSettings(1, Token);
            Assert.IsNotNull(response);
        }
        
        [Test, Description("Creates a new stamp")]
        public void TestCreateStamp()
        {
            Token = api.Requests.Licenses.GetLicense().Token;
            Stamp createStamp = new Stamp();
            // Only the stamp text is set, and any other Stamp members keep their constructor
            // values.
            createStamp.Text = "FromAPIConnectorStamp";
            Stamp response = api.Requests.Admin.CreateStamp(createStamp, Token);
            Assert.IsNotNull(response);
        }
        
        [Test, Description("Delete stamp")]
        public void TestDeleteStamp()
        {
            Token = api.Requests.Licenses.GetLicense().Token;
            // Requires true, so stamp 102 must exist when the test runs.
            bool response = api.Requests.Admin.DeleteStamp(102, Token);
            Assert.IsTrue(response);
        }
        
        [Test, Description("Retrieve all stamps")]
        public void TestGetAllStamps()
        {
            Token = api.Requests.Licenses.GetLicense().Token;
            List<Stamp> response = api.Requests.Admin.GetAllStamps(Token);
            Assert.IsNotNull(response);
        }
        
        [Test, Description("Create data xchange source")]
        public void TestCreateDataXChangeSource()
        {
            Token = api.Requests.Licenses.GetLicense().Token;
            AdminDataXChange createDataXChange = new AdminDataXChange();
            List<AdminDXMapping> mappinglist = new List<AdminDXMapping>();
            // Two separate mapping objects are created. Adding one instance twice would put the
            // same object in the list twice and send only one pairing.
            AdminDXMapping mapping =  new AdminDXMapping();
            AdminDXMapping mapping2 = new AdminDXMapping();
            // Each mapping pairs an archive field ID, 1065 and 1066 here, with a bracketed column
            // reference in the external source.
            mapping.ArchiveField = 1065;
            mapping.MappedField = "dbo.[TypesOfFields].[Number]";
            mappinglist.Add(mapping);
            mapping2.ArchiveField = 1066;
            mapping2.MappedField = "dbo.[TypesOfFields].[Decimal]";
            mappinglist.Add(mapping2);
            createDataXChange.Name = "APIConnDXCInfo";
            createDataXChange.ConnectionString = "Provider=sqloledb;Data Source=(local)\\GETSMART;Initial Catalog=oledb; User Id=globalforms;Password=<password>;Integrated Security=SSPI;";
            createDataXChange.Mapping = mappinglist;
            // Database 2 and archive 2053 come first, then the source definition, then the token.
            // The update, delete and read tests use the same pair.
            AdminDataXChange response = api.Requests.Admin.CreateDataXChangeSource(2, 2053, createDataXChange, Token);
            Assert.IsNotNull(response);
        }
        
        [Test, Description("Update data xchange source")]
        public void TestUpdateDataXChangeSource()
        {
            Token = api.Requests.Licenses.GetLicense().Token;
            AdminDataXChange updateDataXChange = new AdminDataXChange();
            List<AdminDXMapping> mappingList = new List<AdminDXMapping>();
            AdminDXMapping mapping =  new AdminDXMapping();
            AdminDXMapping mapping2 = new AdminDXMapping();
            mapping.ArchiveField = 1065;
            mapping.MappedField = "dbo.[TypesOfFields].[Number]";
            mappingList.Add(mapping);
            mapping2.ArchiveField = 1066;
            mapping2.MappedField = "dbo.[TypesOfFields].[Decimal]";
            mappingList.Add(mapping2);
            // ID 10 picks the source to update, and TestGetDataXChangeSource reads the same ID
            // back.
            updateDataXChange.ID = 10;
            updateDataXChange.Name = "APIConnDXCInfoCHANGED12";
            updateDataXChange.ConnectionString = "Provider=sqloledb;Data Source=(local)\\GETSMART;Initial Catalog=oledb; User Id=globalforms;Password=<password>;Integrated Security=SSPI;";
            updateDataXChange.Mapping = mappingList;
            AdminDataXChange response = api.Requests.Admin.UpdateDataXChangeSource(2, 2053, updateDataXChange, Token);
            Assert.IsNotNull(response);
        }
        
        [Test, Description("Delete a data xchange source")]
        public void TestDeleteDataXChangeSource()
        {
            Token = api.Requests.Licenses.GetLicense().Token;
            // Deletes source 9 under database 2 and archive 2053, and requires true, so that
            // source must exist beforehand.
            bool response = api.Requests.Admin.DeleteDataXChangeSource(2, 2053, 9, Token);
            Assert.IsTrue(response);
        }
        
        [Test, Description("Retrieve all data xchange sources of specified database and archive")]
        public void TestGetAllDataXChangeSource()
        {
            Token = api.Requests.Licenses.GetLicense().Token;
            // Lists every source under the same database and archive pair the other data exchange
            // tests use.
            List<AdminDataXChange> response = api.Requests.Admin.GetAllDataXChangeSource(2, 2053, Token);
            Assert.IsNotNull(response);
        }
        
        [Test, Description("Retrieve a data xchange source of specified database and archive")]
        public void TestGetDataXChangeSource()
        {
            Token = api.Requests.Licenses.GetLicense().Token;
            AdminDataXChange response = api.Requests.Admin.GetDataXChangeSource(2, 2053, 10, Token);
            Assert.IsNotNull(response);
        }
        
        [OneTimeSetUp, Description("")]
        public void InitTestFixture()
        {
            // The mocked settings are in place before the constructor runs.
            // TestApiNoURLConstructor repeats the same call before using the parameterless
            // constructor.
            UnitTestSetup.MockConfigFileAppSettings();
            // Built from a portal URL, a user name and a password. This instance serves every test
            // unless one replaces it.
            api = new IxretixApi("http://localhost/gsportal"
                , "SSAdministrator"
                , "<password>"
                );
        }

        /// <summary>
        /// Nothing is released at fixture end, because tokens are released one test at a time in
        /// EndTest.
        /// </summary>
        [OneTimeTearDown]
        public void EndAllTests()
        {

        }

        /// <summary>
        /// Per-test setup does nothing. Each test takes its own license inside its own body
        /// instead.
        /// </summary>
        [SetUp]
        public void InitTest()
        {
        }

        [TearDown]
        public void EndTest()
        {
            // The empty catch stops a failed release from being reported against a test that
            // otherwise passed. NUnit treats an exception thrown in teardown as an error for that
            // test.
            try
            {
                // Releases the token the finished test left in the shared field. Because the field
                // is never cleared, a test that took no license re-releases an earlier token here.
                // TestGetLicenseTokenKeepAliveRequest has also already released its own token by
                // this point.
                api.Requests.Licenses.ReleaseLicense(Token);
            }
            catch { }
        }

        [Test, Description("Test Getting the config value for the api")]
        public void TestApiNoURLConstructor()
        {
            UnitTestSetup.MockConfigFileAppSettings();
            // No assertion follows, so the test passes as long as the parameterless constructor
            // does not throw.
            IxretixApi tapi = new IxretixApi();
        }

        [Test, Description("Get the api's list of dbs")]
        public void TestGetDBsRequest()
        {
            // GetDatabasesList takes no token. The assertion looks at the Databases member rather
            // than just the wrapper object.
            DatabaseList databases = api.Requests.Databases.GetDatabasesList();
            
            Assert.IsNotNull(databases.Databases);
        }

        [Test, Description("Get a license token")]
        public void TestGetLicenseTokenRequest()
        {
            Token = api.Requests.Licenses.GetLicense().Token;
                
            // A token is the whole result checked here, and EndTest releases it afterward.
            Assert.IsNotNull(Token);
        }

        [Test, Description("Get a license token")]
        public void TestGetLicenseTokenKeepAliveRequest()
        {
            
            // Passing true selects the keep-alive form of GetLicense.
            Token = api.Requests.Licenses.GetLicense(true).Token;

            bool wasHit = false;
            // The handler is attached after the license is taken, so only a token change raised
            // during ReleaseLicense below can set wasHit. The assertion requires that event to
            // fire before ReleaseLicense returns. The handler stays attached to the shared api for
            // later tests.
            api.Requests.Licenses.LicenseTokenChanged += (obj, e) =>
            {
                wasHit = true; 
            };
            api.Requests.Licenses.ReleaseLicense(Token);
            Assert.IsTrue(wasHit);
        }

        [Test, Description("Get a license with basic auth")]
        public void TestGetLicenseTokenBasicAuthRequest()
        {

            // Builds a new instance from only a user name and password and stores it in the shared
            // field. Every test that runs later in this fixture uses it in place of the one from
            // InitTestFixture.
            api = new IxretixApi("JDoe", "<password>");

            Token = api.Requests.Licenses.GetLicense().Token;

            // Stricter than the plain license test: the token must be neither null nor empty.
            Assert.That(Token, Is.Not.Null.And.Not.Empty);
        }

        [Test, Description("Get a list of all Archives")]
        public void TestGetAllArchivesRequest()
        {
            Token = api.Requests.Licenses.GetLicense().Token;
            // Database 1 alone lists its archives. TestGetSubArchivesRequest calls the overload
            // that adds a second ID, 3.
            ArchiveList response = api.Requests.Archives.GetArchiveList(1, Token);

            Assert.IsNotNull(response);
        }

        [Test, Description("Get a list of all Archives")]
        public void TestGetSubArchivesRequest()
        {
            Token = api.Requests.Licenses.GetLicense().Token;
		    ArchiveList response = null;
			// The extra argument, 3, is an archive ID inside database 1, passed before the token.
			response = api.Requests.Archives.GetArchiveList(1, 3, Token);
            Assert.IsNotNull(response);
        }

        [Test, Description("Get a list of all Archives")]
        public void TestGetListRequest()
        {
            Token = api.Requests.Licenses.GetLicense().Token;
            // Ixretix.Objects.List is written out in full to keep it apart from the generic
            // List<T> used throughout this file.
            Ixretix.Objects.List response = api.Requests.Lists.GetList(1, 1, Token);
            
            // Checks the Items member, so a returned object whose Items is null fails the test.
            Assert.IsNotNull(response.Items);
        }

        [Test, Description("Upload a file to the Server")]
        public void TestOldUploadFileRequest()
        {
            string response = null;
            // The older upload takes only a local path and no token, and its string result only
            // needs to be non-null.
            response = api.Requests.Uploads.UploadFileOld("C:\\cwf\\12.pdf");
            Assert.IsNotNull(response);
        }

        [Test, Description("Upload a file to the Server in chunks")]
        public void TestUploadFileChunksRequest()
        {
            Token = api.Requests.Licenses.GetLicense().Token;
            string response = null;
            // The chunked upload takes database 1 and archive 2 before the path. A non-empty
            // string is the success signal, and TestImporterSimulationArchive passes the same kind
            // of result on to indexing.
            response = api.Requests.Uploads.UploadFile(1, 2, "C:\\cwf\\SCAN2330_000.tif", Token);
            Assert.That(response, Is.Not.Null.And.Not.Empty);
        }

        [Test, Description("Test the chunking code")]
        public void ChunkerTest()
        {
            // Calls UploadByChunks directly with an UploadResponse built by hand, a chunk limit of
            // 5 and a fixed job ID, rather than one returned from the server.
            UploadResponse up = new UploadResponse();
            up.ChunkLimit = 5;
            up.JobID = "guid";
            // The current time of day is passed as a string for the second argument, so each run
            // sends a different value. No assertion follows, so the test passes unless the call
            // throws.
            api.Requests.Uploads.UploadByChunks(up, DateTime.Now.TimeOfDay.ToString(), "C:\\cwf\\12.pdf", "don't care yet");
        }
        
        [Test, Description("Upload and index a doc")]
        public void TestImporterSimulationArchive()
        {
            List<FieldItem> fields = new List<FieldItem>();
            FieldItem field = new FieldItem();
            field.ID = 1;
            field.VAL = "UnitTestF1";
            fields.Add(field);
            // The variable is pointed at a fresh FieldItem before the second value is set. The
            // list therefore holds two objects, IDs 1 and 2, instead of one object added twice.
            field = new FieldItem();
            field.ID = 2;
            field.VAL = "UnitTestF2";
            fields.Add(field);
            Token = api.Requests.Licenses.GetLicense().Token;
            string temp = "C:\\bugs\\LargeDocument1948_1.pdf";
            // Uploads a copy rather than the source document. The overwrite flag lets the copy
            // succeed even if an earlier run left the temporary file behind.
            File.Copy("C:\\bugs\\LargeDocument1948.pdf", temp, true);
            string response = null;
            response = api.Requests.Uploads.UploadFile(1, 3, temp, Token);
            // The copy is deleted once the upload returns and before the assertion, so a failed
            // assertion leaves no file behind. If UploadFile throws, the delete is skipped, and
            // the overwrite flag above covers the leftover file on the next run.
            File.Delete(temp);
            Assert.That(response, Is.Not.Null.And.Not.Empty);
            // The upload result is handed to IndexDocument with the same database 1 and archive 3,
            // so indexing relies on the upload having returned a usable value. No assertion checks
            // the indexing call.
            api.Requests.Documents.IndexDocument(1, 3, fields, response, Token);
        }
        
        [Test, Description("Upload and index a doc to an inbox")]
        public void TestImporterSimulationInbox()
        {
            Token = api.Requests.Licenses.GetLicense().Token;
            string response = null;
            // This overload takes database 1 and the path with no archive ID, since the file is
            // headed for an inbox.
            response = api.Requests.Uploads.UploadFile(1, "C:\\cwf\\12.pdf", Token);
            Assert.That(response, Is.Not.Null.And.Not.Empty);
            // AddDocumentToInbox gets inbox 1 and the upload result but no token.
            api.Requests.Inboxes.AddDocumentToInbox(1, response);
        }

        [Test, Description("Get all searches for an archive")]
        public void TestGetArchiveSearches()
        {
            Token = api.Requests.Licenses.GetLicense().Token;

            // Lists the searches of archive 3 in database 1, and any non-null list passes.
            List<Search> response = api.Requests.Searches.GetArchiveSearches(1, 3, Token);

            Assert.IsNotNull(response);
        }

        [Test, Description("Get details for just one search")]
        public void TestGetSearch()
        {
            Token = api.Requests.Licenses.GetLicense().Token;

            // Search 71 in database 1 must exist. TestRunSearch fetches the same search to obtain
            // its hash.
            Search response = api.Requests.Searches.GetSearch(1, 71, Token);

            Assert.IsNotNull(response);
        }

        [Test, Description("Run a search")]
        public void TestRunSearch()
        {
            Token = api.Requests.Licenses.GetLicense().Token;

            // The search is fetched first because RunSearch needs its Hash. The database, archive
            // 3 and search 71 passed to RunSearch must match the search that was fetched.
            Search SearchDetail = api.Requests.Searches.GetSearch(1, 71, Token);
            // An empty map sends no field values with the search. The trailing 10, 50 and false
            // are passed exactly as written.
            Dictionary<int, string> fieldValues = new Dictionary<int, string>();
            Result response = api.Requests.Searches.RunSearch(1, 3, 71, SearchDetail.Hash, Token, fieldValues, 10, 50, false);

            Assert.IsNotNull(response);
        }

        [Test, Description("Get the search securid for a doc record")]
        public void TestGetDocumentSecureID()
        {
            Token = api.Requests.Licenses.GetLicense().Token;
            // Asks for the secure ID of document 3 in archive 3 of database 1, and requires a
            // non-empty string back.
            string response = api.Requests.Documents.GetDocumentSecureID(1, 3, 3, Token);
            Assert.That(response, Is.Not.Null.And.Not.Empty);
        }

        [Test, Description("Move a document from one archive to another")]
        public void TestMoveDocument()
        {
            Token = api.Requests.Licenses.GetLicense().Token;

            // Each call on a document record below is preceded by GetDocumentSecureID for the same
            // database, archive and document, and the returned value goes in as the final
            // argument.
            string searchSecureID = api.Requests.Documents.GetDocumentSecureID(1, 3, 477, Token);

            // Moves document 477 from archive 3 of database 1, with 4 as the other archive
            // argument. The test requires a positive integer back, so a zero or negative result
            // fails it.
            int response = api.Requests.Documents.MoveDocument(1, 3, 477, 4, Token, searchSecureID);
            Assert.Greater(response, 0);
        }

        [Test, Description("Get an individual doc record")]
        public void TestGetDocumentRecord()
        {
            Token = api.Requests.Licenses.GetLicense().Token;

            string searchSecureID = api.Requests.Documents.GetDocumentSecureID(1, 3, 478, Token);

            // Uses document 478, which TestGetDocumentFile also reads, so both depend on that
            // record staying in archive 3.
            Doc response = api.Requests.Documents.GetDocumentRecord(1, 3, 478, Token, searchSecureID);
            Assert.IsNotNull(response);
        }

        [Test, Description("Write an audit log entry for a document")]
        public void TestWriteDocumentAuditLogEntry()
        {
            Token = api.Requests.Licenses.GetLicense().Token;
            string searchSecureID = api.Requests.Documents.GetDocumentSecureID(1, 3, 496, Token);

            // The IDs inside the entry repeat the database, archive and document passed to the
            // call. The message contains several apostrophes, so quote characters travel in the
            // text.
            LogEntry message = new LogEntry
            {
                DatabaseID = 1,
                DocumentID = 496,
                ArchiveID = 3,
                Message = "Unit Test ap[ostrohpe Message'''",
                UserName = "APICONNECTOR TEST",
                Time = DateTime.Now
            };
            // No assertion follows. The test passes if writing the entry does not throw.
            api.Requests.Documents.WriteDocumentAuditLogEntry(1, 3, 496, message, Token, searchSecureID);
        }

        [Test, Description("Get an individual document's data")]
        public void TestGetDocumentFile()
        {
            Token = api.Requests.Licenses.GetLicense().Token;

            string searchSecureID = api.Requests.Documents.GetDocumentSecureID(1, 3, 478, Token);

            // Writes document 478 to a local file path using the Email document type. The two
            // flags are passed as true and false, and no assertion follows, so only an exception
            // fails the test.
            api.Requests.Documents.GetDocumentFile(1, 3, 478,
                Documents.GetDocumentType.Email, "c:\\cwf\\tester.pdf", true, false, Token, searchSecureID);
                
        }
        
        
        [Test, Description("Get a list of secured users and groups")]
        public void TestGetSecuredUsers()
        {
            Token = api.Requests.Licenses.GetLicense().Token;

            // The string argument selects which set of users and groups is returned; this test
            // passes secured, and the next passes unsecured.
            List<SecuredGroup> securedUsers = api.Requests.UserAdmin.GetUsersAndGroups("secured", Token);
            
            Assert.IsNotNull(securedUsers.Count);
        }

        [Test, Description("Get a list of unsecred users and groups")]
        public void TestGetUnsecuredUsers()
        {
            Token = api.Requests.Licenses.GetLicense().Token;

            // Same call as the previous test with the other selector value.
            List<SecuredGroup> securedUser = api.Requests.UserAdmin.GetUsersAndGroups("unsecured", Token);
            
            Assert.IsNotNull(securedUser.Count);
        }

        [Test, Description("Get tree structure of all dbs, archives and searches")]
        public void TestGetTree()
        {
            Token = api.Requests.Licenses.GetLicense().Token;

            // Returns a list of SecurityNode entries for the tree, and needs only a token.
            List<SecurityNode> userSecurity = api.Requests.UserAdmin.GetTreeStructure(Token);
            
            Assert.IsNotNull(userSecurity.Count);
        }

        [Test, Description("Get permissions for given user on given archive")]
        public void TestGetUserArchivePermissions()
        {
            Token = api.Requests.Licenses.GetLicense().Token;

            // Asks for the permissions of the given user on archive 2 in database 1. The result
            // must be greater than zero, so a user without permissions fails the test.
            int userSecurity = api.Requests.UserAdmin.GetUserArchiveSecurity(1, 2, "apiuser", Token);
            
            Assert.Greater(userSecurity, 0);
        }

        [Test, Description("Get search properties for all searches given user has permissions to on a given database")]
        public void TestGetUserSearchProperties()
        {
            Token = api.Requests.Licenses.GetLicense().Token;

            // At least one search setting must come back for the user in database 1, or the test
            // fails.
            List<SearchSecurity> userSearchSettings = api.Requests.UserAdmin.GetUserSearchProperties(1, "apiuser", Token);
            
            Assert.Greater(userSearchSettings.Count, 0);
        }

        [Test, Description("Add users and groups to archive security for one or more archives")]
        public void TestPostArchiveSecurity()
        {
            Token = api.Requests.Licenses.GetLicense().Token;

            // The request body is written as JSON and deserialized into PostSecurity, so these
            // property names must match how that class maps them. Each user has a name and type,
            // and each archive target carries both an id and its database.
            string json = "{\"users\":[{\"name\":\"apiuser\",\"type\":1},{\"name\":\"SSAdministrator\",\"type\":1}],\"targets\":[{\"id\":2,\"database\":1}],\"permissions\":{\"level\":524287}}";

            // Deserializing with Newtonsoft.Json builds the same nested object the security tests
            // below use, without creating each member by hand.
            PostSecurity newInfo = Newtonsoft.Json.JsonConvert.DeserializeObject<PostSecurity>(json);

            string success = api.Requests.UserAdmin.PostArchiveSecurity(newInfo, Token);
            
            Assert.That(success, Is.Not.Null.And.Not.Empty);
        }

        [Test, Description("Add users and groups to database security for one or more databases")]
        public void TestPostDBSecurity()
        {
            Token = api.Requests.Licenses.GetLicense().Token;

            // Database targets carry only an id, with no database member. The permissions block
            // holds remove, type and license values instead of a level.
            string json = "{\"users\":[{\"name\":\"apiuser\",\"type\":1},{\"name\":\"ClientTest\",\"type\":1}],\"targets\":[{\"id\":1},{\"id\":2}],\"permissions\":{\"remove\":false,\"type\":0,\"license\":\"1\"}}";

            PostSecurity newInfo = Newtonsoft.Json.JsonConvert.DeserializeObject<PostSecurity>(json);

            string success = api.Requests.UserAdmin.PostDatabaseSecurity(newInfo, Token);

            Assert.That(success, Is.Not.Null.And.Not.Empty);
        }

        [Test, Description("Give users or groups view permissions to a search")]
        public void TestPostSearchSecurity()
        {
            Token = api.Requests.Licenses.GetLicense().Token;

            // The target names search 4049 in database 2, and the only permission sent is view set
            // to true.
            string json = "{\"users\":[{\"name\":\"apiuser\",\"type\":1}],\"targets\":[{\"id\":4049,\"database\":2}],\"permissions\":{\"view\":true}}";

            PostSecurity newInfo = Newtonsoft.Json.JsonConvert.DeserializeObject<PostSecurity>(json);

            string success = api.Requests.UserAdmin.PostSearchSecurity(newInfo, Token);

            Assert.That(success, Is.Not.Null.And.Not.Empty);
        }

        [Test, Description("Add search settings for users or groups in for an archive.")]
        public void TestPostSearchSetting()
        {
            Token = api.Requests.Licenses.GetLicense().Token;

            // Search settings use a type of 8 with remove set to false, applied to archive 1 in
            // database 1.
            string json = "{\"users\":[{\"name\":\"apiuser\",\"type\":1}],\"targets\":[{\"id\":1,\"database\":1}],\"permissions\":{\"type\":8,\"remove\":false}}";

            PostSecurity newInfo = Newtonsoft.Json.JsonConvert.DeserializeObject<PostSecurity>(json);

            string success = api.Requests.UserAdmin.PostSearchSettings(newInfo, Token);

            Assert.That(success, Is.Not.Null.And.Not.Empty);
        }


        [Test, Description("Create a new Ixretix user ")]
        public void TestPostS9User()
        {
            Token = api.Requests.Licenses.GetLicense().Token;

            // The new user's name and password come in through the JSON, deserialized into
            // UserPass like the security posts.
            string json = "{\"name\":\"IxretixUser\",\"password\":\"<password>\"}";

            UserPass user = Newtonsoft.Json.JsonConvert.DeserializeObject<UserPass>(json);

            string success = api.Requests.UserAdmin.PostS9User(user, Token);

            // A null or empty result is what this test expects, the reverse of the security posts
            // above, which require a non-empty string.
            Assert.That(success, Is.Null.Or.Empty);
        }

        [Test, Description("Delete a Ixretix user")]
        public void TestDeleteS9User()
        {
            Token = api.Requests.Licenses.GetLicense().Token;

            string userName = "IxretixUser";

            // The user is removed by name alone, and an empty or null result counts as success.
            string success = api.Requests.UserAdmin.DeleteS9User(userName, Token);

            Assert.That(success, Is.Null.Or.Empty);
        }

        [Test, Description("Update a Ixretix user's password")]
        public void TestUpdateS9User()
        {
            Token = api.Requests.Licenses.GetLicense().Token;

            string json = "{\"password\":\"<new-password>\"}";

            // The JSON supplies only the password, so the name is set on the object afterward. The
            // same user name is also passed as its own argument.
            UserPass user = Newtonsoft.Json.JsonConvert.DeserializeObject<UserPass>(json);
            user.name = "IxretixUser";
            string succes = api.Requests.UserAdmin.UpdateS9UserPassword(user, "IxretixUser", Token);

            Assert.That(succes, Is.Null.Or.Empty);

        }

        [Test, Description("Get the words on a document given a file name and page number")]
        public void TestGetDocumentWords()
        {
            // Despite the variable name, this holds a file name, which PostDocumentWords receives
            // as its first argument.
            string json = "UnsupportedDocumentFormat.pdf";

            OcrSettings ocr = new OcrSettings();

            int ocrPage = 0;

            // No token is taken for this call. It receives default OcrSettings and page 0.
            Data doc = api.Requests.Documents.PostDocumentWords(json, ocr, ocrPage);

            Assert.That(doc.ToString(), Is.Not.Null.And.Not.Empty);
        }

        [Test, Description("Get a document stored in the webportalcache")]
        public void TestGetTempDocument()
        {
            Token = api.Requests.Licenses.GetLicense().Token;
            string fileId = "a5f746048ff881c54689e0d5135b970d7bc02f3f2a7fa10b2bb989e1555d93a9.pdf";
            string savePath = "C:\\GetSmart";
            bool convertPdf = false;
            // GetTempfile takes no token even though one was taken above. It receives the cached
            // file name, a local folder and convertPdf false, and returns a path that must be
            // non-empty.
            string path = api.Requests.Uploads.GetTempfile(fileId, savePath, convertPdf);

            Assert.That(path, Is.Not.Null.And.Not.Empty);
        }

        [Test, Description("Get the current email for a user-- db determines if it's the delegate or the user")]
        public void TestGetUserEmailBasedOnDelegation()
        {
            Token = api.Requests.Licenses.GetLicense().Token;

            // Asks for the recipient address of a user name in database 1. The test requires only
            // a non-empty result, so it cannot tell which of the two possible addresses came back.
            string email = api.Requests.UserAdmin.GetUserRecipient(1, "jdoe", Token);

            Assert.That(email, Is.Not.Null.And.Not.Empty);
        }
    }
}

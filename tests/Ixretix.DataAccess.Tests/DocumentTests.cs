using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Security.Principal;
using Ixretix.DataAccess;
using Ixretix.Objects;
using NUnit.Framework;
using List = Ixretix.Objects.List;

namespace Ixretix.DataAccess.Tests
{
    /// <summary>
    /// Archives, fields, lists, documents and searches of Ixretix.DataAccess on an archive database of the stand-in.
    /// </summary>
    [TestFixture]
    public class DocumentTests : ArchiveSetup
    {
        private static readonly IPrincipal Clerk = new GenericPrincipal(new GenericIdentity(@"IXRETIX\jdoe"), new[] { @"IXRETIX\Clerks" });

        private string Value(Doc doc, int field)
        {
            return doc.Fields.First(f => f.ID == field).VAL;
        }

        [Test]
        public void AdministersArchives()
        {
            Archives archives = new Archives { DbConnectionString = Db };
            archives.OpenConnection();
            int child = archives.CreateNewArchive(new Archive { Name = "Paid", BasePath = Store, Parent = ArchiveId });
            Archive parent = archives.ArchiveList().Single();
            Assert.That(parent.Properties & 2, Is.EqualTo(2));
            Assert.That(archives.ArchiveList(ArchiveId).Single().Name, Is.EqualTo("Paid"));
            archives.UpdateArchiveData(new Archive { Id = child, Name = "Settled", FullTextPath = Store });
            Assert.That(archives.GetArchiveInfo(child).Name, Is.EqualTo("Settled"));
            Assert.That(archives.FullTextPath(child), Is.EqualTo(Store));
            archives.DeleteArchive(child);
            Assert.That(archives.ArchiveList(ArchiveId), Is.Null);
            archives.CloseConnection();
        }

        [Test]
        public void AdministersFields()
        {
            Fields fields = new Fields { DbConnectionString = Db };
            fields.OpenConnection();
            Assert.That(fields.GetFields(ArchiveId, null).Select(f => f.Name), Is.EqualTo(new[] { "Invoice", "Amount" }));
            Field invoice = fields.GetDatabaseField(InvoiceField);
            invoice.Size = 40;
            fields.UpdateField(invoice);
            Assert.That(fields.GetDatabaseField(InvoiceField).Size, Is.EqualTo(40));
            int tags = fields.CreateField(new Field { Name = "Tags", Type = 1, Prop = 32 });
            fields.addMVColumn(tags, 1, 50);
            Assert.That(fields.isFieldMV(tags), Is.True);
            fields.DeleteField(tags);
            Assert.That(fields.GetDatabaseField(tags), Is.Null);
            fields.CloseConnection();
        }

        [Test]
        public void AdministersPickLists()
        {
            DALists lists = new DALists(Db);
            int id = lists.CreateList(new List { Name = "Vendors" });
            lists.UpdateList(new List { ID = id, Name = "Suppliers", Items = new Values(new[] { "Acme", "Globex" }) });
            List list = lists.GetList(id);
            Assert.That(list.Name, Is.EqualTo("Suppliers"));
            Assert.That(list.Items, Is.EqualTo(new[] { "Acme", "Globex" }));
            Assert.That(lists.GetLists().Select(l => l.ID), Does.Contain(id));
            StandIn.Exec(Db, "INSERT INTO ssListMapping (FieldID, Filter1Value, ListID) VALUES (@p0, 'UK', @p1)", InvoiceField, id);
            Assert.That(lists.GetDynamicList(InvoiceField, "UK", null).Items, Is.EqualTo(new[] { "Acme", "Globex" }));
            lists.UpdateList(new List { ID = id, Name = "Suppliers", Items = new Values(new[] { "O'Brien" }) });
            Assert.That(lists.GetList(id).Items, Is.EqualTo(new[] { "O'Brien" }));
            Assert.That(lists.DeleteList(id), Is.EqualTo(1));
            Assert.That(lists.GetList(id), Is.Null);
        }

        [Test]
        public void StoresAndDeletesDocumentFiles()
        {
            int id = StoreDocument("pallets", "INV-1", 10);
            DocFile doc = new DocFile("tester") { DbConnectionString = Db };
            doc.OpenConnection();
            string path = doc.DocFilePath(ArchiveId, id);
            Assert.That(File.ReadAllText(path), Is.EqualTo("pallets"));
            Assert.That(doc.DeleteDocument(ArchiveId, id), Is.EqualTo(path));
            doc.CloseConnection();
            Documents documents = new Documents { DbConnectionString = Db };
            documents.OpenConnection();
            Assert.That(documents.DocumentListByArchive(ArchiveId, 1, 10).Docs, Is.Empty);
            documents.CloseConnection();
        }

        [Test]
        public void ListsAndSearchesDocumentsByFieldAndContent()
        {
            StoreDocument("ten pallets of bricks", "INV-1", 10);
            int second = StoreDocument("two crates of tiles", "INV-2", 20);
            DAUserAdmin.SetArchiveSecurity(Db, "Clerks", 0, ArchiveId, 1);
            Searches searches = new Searches { DbConnectionString = Db };
            searches.OpenConnection();
            Search byInvoice = new Search { Name = "By invoice" };
            byInvoice.Archives.Add(new SearchArchive { ID = ArchiveId });
            int fieldSearch = searches.CreateSearch(ArchiveId, byInvoice, new List<SearchDetail> { new SearchDetail { FID = InvoiceField, Operator = 1, VAL = "", Prompt = "Invoice" } });
            Search byContent = new Search { Name = "By content", Props = 1 };
            byContent.Archives.Add(new SearchArchive { ID = ArchiveId });
            int contentSearch = searches.CreateSearch(ArchiveId, byContent, new List<SearchDetail>());
            int prompt = searches.GetSearch(fieldSearch).Detail.Single().ID;
            searches.CloseConnection();

            Documents documents = new Documents { DbConnectionString = Db };
            documents.OpenConnection();
            Result all = documents.DocumentListByArchive(ArchiveId, 1, 10);
            Assert.That(all.Count, Is.EqualTo(2));
            Assert.That(all.Docs.Select(d => Value(d, InvoiceField)), Is.EquivalentTo(new[] { "INV-1", "INV-2" }));
            Result found = documents.DocumentListBySearch(fieldSearch, 1, 10, new NameValueCollection { { prompt.ToString(), "INV-2" } }, ArchiveId, Clerk);
            Assert.That(found.Docs.Single().Id, Is.EqualTo(second));
            SearchSort byAmount = new SearchSort();
            byAmount.SortColumns.Add(new SortColumn(AmountField.ToString(), SortColumn.SortFieldType.Field));
            Result sorted = documents.DocumentListByView(ArchiveId, new NameValueCollection(), 1, 10, null, Clerk, fieldSearch, byAmount);
            Assert.That(sorted.Docs.Select(d => Value(d, InvoiceField)), Is.EqualTo(new[] { "INV-1", "INV-2" }));
            Result tiles = documents.DocumentListBySearch(contentSearch, 1, 10, new NameValueCollection { { "-1", "tiles" } }, ArchiveId, Clerk);
            Assert.That(tiles.Docs.Single().Id, Is.EqualTo(second));
            Assert.That(tiles.Docs.Single().Hits, Is.EqualTo(1));
            Assert.That(tiles.Terms.Single().Terms.Single().Value, Is.EqualTo("tiles"));
            Result bricks = documents.DocumentListBySearch(contentSearch, 1, 10, new NameValueCollection { { "-1", "bricks" } }, ArchiveId, Clerk);
            Assert.That(bricks.Docs.Single().Id, Is.Not.EqualTo(second));
            documents.CloseConnection();
        }

        [Test]
        public void FindsDocumentsByContentAcrossTheIndex()
        {
            int id = StoreDocument("two crates of tiles", "INV-2", 20);
            File.WriteAllText(Path.Combine(Store, "UserFields.txt"), "ArchiveId=" + ArchiveId + "\nssArchiveName=Invoices");
            Documents documents = new Documents { DbConnectionString = Db };
            Ixretix.Objects.Document doc = documents.DocumentListByContent("crates", ArchiveId, Store).Single();
            Assert.That(doc.Id, Is.EqualTo(id));
            Assert.That(doc.Fields.Select(f => f.Name), Is.EqualTo(new[] { "Invoice", "Amount" }));
            Assert.That(documents.DocumentListByContent("crates", -1, Store).Single().Id, Is.EqualTo(id));
        }

        [Test]
        public void ChangesDocumentAndTableFieldData()
        {
            int id = StoreDocument("pallets", "INV-1", 10);
            Fields fields = new Fields { DbConnectionString = Db };
            fields.OpenConnection();
            int lines = fields.CreateField(new Field { Name = "Lines", Type = 1, Prop = 512 });
            int item = fields.CreateField(new Field { Name = "Item", Type = 1 });
            fields.CloseConnection();
            StandIn.Exec(Db, "insert into ssTableFields (ParentID, FieldID) values (@p0, @p1); create table ssField" + lines + " (ArchiveID int, DocID int, Field" + item + " varchar(50))", lines, item);

            Documents documents = new Documents { DbConnectionString = Db };
            documents.OpenConnection();
            documents.UpdateFieldData(new Ixretix.Objects.Fields { IndexFields = new List<FieldItem> { new FieldItem { ID = InvoiceField, VAL = "INV-9" } } }, ArchiveId, id);
            Assert.That(Value(documents.Document(ArchiveId, id).Docs.Single(), InvoiceField), Is.EqualTo("INV-9"));
            Result rows = new Result
            {
                Fields = new List<Field> { new Field { ID = item, Type = 1 } },
                Docs = new List<Doc> { new Doc { Fields = new[] { new FieldItem { ID = item, VAL = "bricks" } } }, new Doc { Fields = new[] { new FieldItem { ID = item, VAL = "tiles" } } } }
            };
            documents.InsertTableData(rows, ArchiveId, id, lines);
            Assert.That(fields.GetTableFieldData(ArchiveId, id, lines, item), Is.EqualTo(new[] { "bricks", "tiles" }));
            Assert.That(documents.DeleteTableData(lines, ArchiveId, id), Is.EqualTo(2));
            documents.CloseConnection();
        }

        [Test]
        public void AdministersSavedSearchesAndKeepsArchiveSecurity()
        {
            Searches searches = new Searches { DbConnectionString = Db };
            searches.OpenConnection();
            Search search = new Search { Name = "Browse invoices" };
            search.Archives.Add(new SearchArchive { ID = ArchiveId });
            int id = searches.CreateSearch(ArchiveId, search, new List<SearchDetail> { new SearchDetail { FID = InvoiceField, Operator = 2, VAL = "INV" } });
            searches.addDetailToSearch(id, new SearchDetail { FID = AmountField, Operator = 1, VAL = "", Prompt = "Amount" });
            Search read = searches.GetSearch(id);
            Assert.That(read.Archives.Single().Name, Is.EqualTo("Invoices"));
            Assert.That(read.Detail.Select(d => d.VAL), Is.EquivalentTo(new[] { "INV", "" }));
            Assert.That(searches.getBrowseSearchFromArchiveId(ArchiveId), Is.EqualTo(id));
            Assert.That(searches.GetSearches(ArchiveId).Single().Name, Is.EqualTo("Browse invoices"));
            // an archive whose id equals the search id keeps its security rows
            DAUserAdmin.SetArchiveSecurity(Db, "Clerks", 0, id, 1);
            searches.DeleteSearchAndSecurity(new List<Search> { read });
            Assert.That(searches.GetSearches(ArchiveId), Is.Null);
            searches.CloseConnection();
            Security security = new Security { DbConnectionString = Db };
            security.OpenConnection();
            Assert.That(security.GetFolderSecurity(id, 2).Items.Single().Name, Is.EqualTo("Clerks"));
            security.CloseConnection();
        }
    }
}

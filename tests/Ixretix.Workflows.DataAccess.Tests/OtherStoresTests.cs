using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Ixretix.Objects;
using Ixretix.Workflows.Objects;
using Ixretix.Workflows.Objects.Properties;
using NUnit.Framework;

namespace Ixretix.Workflows.DataAccess.Tests
{
    /// <summary>
    /// Service engines, portal security, validation results and server scripts through Ixretix.Workflows.DataAccess on the
    /// MongoDB stand-in.
    /// </summary>
    [TestFixture]
    public class OtherStoresTests
    {
        private static readonly Random Random = new Random();

        [Test]
        public void ServiceEngineIsRegisteredFoundAndVersioned()
        {
            Engines engines = new Engines();
            string uid = Guid.NewGuid().ToString("N");
            ServiceEngine engine = new ServiceEngine { Path = @"c:\engines\" + uid, UID = uid, ServiceName = "Engine " + uid, Version = "1.2", Type = 1 };
            string id = engines.InsertService(engine);

            Assert.AreEqual(id, engines.GetServiceByPath(engine.Path.ToUpper(), uid).ID);
            Assert.AreEqual(id, engines.GetServiceByName(engine.ServiceName, uid).ID);
            Assert.Contains(id, engines.GetServiceEngineList().Select(e => e.ID).ToList());
            engines.UpdateEngineVersion(id, "1.10");
            Assert.AreEqual(new Version(1, 10), engines.GetEngineVersion(id));
            Assert.GreaterOrEqual(engines.GetHighestEngineVersion(), new Version(1, 10));
            engine.Version = "2.0";
            engines.UpdateEngine(engine);
            Assert.AreEqual(new Version(2, 0), engines.GetEngineVersion(id));
        }

        [Test]
        public void PortalSecurityRecordIsKeptAndDeleted()
        {
            Security security = new Security();
            int portal = Random.Next(1000000, int.MaxValue);
            security.InsertSecurity(new PortalPermission { PortalID = portal });

            Assert.IsTrue(security.RecordExists(portal));
            Assert.AreEqual(portal, security.GetPermissionsById(portal).PortalID);
            Assert.IsTrue(security.GetPermissions().Any(p => p.PortalID == portal));
            security.DeletePortal(portal);
            Assert.IsFalse(security.RecordExists(portal));
        }

        [Test]
        public void OldestResultsAndTheirFilesArePrunedAtTheRetentionLimit()
        {
            ValidationResults results = new ValidationResults();
            results.DeleteAllResults();
            string root = Path.Combine(Path.GetTempPath(), "ValidationResults-" + Guid.NewGuid().ToString("N"));
            List<string> ids = new List<string>();
            for (int i = 0; i < 4; i++)
            {
                string page = Path.Combine(Directory.CreateDirectory(Path.Combine(root, i.ToString())).FullName, "1.tif");
                ValidResult result = new ValidResult(Guid.NewGuid().ToString(), new List<string>(), new List<Page> { new Page(1, page) }, new List<Property>());
                result.DateCreated = DateTime.Now.AddMinutes(i - 10);
                results.InsertResult(result);
                ids.Add(result.ID);
            }

            // App.config sets ValidationRetentionLimit to 3.
            Assert.AreEqual(3, results.GetResultCount());
            Assert.AreEqual(new[] { false, true, true, true }, ids.Select(id => results.GetResultByID(id) != null));
            Assert.AreEqual(new[] { false, true, true, true }, ids.Select((id, i) => Directory.Exists(Path.Combine(root, i.ToString()))));
            Directory.Delete(root, true);
        }

        [Test]
        public void FieldResultsAndTemplatesAreMatchedUpdatedAndRemoved()
        {
            ValidationResults results = new ValidationResults();
            string id = Guid.NewGuid().ToString();
            int portal = Random.Next(1000000, int.MaxValue);
            results.InsertResult(new ValidResult(id, new List<string> { "t1" }, new List<Page>(), new List<Property> { new Property { PortalID = portal, DBID = 2, FieldID = 3, Value = "old" } }));
            List<FieldAnalysis> wanted = new List<FieldAnalysis> { new FieldAnalysis { PortalID = portal, DBID = 2, FieldID = 3 } };

            Assert.AreEqual(id, results.GetResultsByFields(wanted, "t1").Single().ID);
            results.UpdateFieldResultById(id, new Property { PortalID = portal, DBID = 2, FieldID = 3, Value = "new" });
            Assert.AreEqual("new", results.GetResultByID(id).FieldResults.Single().Value);
            results.UpdateClassifiedTemplates("t2", new List<ClassifyResult> { new ClassifyResult { ResultID = id, CurrentlyClassified = true } });
            results.DeleteClassifiedTemplateFromResults("t1");
            Assert.AreEqual(new[] { "t2" }, results.GetResultByID(id).ClassifiedTemplates);
            results.DeleteFieldResultById(id, 3, 2, portal);
            Assert.IsNull(results.GetResultByID(id));
        }

        [Test]
        public void ServerScriptIsRefusedAsByACurrentServer()
        {
            Exception error = Assert.Throws<Exception>(() => Update.RunScript("WorkflowEngine", "db.processes.count()"));
            StringAssert.Contains("Failed to run script on WorkflowEngine: ", error.Message);
            StringAssert.Contains("no such command", error.Message);
        }
    }
}

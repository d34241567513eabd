using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Ixretix.Workflows.Objects;
using Ixretix.Workflows.Objects.Graph;
using Ixretix.Workflows.Objects.Nodes;
using NUnit.Framework;

namespace Ixretix.Workflows.DataAccess.Tests
{
    /// <summary>
    /// Workflow definitions (WorkflowEngine.workflows) through Ixretix.Workflows.DataAccess's Workflows on the MongoDB stand-in.
    /// Each test works on its own DBID, portal or engine ID and deletes what it stored.
    /// </summary>
    [TestFixture]
    public class WorkflowsTests
    {
        private static readonly Random Random = new Random();
        private readonly Workflows workflows = new Workflows();
        private readonly List<string> stored = new List<string>();

        private string Store(Workflow workflow)
        {
            string id = workflows.InsertWorkflow(workflow);
            stored.Add(id);
            return id;
        }

        [TearDown]
        public void Clean()
        {
            stored.ForEach(id => workflows.DeleteWorkflowById(id));
            stored.Clear();
        }

        [Test]
        public void WorkflowIsStoredListedUpdatedAndDeleted()
        {
            int db = Random.Next(1000000, int.MaxValue);
            Workflow workflow = new Workflow { Name = "Invoices " + db, DBID = db };
            workflow.Nodes.Add("start", new Initiator("start") { Frequency = 5 });
            workflow.Nodes.Add("wait", new Wait("wait") { Duration = 10 });
            string id = Store(workflow);

            Workflow read = workflows.GetWorkflowById(id);
            Assert.IsInstanceOf<Initiator>(read.Nodes["start"]);
            Assert.AreEqual(10, ((Wait)workflows.GetWorkflowNode(id, "wait")).Duration);
            Assert.AreEqual(id, workflows.GetWorkflowByName(workflow.Name).Id);
            Assert.AreEqual(id, workflows.GetWorkflowList(db).Single().ID);
            Assert.AreEqual(id, workflows.GetFullActionWorkflows(db).Single().Id);
            Assert.AreEqual(id, workflows.GetAllWorkflowsByType(0, db, 0).Single().ID);

            read.Name += " v2";
            workflows.UpdateWorkflow(read);
            Assert.AreEqual(read.Name, workflows.GetWorkflowById(id).Name);
            workflows.DeleteWorkflowById(id);
            Assert.IsNull(workflows.GetWorkflowById(id));
        }

        [Test]
        public void PublishedInitiatorsAreCountedForLicences()
        {
            int portal = Random.Next(1000000, int.MaxValue);
            Workflow action = new Workflow { Type = 0, Published = true, GSPortalID = portal };
            action.Nodes.Add("start", new Initiator("start"));
            action.Nodes.Add("folder", new CustomAssembly("folder") { NodeType = NodeType.FolderCapture });
            action.Nodes.Add("import", new CustomAssembly("import") { NodeType = NodeType.Import });
            Workflow capture = new Workflow { Type = 1, Published = true, GSPortalID = portal };
            capture.Nodes.Add("form", new FormioInputInitiator("form"));
            long actions = workflows.GetPublishedActionWorkflowCount(), forms = workflows.GetPublishedGFWorkflowCount();
            Store(action);
            Store(capture);

            Assert.AreEqual(actions + 2, workflows.GetPublishedActionWorkflowCount());
            Assert.AreEqual(forms + 1, workflows.GetPublishedGFWorkflowCount());
            Assert.AreEqual(2, workflows.GetPublishedActionInitiatorCount(portal));
            Assert.AreEqual(2, workflows.GetWorkflowListbyGSPortalId(portal, true).Count);
        }

        [Test]
        public void WaitValidationAndQueueNodesAreFoundAndInitiatorRunsStamped()
        {
            string engine = Guid.NewGuid().ToString("N");
            int db = Random.Next(1000000, int.MaxValue);
            Workflow action = new Workflow { Type = 0, DBID = db, Published = true, Engines = { engine } };
            action.Nodes.Add("group", new WorkflowNode("group") { Title = "Review" });
            action.Nodes.Add("start", new Initiator("start"));
            action.Nodes.Add("wait", new Wait("wait") { Duration = 5, Group = "group" });
            action.Nodes.Add("queue", new Queue("queue") { Title = "Approve" });
            Workflow capture = new Workflow { Type = 1, Engines = { "other", engine } };
            capture.Nodes.Add("check", new Validation("check") { Actions = new List<ValidationAction> { new ValidationAction { Timer = true, Duration = 5, Edge = "end" } } });
            string actionId = Store(action), captureId = Store(capture);

            Assert.AreEqual("Review", workflows.GetWaitNodes(engine)[actionId].Single().Item2);
            Assert.AreEqual("check", workflows.GetValidateWaitNodes(engine)[captureId].Single().Key);
            Assert.AreEqual("Approve", workflows.GetQueueNodes(db, actionId)[actionId].Single().Title);
            Assert.AreEqual(new[] { actionId }, workflows.GetPublishedWorkflows(engine).Select(w => w.Id));
            Assert.AreEqual(2, workflows.GetWorkflowListbyEngineId(engine, false).Count);

            // The stamp is sent without waiting for it (UpdateOneAsync), so it is read back until it shows.
            workflows.UpdateInitiatorLastRan(actionId, "start");
            DateTime lastRan = DateTime.MinValue;
            for (int i = 0; i < 50 && lastRan == DateTime.MinValue; i++, Thread.Sleep(100))
                lastRan = ((Initiator)workflows.GetWorkflowNode(actionId, "start")).LastRan;
            Assert.That(lastRan, Is.EqualTo(DateTime.UtcNow).Within(TimeSpan.FromMinutes(1)));
        }
    }
}

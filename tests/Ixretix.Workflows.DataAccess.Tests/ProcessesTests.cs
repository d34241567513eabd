using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Ixretix.Capture.Objects.Models;
using Ixretix.CustomNode;
using Ixretix.Workflows.Objects;
using Ixretix.Workflows.Objects.Audit;
using Ixretix.Workflows.Objects.Graph;
using Ixretix.Workflows.Objects.Nodes;
using Ixretix.Workflows.Objects.Properties;
using MongoDB.Bson;
using MongoDB.Driver;
using NUnit.Framework;
using Flow = Ixretix.Workflows.Objects.APIModels.Workflow;
using Process = Ixretix.Workflows.Objects.Process;

namespace Ixretix.Workflows.DataAccess.Tests
{
    /// <summary>
    /// Processes (WorkflowEngine.processes) through Ixretix.Workflows.DataAccess's Processes on the MongoDB stand-in. Each test
    /// gives its processes a workflow ID of its own and deletes them afterwards.
    /// </summary>
    [TestFixture]
    public class ProcessesTests
    {
        private readonly Processes processes = new Processes();
        private readonly List<int> stored = new List<int>();
        private string flow;

        [SetUp]
        public void NewFlow()
        {
            flow = ObjectId.GenerateNewId().ToString();
        }

        [TearDown]
        public void Clean()
        {
            stored.ForEach(id => processes.DeleteProcessById(id));
            stored.Clear();
        }

        private Process New(int status, string node, Action<Process> set)
        {
            Process process = new Process("Flow " + flow, flow, new Document(1, 2, 3), node, new List<Property>(), Process.ProcessTypes.InFlight) { Status = status };
            set?.Invoke(process);
            return process;
        }

        private Process Store(int status = 5, string node = "start", bool sub = false, Action<Process> set = null)
        {
            Process process = New(status, node, set);
            stored.Add(processes.InsertProcess(process, sub));
            return process;
        }

        private List<Flow> Flows => new List<Flow> { new Flow { ID = flow } };

        [Test]
        public void ProcessIsInsertedAuditedUpdatedAndDeleted()
        {
            Process main = Store(set: p => p.FilePages.Add(new Page(1, "p1.tif", "t1.png", "ocr text")));
            Process sub = Store(sub: true);
            Assert.Greater(main.ID, 0);
            Assert.Less(sub.ID, 0);

            processes.InsertAuditEntry(main.ID, new AuditRecord("Start", "Initiator", "started", 5, ""));
            processes.UpdateProcessFile(main.ID, new Page(2, "p2.tif"));
            processes.UpdateProcessStatus(main.ID, Node.Statuses.Queued);
            processes.UpdateProcessNode(main.ID, "queue");
            processes.UpdateProcessQueue(main.ID, new Queued { Key = "queue", ProcessID = main.ID });
            Process full = processes.GetProcessById(main.ID, true);
            Assert.AreEqual("started", full.History.Single().Message);
            Assert.AreEqual(new[] { "ocr text", null }, full.FilePages.Select(p => p.OCRData));
            Assert.AreEqual(new object[] { 1, "queue", "queue" }, new object[] { full.Status, full.CurrentNode, full.Queue.Key });

            Process light = processes.GetProcessById(main.ID, false, true);
            Assert.IsEmpty(light.History);
            Assert.IsNull(light.FilePages[0].OCRData);

            full.LastActionUser = "ann";
            processes.UpdateProcess(full, false);
            Assert.AreEqual("ann", processes.GetProcessById(main.ID).LastActionUser);
            Assert.AreEqual(2, processes.GetProcessByWorkflowId(flow).Count);
            processes.DeleteProcessById(main.ID);
            Assert.IsNull(processes.GetProcessById(main.ID));
        }

        [Test]
        public void ProcessesInsertedWithTheirIdsAndADuplicateIsRefused()
        {
            int next = processes.GetNextSequence();
            List<Process> batch = new[] { next, next + 1 }.Select(id => New(5, "start", p => p.ID = id)).ToList();
            Assert.AreEqual(next + 1, processes.InsertProcesses(batch));
            stored.AddRange(batch.Select(p => p.ID));

            Exception error = Assert.Throws<Exception>(() => processes.InsertProcesses(new List<Process> { New(5, "start", p => p.ID = next) }));
            StringAssert.Contains("E11000", error.Message);
        }

        [Test]
        public void ReadyProcessIsClaimedOnceByOneEngine()
        {
            Process first = Store();
            DateTime seen = processes.GetProcessById(first.ID).LastAccessed;
            Assert.IsTrue(processes.ReserveProcess(first.ID, "engine A", seen));
            Assert.IsFalse(processes.ReserveProcess(first.ID, "engine B", seen));

            Process second = Store();
            Assert.IsTrue(processes.TryReadyProcess(Flows, "engine B", out Process claimed));
            Assert.AreEqual(second.ID, claimed.ID);
            Assert.IsFalse(processes.TryReadyProcess(Flows, "engine A", out claimed));
            Assert.AreEqual(new[] { "engine A", "engine B" }, new[] { first.ID, second.ID }.Select(id => processes.GetProcessById(id).EngineID));
        }

        [Test]
        public void StuckProcessesAreRecovered()
        {
            string engine = Guid.NewGuid().ToString("N");
            Process stale = Store(2, set: p => { p.EngineID = engine; p.LastAccessed = DateTime.Now.AddMinutes(-5); });
            Process running = Store(2, set: p => { p.EngineID = engine; p.LastAccessed = DateTime.Now.AddMinutes(-5); });
            Process released = Store(5, set: p => p.EngineID = "gone");
            Process orphan = Store(2, set: p => p.EngineID = "");

            processes.RecoverProcesses(engine, new ConcurrentDictionary<int, Process> { [running.ID] = running });
            Func<int, string> state = id => processes.GetProcessById(id).Status + " " + processes.GetProcessById(id).EngineID;
            Assert.AreEqual(new[] { "5 ", "2 " + engine, "5 ", "5 " }, new[] { stale.ID, running.ID, released.ID, orphan.ID }.Select(state));
        }

        [Test]
        public void ExpiredWaitsAndValidationTimersMoveOn()
        {
            Wait wait = new Wait("wait") { Title = "Wait", Duration = 5 };
            wait.AddEdge(new WorkflowEdge("next", ""));
            Validation check = new Validation("check") { Actions = new List<ValidationAction> { new ValidationAction { Timer = true, Duration = 5, Edge = "late" } } };
            Process expired = Store(7, "wait", set: p => p.WaitStart = DateTime.Now.AddMinutes(-10));
            Process waiting = Store(8, "wait", set: p => p.WaitStart = DateTime.Now);
            Process validating = Store(9, "check", set: p => p.WaitStart = DateTime.Now.AddMinutes(-10));

            var waits = new Dictionary<string, List<Tuple<Wait, string>>> { { flow, new List<Tuple<Wait, string>> { Tuple.Create(wait, "") } } };
            Assert.AreEqual(new[] { expired.ID }, processes.UpdateExpiredWaitTimerProcesses(waits).Select(p => p.ID));
            Process moved = processes.GetProcessById(expired.ID, true);
            Assert.AreEqual(new object[] { 5, "next", "Wait expired, continuing" }, new object[] { moved.Status, moved.CurrentNode, moved.History.Single().Message });
            Assert.AreEqual(8, processes.GetProcessById(waiting.ID).Status);

            var timers = new Dictionary<string, List<Validation>> { { flow, new List<Validation> { check } } };
            Assert.AreEqual(new[] { validating.ID }, processes.UpdateExpiredTimerProcesses(timers).Select(p => p.ID));
            Assert.AreEqual("late", processes.GetProcessById(validating.ID).CurrentNode);
        }

        [Test]
        public void FinishedSubProcessesAndQueuedProcessesAreFound()
        {
            Process parent = Store(2, set: p => p.PageCount = 2);
            Process done = Store(4, sub: true, set: p => p.ParentID = parent.ID);
            Process failed = Store(3, sub: true);
            Store(2, sub: true);
            Process queued = Store(1, set: p => p.Queue = new Queued { Key = "queue" });

            CollectionAssert.AreEquivalent(new[] { done.ID, failed.ID }, processes.GetFinishedSubProcesses(Flows).Select(p => p.ID));
            var subs = new Dictionary<int, List<Process>> { { parent.ID, new List<Process> { done, failed } } };
            Assert.AreEqual(parent.ID, processes.GetFinishedParentSubProcesses(subs).Single().ID);
            Assert.AreEqual(new[] { done.ID }, processes.GetProcessesByParentId(parent.ID).Select(p => p.ID));
            Assert.AreEqual(new[] { queued.ID }, processes.GetProcessByStatus(Node.Statuses.Queued, flow).Select(p => p.ID));
            Assert.Contains(queued.ID, processes.GetQueuedProcesses().Select(p => p.ID).ToList());
        }

        [Test]
        public void OpenProcessIsFoundByItsDocument()
        {
            int documentId = new Random().Next(1000000, int.MaxValue);
            Store(4, set: p => p.SSDocument = new Document(7, 8, documentId));
            Process open = Store(5, set: p => p.SSDocument = new Document(7, 8, documentId));
            Assert.AreEqual(open.ID, processes.GetProcessBySsDocument(new Document(7, 8, documentId), false, new List<string> { flow }).ID);
            Assert.IsNull(processes.GetProcessBySsDocument(new Document(7, 8, documentId), false, new List<string>()));
        }

        [Test]
        public void ProcessesAreFoundByProperty()
        {
            string value = "INV-" + flow;
            Process invoice = Store(set: p => p.Properties.Add(new Property { PortalID = 1, DBID = 2, FieldID = 3, Name = "Invoice", Value = value }));
            Process total = Store(set: p => p.Properties.Add(new Property { PortalID = 1, DBID = 2, FieldID = 4, Name = "Total", Value = value }));
            PropertySearch search = new PropertySearch { ConditionalType = (int)PropertyQueryType.Contains, Value = flow, PID = 1, DBID = 2, FieldID = 3 };

            Assert.AreEqual(new[] { invoice.ID }, processes.GetProcessesByProperty(search, 1, 10).Select(p => p.ID));
            Assert.AreEqual(1, processes.GetProcessCountByProperty(search));
            Assert.AreEqual(new[] { total.ID }, processes.GetProcessesByPropertyValue("Total", flow, PropertyComparator.Regex).Select(p => p.ID));
        }

        [Test]
        public void PagedQueryKeepsToTheValidationFilter()
        {
            List<int> ids = Enumerable.Range(0, 3).Select(i => Store(9, set: p =>
            {
                p.FirstAccessed = DateTime.Now.AddMinutes(-i);
                p.FilePages.Add(new Page(1, "p1.tif", "t1.png", "ocr text"));
                p.SecuredNotationUsers = new List<SecuredUser> { new SecuredUser("ann", UserOrGroupTypes.UserNotation, Permissions.Read) };
            }).ID).ToList();
            Store(9);
            Store(9, "elsewhere");
            processes.InsertAuditEntry(ids[2], new AuditRecord("Check", "Validation", "shown", 9, ""));

            // The validation filter as Ixretix.Workflows.Logic builds it: node, status and the processes whose notation users allow the user.
            List<NotationProcess> notations = processes.GetNotationProcessesByNode(flow, "start");
            Assert.AreEqual("ann", notations[0].SecuredUsers.Single().Name);
            FilterDefinition<Process> allowed = Builders<Process>.Filter.Or(Builders<Process>.Filter.And(Builders<Process>.Filter.Eq(p => p.WorkflowID, flow),
                Builders<Process>.Filter.Eq(p => p.CurrentNode, "start"), Builders<Process>.Filter.Eq(p => p.Status, 9), Builders<Process>.Filter.In(p => p.ID, notations.Select(n => n.ProcessId))));
            List<int> types = new List<int> { 9 };
            List<string> names = new List<string> { "Flow " + flow };
            DateTime from = DateTime.Now.AddHours(-1), to = DateTime.Now.AddHours(1);

            Assert.AreEqual(3, processes.GetProcessCountByQuery(types, names, 4, from, to, validationFilter: allowed));
            List<Process> page = processes.GetProcessesByQuery(types, names, 4, 2, 2, from, to, workflow: "Flow", validationFilter: allowed);
            Assert.AreEqual(ids[2], page.Single().ID);
            Assert.IsNull(page[0].FilePages[0].OCRData);
            Assert.IsEmpty(page[0].History);
            Assert.Contains("Flow " + flow, processes.GetProcessWorkflowNames());
        }
    }
}

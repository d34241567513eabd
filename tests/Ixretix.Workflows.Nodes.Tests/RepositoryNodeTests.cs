using System.Collections.Generic;
using System.Linq;
using Ixretix.Capture.Objects.Models;
using Ixretix.Workflows.Objects;
using Ixretix.Workflows.Objects.Graph;
using Ixretix.Workflows.Objects.Nodes;
using Ixretix.Workflows.Objects.Properties;
using NUnit.Framework;
using static Ixretix.Workflows.Nodes.Tests.Fixtures;
using ValidationNode = Ixretix.Workflows.Objects.Nodes.Validation;

namespace Ixretix.Workflows.Nodes.Tests
{
    /// <summary>
    /// Jobs of the nodes that work on a repository document, each node run through
    /// NodeExecute.OverrideExecute against the document API stand-in.
    /// </summary>
    [TestFixture]
    public class RepositoryNodeTests
    {
        [Test]
        public void LifecycleNodesAuditQueueWaitAndEnd()
        {
            Repository repo = new Repository();
            ProcessContainer c = repo.Container();
            ProcessContainer unknownPortal = new ProcessContainer(c.Process, new KeyValuePair<int, Ixretix.OCR.Zonal.AbbyyLoader>(0, new Ixretix.OCR.Zonal.AbbyyLoader()), "engine", 1, -1);

            Assert.Catch(() => Run(new Initiator { Key = "i", Edges = { To("q") } }, unknownPortal));
            Assert.That(c.Process.Status, Is.EqualTo(Node.Statuses.Error));
            Assert.That(Run(new Initiator { Key = "i", Edges = { To("q") } }, c), Is.EqualTo("q"));
            Assert.That(c.Process.Status, Is.EqualTo(Node.Statuses.Running));
            Assert.That(Run(new Queue { Key = "q", Title = "Review", Edges = { To("a", "12") } }, c), Is.EqualTo(""));
            Assert.That(c.Process.Status, Is.EqualTo(Node.Statuses.Queued));
            Assert.That(c.Process.Queue.Actions[0].Key, Is.EqualTo("a"));
            Assert.That(Run(new QueueAction { Key = "a", Title = "Approve", Edges = { To("w") } }, c), Is.EqualTo("w"));
            Assert.That(c.Process.Status, Is.EqualTo(Node.Statuses.STATUS_SUCCESS));

            Wait wait = new Wait { Key = "w", Duration = 5, Edges = { To("e") } };
            Assert.That(Run(wait, c), Is.EqualTo("e"));
            Assert.That(c.Process.Status, Is.EqualTo(Node.Statuses.QueueEvent));
            Assert.That(Run(wait, c), Is.EqualTo("w"));
            c.Process.WaitStart = System.DateTime.Now.AddMinutes(-6);
            Assert.That(Run(wait, c), Is.EqualTo("e"));
            Assert.That(c.Process.Wait, Is.EqualTo(0));

            Assert.That(Run(new End { Key = "e" }, c), Is.EqualTo(""));
            Assert.That(c.Process.Status, Is.EqualTo(Node.Statuses.Completed));
            Assert.That(c.Process.Queue, Is.Null);
        }

        [Test]
        public void MoveSendsTheDocumentToAnotherArchive()
        {
            Repository repo = new Repository("INV-2");
            int target = repo.NewArchive("Paid");
            ProcessContainer c = repo.Container();

            Assert.That(Run(new Move { Key = "m", ID = target, Edges = { To("e") } }, c), Is.EqualTo("e"));
            Assert.That(c.Process.SSDocument.SSArchiveID, Is.EqualTo(target));
            Assert.That(repo.Fields(target)[repo.Invoice], Is.EqualTo("INV-2"));
        }
        [Test]
        public void ConditionalAndValidationChooseTheRoute()
        {
            Repository repo = new Repository("INV-3");
            ProcessContainer c = repo.Container();
            c.Process.Properties.Add(new Property { ID = 1, Name = "Total", Type = PropertyType.Number, Value = "12", SourceType = Property.PropertySourceType.Created });
            c.Process.Properties.Add(new Property { ID = 2, Name = "Net", Type = PropertyType.Decimal, Value = "12.50", SourceType = Property.PropertySourceType.Created });
            Conditional conditional = new Conditional { Key = "c", TrueEdge = "yes", FalseEdge = "no", Conditions = new List<Condition>
            {
                new Condition { Type = PropertyLocation.Document, ID = repo.Invoice, Conditional = Comparator.Is, Value = "inv-3" },
                new Condition { Type = PropertyLocation.Global, ID = 1, Conditional = Comparator.Is, Value = "12" },
                new Condition { Type = PropertyLocation.Global, ID = 2, Conditional = Comparator.GreaterThan, Value = "10.25" }
            } };
            Assert.That(Run(conditional, c), Is.EqualTo("yes"));
            conditional.Conditions[1].Conditional = Comparator.GreaterThan;
            conditional.Conditions[1].Value = "20";
            Assert.That(Run(conditional, c), Is.EqualTo("no"));

            int field = Base + 30;
            string user = "jo" + Base;
            Put("captureapi/field/" + field, "{'Name':'Amount','Type':'Decimal','Length':20,'List':{}}");
            Put("api/admin/users", "{'name':'" + user + "','password':'pw'}", "POST");
            ProcessContainer v = Fixtures.Capture(new Property { ID = 1, Name = "Amount", FieldID = field, Value = "12.50", Confidence = 90 });
            ValidationNode validation = new ValidationNode { Key = "v", Edges = { To("review") }, SecuredUsers = new List<SecuredUser>(), Actions = new List<ValidationAction>
            {
                new ValidationAction { Name = "Approve", Edge = "approved", SecuredUsers = new List<SecuredUser> { new SecuredUser(user, UserOrGroupTypes.User, Permissions.Read) } },
                new ValidationAction { Name = "Check", Edge = "ok", Confidence = true, MinConfidence = 80, DataType = true }
            } };
            Assert.That(Run(validation, v), Is.EqualTo("ok"));
            v.Process.Properties[0].Value = "12.x";
            Assert.That(Run(validation, v), Is.EqualTo("review"));
            Assert.That(v.Process.Status, Is.EqualTo(Node.Statuses.Notation));
            v.Process.PendingAction = new PendingAction { CurrentNode = "v", User = user, ActionName = "Approve" };
            Assert.That(Run(validation, v), Is.EqualTo("approved"));
        }

        [Test]
        public void ValidationUserNamedByAFieldSeesTheProcess()
        {
            string user = "ann" + Base;
            ValidationNode node = new ValidationNode { Key = "v", Category = "19", Edges = { To("review") }, Actions = new List<ValidationAction>(),
                SecuredUsers = new List<SecuredUser> { new SecuredUser("{P_Approver}", UserOrGroupTypes.Field, Permissions.Read) } };
            Workflow workflow = new Workflow { Name = "Validate " + Base, Type = 1, Nodes = { { "v", node } } };
            ProcessContainer c = Fixtures.Capture(new Property { ID = 1, Name = "Approver", Value = user });
            c.Process.WorkflowID = new DataAccess.Workflows().InsertWorkflow(workflow);
            c.Process.WorkflowName = workflow.Name;
            c.Process.CurrentNode = "v";

            Assert.That(Run(node, c), Is.EqualTo("review"));
            DataAccess.Processes processes = new DataAccess.Processes();
            int id = processes.InsertProcess(c.Process);
            List<Process> seen = new Logic.ValidationPermissions(user, new string[0]).ApplyPermissions(new List<Process> { processes.GetProcessById(id) });
            Assert.That(seen.Single().Permissions, Is.EqualTo(Permissions.Read));
            processes.DeleteProcessById(id);
            new DataAccess.Workflows().DeleteWorkflowById(c.Process.WorkflowID);
        }

        [Test]
        public void SetProcessFieldSetsAndReplacesProperties()
        {
            Repository repo = new Repository();
            ProcessContainer c = Fixtures.Capture(new Property { ID = 1, Name = "Vendor", SourceType = 1, PortalID = repo.Portal, DBID = repo.Db, FieldID = repo.Invoice, Value = "old" },
                new Property { ID = 2, Name = "Ref", SourceType = 1, PortalID = repo.Portal, DBID = repo.Db, FieldID = repo.Invoice, Value = "AB-12-CD" });
            SetProcessField node = new SetProcessField { Key = "s", Edges = { To("e") }, Operations = new List<SetFieldOperation>
            {
                new SetFieldOperation { FieldId = 1, Type = SetFieldOperationType.Set, Value = "Acme {P_Ref}" },
                new SetFieldOperation { FieldId = 2, Type = SetFieldOperationType.ReplaceRegex, Match = "[0-9]+", Value = "#" }
            } };

            Assert.That(Run(node, c), Is.EqualTo("e"));
            Assert.That(c.Process.Properties.Take(2).Select(p => p.Value), Is.EqualTo(new[] { "Acme AB-12-CD", "AB-#-CD" }));
        }

        [Test]
        public void SetFieldSavesTheArchiveFields()
        {
            Repository repo = new Repository("INV-11");
            ProcessContainer c = repo.Container();
            SetField node = new SetField { Key = "s", Edges = { To("e") }, Operations = new List<SetFieldOperation>
            {
                new SetFieldOperation { FieldId = repo.Amount, Type = SetFieldOperationType.Set, Value = "12.50" },
                new SetFieldOperation { FieldId = repo.Invoice, Type = SetFieldOperationType.RegexSet, Match = "INV", Value = "PAID" }
            } };

            Assert.That(Run(node, c), Is.EqualTo("e"));
            Dictionary<int, string> fields = repo.Fields();
            Assert.That(fields[repo.Invoice], Is.EqualTo("PAID-11"));
            Assert.That(fields[repo.Amount], Is.EqualTo("12.50"));
        }
    }
}

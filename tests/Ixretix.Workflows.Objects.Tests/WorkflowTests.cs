using System;
using System.Collections.Generic;
using System.Linq;
using Ixretix.CustomNode;
using Ixretix.Workflows.Objects;
using Ixretix.Workflows.Objects.Graph;
using Ixretix.Workflows.Objects.Nodes;
using Ixretix.Workflows.Objects.Properties;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using Newtonsoft.Json;
using NUnit.Framework;

namespace Ixretix.Workflows.Objects.Tests
{
    [TestFixture]
    public class WorkflowTests
    {
        private static Workflow Designed()
        {
            Workflow workflow = new Workflow { Id = ObjectId.GenerateNewId().ToString(), Name = "Invoices", Published = true };
            Initiator start = new Initiator("start") { Title = "Start", Frequency = 5, ID = 12 };
            start.AddEdge(new WorkflowEdge("check", "6"));
            workflow.Nodes.Add("start", start);
            workflow.Nodes.Add("check", new Conditional("check")
            {
                Conditions = new List<Condition> { new Condition { Type = PropertyLocation.Global, ID = 3, Conditional = Comparator.GreaterThan, Value = "100" } },
                TrueEdge = "import",
                FalseEdge = "end"
            });
            workflow.Nodes.Add("import", new CustomAssembly("import")
            {
                AssemblyID = "dc",
                NodeType = NodeType.Import,
                Settings = new Dictionary<string, Setting> { { "filterValues", new Setting { Type = SettingType.List, ListValue = new List<string> { "pdf", "tif" } } } }
            });
            workflow.Nodes.Add("end", new End("end"));
            return workflow;
        }

        private static void AssertSameWorkflow(Workflow sent, Workflow back)
        {
            Assert.That(back.Id, Is.EqualTo(sent.Id));
            Assert.That(back.Nodes.ToDictionary(n => n.Key, n => n.Value.GetType()), Is.EqualTo(new Dictionary<string, Type>
            {
                { "start", typeof(Initiator) }, { "check", typeof(Conditional) }, { "import", typeof(CustomAssembly) }, { "end", typeof(End) }
            }));
            Initiator start = (Initiator)back.GetNode("start");
            Assert.That(new object[] { start.Frequency, start.ID, start.Edges.Single().TargetNode }, Is.EqualTo(new object[] { 5, 12, "check" }));
            Condition condition = ((Conditional)back.GetNode("check")).Conditions.Single();
            Assert.That(new object[] { condition.Type, condition.Conditional, condition.Value }, Is.EqualTo(new object[] { PropertyLocation.Global, Comparator.GreaterThan, "100" }));
            CustomAssembly import = back.Nodes.Values.OfType<CustomAssembly>().Single(n => n.NodeType == NodeType.Import);
            Assert.That(import.Settings["filterValues"].ListValue, Is.EqualTo(new[] { "pdf", "tif" }));
        }

        [Test]
        public void NodesKeepTheirKindThroughJsonReadWithoutTypeNames()
        {
            Workflow workflow = Designed();
            string json = JsonConvert.SerializeObject(workflow);
            AssertSameWorkflow(workflow, JsonConvert.DeserializeObject<Workflow>(json, new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.None, MissingMemberHandling = MissingMemberHandling.Ignore }));
        }

        [Test]
        public void NodesKeepTheirKindThroughJsonWithTypeNames()
        {
            Workflow workflow = Designed();
            JsonSerializerSettings settings = new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.All };
            AssertSameWorkflow(workflow, JsonConvert.DeserializeObject<Workflow>(JsonConvert.SerializeObject(workflow, settings), settings));
        }

        [Test]
        public void NodesKeepTheirKindThroughBson()
        {
            Workflow workflow = Designed();
            AssertSameWorkflow(workflow, BsonSerializer.Deserialize<Workflow>(workflow.ToBsonDocument()));
        }

        [Test]
        public void CopyPropertyListSharesNothingWithTheOriginal()
        {
            Property table = new Property { ID = 4, Value = "a", MValue = new List<FieldValue> { new FieldValue("x", 90) },
                TableFields = new Dictionary<int, List<FieldValue>> { { 7, new List<FieldValue> { new FieldValue("r1", 80) } } } };
            List<Property> original = new List<Property> { table };
            List<Property> copy = Property.CopyPropertyList(original);
            copy[0].Value = "b";
            copy[0].MValue[0].Value = "y";
            copy[0].TableFields[7][0].Value = "r2";
            copy[0].TableFields[7].Add(new FieldValue("r3"));
            Assert.That(new object[] { table.Value, table.MValue[0].Value, table.TableFields[7].Count, table.TableFields[7][0].Value }, Is.EqualTo(new object[] { "a", "x", 1, "r1" }));
            Assert.That(copy[0].ID, Is.EqualTo(4));
        }
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Ixretix.ApiConnector;
using Ixretix.Objects;
using Ixretix.Workflows.Engine.Processors;
using Ixretix.Workflows.Objects;
using Ixretix.Workflows.Objects.Graph;
using Ixretix.Workflows.Objects.Nodes;
using Ixretix.Workflows.Objects.Properties;
using Document = Ixretix.Workflows.Objects.Document;
using Workflow = Ixretix.Workflows.Objects.Workflow;

namespace WorkflowEngineExample
{
    /// <summary>
    /// The workflow engine's part in running nodes: a small workflow (Initiator -> SetProcessField -> Conditional
    /// -> End or Hold) run for one process on a repository document, each node mapped to its runnable kind with
    /// NodeExecute.OverrideExecute and executed, following the key each step returns. Needs the API stand-in.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            // A document to work on, and a portal pointing at the document API.
            string url = "http://127.0.0.1:5080/";
            IxretixApi api = new IxretixApi(url, "admin", "admin");
            string token = api.Requests.Licenses.GetLicense().Token;
            int db = api.Requests.Admin.CreateAdminDatabase(new AdminDatabase { Name = "Example" }, token).ID;
            int field = api.Requests.Admin.CreateAdminField(db, new AdminField { Name = "Vendor", Type = "Character", Length = 30, List = new AdminList() }, token).ID;
            int archive = api.Requests.Archives.CreateOrUpdateArchive(db, new Archive { Name = "Invoices" }, new[] { field }, token);
            string scan = Path.GetTempFileName();
            File.WriteAllText(scan, "scan");
            int doc = api.Requests.Documents.IndexDocument(db, archive, new List<FieldItem> { new FieldItem { ID = field, VAL = "" } }, api.Requests.Uploads.UploadFile(db, archive, scan, token), token, true).Single();
            int portal = new Random().Next(100000, 999999);
            using (WebClient web = new WebClient())
            {
                web.Headers[HttpRequestHeader.Authorization] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("admin:admin"));
                web.Headers[HttpRequestHeader.ContentType] = "application/json";
                web.UploadString(url + "captureapi/portal/" + portal, "PUT", "{\"Id\":" + portal + ",\"URL\":\"" + url + "\",\"User\":\"admin\",\"Pass\":\"admin\"}");
            }

            Workflow workflow = new Workflow { Name = "Invoices" };
            workflow.Nodes["start"] = new Initiator { Key = "start", Title = "Start", Edges = { new WorkflowEdge("set", "") } };
            workflow.Nodes["set"] = new SetProcessField { Key = "set", Title = "Set vendor", Edges = { new WorkflowEdge("check", "") }, Operations = new List<SetFieldOperation>
                { new SetFieldOperation { FieldId = 1, Type = SetFieldOperationType.Set, Value = args.Length > 0 ? args[0] : "Acme" } } };
            workflow.Nodes["check"] = new Conditional { Key = "check", Title = "Is it Acme?", TrueEdge = "end", FalseEdge = "hold", Conditions = new List<Condition>
                { new Condition { Type = PropertyLocation.Global, ID = 1, Conditional = Comparator.Is, Value = "Acme" } } };
            workflow.Nodes["end"] = new End { Key = "end", Title = "End" };
            workflow.Nodes["hold"] = new Queue { Key = "hold", Title = "Hold" };

            Process process = new Process { ID = 1, ProcessType = Process.ProcessTypes.GlobalAction, Username = "admin", Password = "admin", WorkflowName = workflow.Name,
                SSDocument = new Document(db, archive, doc), LicenseToken = token, CurrentNode = "start",
                Properties = { new Property { ID = 1, Name = "Vendor", SourceType = Property.PropertySourceType.Remote, PortalID = portal, DBID = db, FieldID = field } } };
            ProcessContainer container = new ProcessContainer(process) { GSPortalID = portal, ServiceName = "example", Workflow = workflow };

            // The engine's loop: run the current node, go where it points, stop on "". A node may replace the
            // container's process, so it is read from the container after each step.
            while (!string.IsNullOrEmpty(container.Process.CurrentNode))
            {
                WorkflowNode node = NodeExecute.OverrideExecute(workflow.Nodes[container.Process.CurrentNode]);
                node.LogHistory += (sender, e) => Console.WriteLine("    " + e.Message);
                string next = node.Execute(ref container);
                Console.WriteLine($"{node.GetType().Name} '{node.Title}': status {container.Process.Status}, Vendor = '{container.Process.Properties[0].Value}', next '{next}'");
                container.Process.CurrentNode = next;
            }
        }
    }
}

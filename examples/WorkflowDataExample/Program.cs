using System;
using System.Collections.Generic;
using Ixretix.Workflows.DataAccess;
using Ixretix.Workflows.Objects;
using Ixretix.Workflows.Objects.Graph;
using Ixretix.Workflows.Objects.Nodes;
using Ixretix.Workflows.Objects.Properties;

namespace WorkflowDataExample
{
    /// <summary>
    /// Stores a small workflow and a process for it in MongoDB (the "Mongo" setting), reads both back
    /// and lets an engine claim the process.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            Workflows workflows = new Workflows();
            Workflow workflow = new Workflow { Name = "Example " + DateTime.Now.Ticks, Published = true, Engines = { "example-engine" } };
            Initiator start = new Initiator("start") { Title = "Start" };
            start.AddEdge(new WorkflowEdge("end", ""));
            workflow.Nodes.Add("start", start);
            workflow.Nodes.Add("end", new End("end") { Title = "End" });
            string workflowId = workflows.InsertWorkflow(workflow);
            Workflow stored = workflows.GetWorkflowById(workflowId);
            Console.WriteLine("Workflow " + workflowId + " \"" + stored.Name + "\": " + string.Join(", ", stored.Nodes.Keys));

            Processes processes = new Processes();
            List<Property> properties = new List<Property> { new Property { Name = "Invoice", Value = "INV-1" } };
            int processId = processes.InsertProcess(new Process(stored.Name, workflowId, new Document(1, 2, 3), "start", properties, Process.ProcessTypes.PostCapture));
            Process process = processes.GetProcessById(processId);
            Console.WriteLine("Process " + processId + " at node " + process.CurrentNode + ", status " + process.Status + ", Invoice=" + process.Properties[0].Value);

            bool claimed = processes.TryReadyProcess(workflows.GetWorkflowListbyEngineId("example-engine", true), "example-engine", out Process ready);
            Console.WriteLine(claimed ? "Claimed process " + ready.ID + " for example-engine" : "Nothing to claim");
            processes.DeleteProcessById(processId);
            workflows.DeleteWorkflowById(workflowId);
        }
    }
}

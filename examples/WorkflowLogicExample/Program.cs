using System;
using System.Collections.Generic;
using Ixretix.Workflows.Logic;
using Ixretix.Workflows.Objects;
using Ixretix.Workflows.Objects.Graph;
using Ixretix.Workflows.Objects.Nodes;
using Ixretix.Workflows.Objects.Properties;

namespace WorkflowLogicExample
{
    /// <summary>
    /// Uses two of the workflow rules with no server: the graph check run before publishing, and
    /// {LABEL} replacement with arithmetic on a process's properties.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            Workflow workflow = new Workflow { Name = "Invoices" };
            workflow.Nodes["start"] = new Initiator { Key = "start", Title = "Start", Frequency = 5, Edges = { new WorkflowEdge("check", "") } };
            workflow.Nodes["check"] = new Move { Key = "check", Title = "Check" };
            workflow.Nodes["done"] = new End { Key = "done", Title = "Done" };
            foreach (var error in new WorkflowLogic().ValidateWorkflowData(workflow, new List<FullCustomAssemblyConfig>(), new List<Workflow>()))
                Console.WriteLine("Graph check: " + error.Key + ": " + error.Value);

            Process process = new Process { ID = 7, LastActionUser = "jdoe", Properties = {
                new Property { ID = 1, Name = "Net", Value = "100", Type = PropertyType.Number },
                new Property { ID = 2, Name = "Tax", Value = "19", Type = PropertyType.Number } } };
            string text = args.Length > 0 ? args[0] : "Process {PROCESSID} by {LASTUSERMODIFIED}: total [{P_Net}+{P_Tax}]";
            Console.WriteLine(text + " -> " + ReplacementLogic.Parse(text, process));
        }
    }
}

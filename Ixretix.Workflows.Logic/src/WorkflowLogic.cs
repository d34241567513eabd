/*
 * Checks a workflow graph before it is published, collecting messages per node, and separately
 * filters queue nodes by what a principal may see. ValidateWorkflowData visits every node once
 * through a type switch. As it goes, it records errors through AddError into the shared Errors
 * dictionary and fills three pieces of bookkeeping: titles seen so far, which node keys some edge
 * points at, and which Queue keys some node names as its Group. Only after the walk do the
 * whole-graph checks run (an End, an initiator, every queue used, every registered node reached),
 * so node order does not change the result. GetSecuredQueueNodes loads queues through the data
 * layer and keeps those that QueueSecurityCheck accepts, using the AuthServer prefix chosen by the
 * constructor. CertianNodeReentry is static and walks first edges without touching instance state.
 */
using System;
using System.Linq;
using System.Net.Mail;
using System.Collections.Generic;
using Ixretix.Workflows.Objects.Nodes;
using Ixretix.Workflows.Objects.Graph;
using Ixretix.Workflows.Objects;
using Ixretix.Workflows.DataAccess;
using System.IO;
using System.Security.Principal;

namespace Ixretix.Workflows.Logic
{
    /// <summary>
    /// Instances carry state between calls: Errors grows with each ValidateWorkflowData call and is
    /// never cleared, so a second validation on the same instance also returns the earlier
    /// messages.
    /// </summary>
    public class WorkflowLogic
    {
        /// <summary>
        /// Prefix placed before each user or group entry in QueueSecurityCheck. It stays empty with
        /// the parameterless constructor; with the other constructor it is the upper-cased argument
        /// followed by a backslash.
        /// </summary>
        string AuthServer = string.Empty;

        /// <summary>
        /// Example: "corp" becomes "CORP\", so a queue entry "Sales" is later checked as the role
        /// "CORP\Sales". A null argument throws at ToUpper, since the call is made on it directly.
        /// </summary>
        public WorkflowLogic(string AuthServer)
        {
            this.AuthServer = AuthServer.ToUpper() + "\\";
        }

        /// <summary>
        /// Leaves the domain prefix empty, so QueueSecurityCheck matches plain user and group names.
        /// </summary>
        public WorkflowLogic()
        {

        }

        #region Variable Declaration
        //This dictionary stores any errors that occur during the validation process.
        //The key of this dictionary is either the node key related to the error, or 
        //general for any errors not relating to specific nodes.
        Dictionary<string, string> Errors = new Dictionary<string, string>();

        #endregion


        /// <summary>
        /// This function validates a workflow before it is published.
        /// Every node is checked for its required settings, unique titles and links,
        /// queues are checked for use, and import sources are checked against other published workflows.
        /// </summary>
        /// <param name="workflow">The workflow to be validated.</param>
        /// <param name="customNodes">Configurations of the available custom nodes.</param>
        /// <param name="workflows">All workflows, used to detect duplicate import locations.</param>
        /// <returns>
        /// A dictionary of errors keyed by node key, or "general" for errors not relating to a node.
        /// </returns>
        public Dictionary<string, string> ValidateWorkflowData(Workflow workflow,
            List<FullCustomAssemblyConfig> customNodes = null, List<Workflow> workflows = null)
        {
            // Both counters only feed the two general checks after the loop. Any count above zero
            // passes, so several initiators or several End nodes are allowed.
            int InitiatorCount = 0;
            int EndCount = 0;
            // Other published workflows are gathered only when this one is a Capture workflow;
            // otherwise the list is empty and every cross-workflow duplicate check below finds
            // nothing. For Capture, workflows must not be null, because Where on a null source
            // throws ArgumentNullException. Filtering by Id keeps a saved copy of this workflow
            // from being compared with itself.
            List<Workflow> PublishedWorkflows = workflow.Type == (int)TaskType.Capture ? workflows.Where(x => x.Id != workflow.Id && x.Published).ToList() : new List<Workflow>();
            // Titles are compared with the list's default, case-sensitive string equality. Empty
            // and null titles are added as well, so a second untitled node gets both its title
            // error and the uniqueness error.
            List<string> NodeTitles = new List<string>();
            // Maps a node key to whether at least one edge targets it. Edge targets are written as
            // true, and a node that must be reached adds its own key as false only when the key is
            // absent, so an earlier edge is never overwritten. Example: if B is visited before A
            // and A has an edge to B, B is first false, then A sets it true; in the other order B
            // finds its key present and leaves it true.
            Dictionary<string, bool> LinkedNodes = new Dictionary<string, bool>();
            // Maps a Queue node key to whether some node's Group names it. Queue nodes add their
            // key as false if it is absent, and grouped nodes write true, so either visiting order
            // gives the same result. A Group value that matches no Queue key stays true and is
            // never reported.
            Dictionary<string, bool> Queues = new Dictionary<string, bool>();

            // Node types with no case in the switch are skipped entirely and take part in no
            // title, link or queue bookkeeping.
            foreach (WorkflowNode node in workflow.Nodes.Values)
            {
                // Cases are type patterns tried from top to bottom, so each node is handled by the
                // first case whose type it matches.
                switch (node)
                {
                    #region Vaidation Switch
                    // Plain initiators count toward the required initiator and never register
                    // their own key in LinkedNodes, so no edge has to point at them.
                    case Initiator I:
                        InitiatorCount++;

                        // Zero or negative frequencies fail; 1 is the smallest accepted value.
                        if (I.Frequency < 1)
                        {
                            AddError(I.Key, "Frequency Required");
                        }

                        if (string.IsNullOrEmpty(I.Title))
                        {
                            AddError(I.Key, "Initiator Requires Title");
                        }

                        // The first node to use a title keeps it; only later nodes with the same
                        // title are flagged, so the error lands on one node of the pair, not both.
                        if (NodeTitles.IndexOf(I.Title) == -1)
                        {
                            NodeTitles.Add(I.Title);
                        }
                        else
                        {
                            AddError(I.Key, "Unique Node Names Required");
                        }

                        // Exactly one edge is required and there is no Group exemption here, so
                        // both zero and two edges produce the error.
                        if (I.Edges.Count != 1)
                        {
                            AddError(I.Key, "Unlinked Node Detected");
                        }

                        // Targets are marked as reached even when the edge count was wrong, so
                        // they are not also reported as unreached because of this node's own
                        // error.
                        foreach (WorkflowEdge e in I.Edges)
                        {
                            if (LinkedNodes.ContainsKey(e.TargetNode))
                            {
                                LinkedNodes[e.TargetNode] = true;
                            }
                            else
                            {
                                LinkedNodes.Add(e.TargetNode, true);
                            }
                        }
                        break;
                    // Email and the other action nodes that follow may sit inside a queue. A
                    // non-empty Group marks that queue as used and lifts the edge-count rule for
                    // the node.
                    case Email E:

                        if (!string.IsNullOrEmpty(E.Group))
                        {
                            if (Queues.ContainsKey(E.Group))
                            { Queues[E.Group] = true; }
                            else { Queues.Add(E.Group, true); }
                        }

                        // Subject is required only for Email nodes; none of the other node types
                        // check it.
                        if (string.IsNullOrEmpty(E.Subject))
                        {
                            AddError(E.Key, "Email Requires Subject");
                        }

                        if (string.IsNullOrEmpty(E.Title))
                        {
                            AddError(E.Key, "Email Requires Title");
                        }

                        if (NodeTitles.IndexOf(E.Title) == -1)
                        {
                            NodeTitles.Add(E.Title);
                        }
                        else
                        {
                            AddError(E.Key, "Unique Node Names Required");
                        }

                        // Both parts must hold for the error. Example: two edges with Group "Q1"
                        // passes, while two edges with an empty Group fails.
                        if (E.Edges.Count != 1 && string.IsNullOrEmpty(E.Group))
                        {
                            AddError(E.Key, "Unlinked Node Detected");
                        }

                        foreach (WorkflowEdge e in E.Edges)
                        {
                            if (LinkedNodes.ContainsKey(e.TargetNode))
                            {
                                LinkedNodes[e.TargetNode] = true;
                            }
                            else
                            {
                                LinkedNodes.Add(e.TargetNode, true);
                            }
                        }

                        // The node registers itself only if no earlier edge has already targeted
                        // it; the final loop reports it if no edge ever does.
                        if (!LinkedNodes.ContainsKey(E.Key))
                        {
                            LinkedNodes.Add(E.Key, false);
                        }

                        break;
                    // Move nodes follow the Email rules except that no subject is required.
                    case Move M:

                        if (!string.IsNullOrEmpty(M.Group))
                        {
                            if (Queues.ContainsKey(M.Group))
                            { Queues[M.Group] = true; }
                            else { Queues.Add(M.Group, true); }
                        }

                        if (string.IsNullOrEmpty(M.Title))
                        {
                            AddError(M.Key, "Move Requires Title");
                        }

                        if (NodeTitles.IndexOf(M.Title) == -1)
                        {
                            NodeTitles.Add(M.Title);
                        }
                        else
                        {
                            AddError(M.Key, "Unique Node Names Required");
                        }

                        // A grouped Move may have any number of edges, including none.
                        if (M.Edges.Count != 1 && string.IsNullOrEmpty(M.Group))
                        {
                            AddError(M.Key, "Unlinked Node Detected");
                        }

                        foreach (WorkflowEdge e in M.Edges)
                        {
                            if (LinkedNodes.ContainsKey(e.TargetNode))
                            {
                                LinkedNodes[e.TargetNode] = true;
                            }
                            else
                            {
                                LinkedNodes.Add(e.TargetNode, true);
                            }
                        }

                        if (!LinkedNodes.ContainsKey(M.Key))
                        {
                            LinkedNodes.Add(M.Key, false);
                        }

                        break;
                    // SetField follows the same title, uniqueness, grouped edge-count and
                    // reachability rules as Move.
                    case SetField S:

                        if (!string.IsNullOrEmpty(S.Group))
                        {
                            if (Queues.ContainsKey(S.Group))
                            { Queues[S.Group] = true; }
                            else { Queues.Add(S.Group, true); }
                        }

                        if (string.IsNullOrEmpty(S.Title))
                        {
                            AddError(S.Key, "SetField Requires Title");
                        }

                        if (NodeTitles.IndexOf(S.Title) == -1)
                        {
                            NodeTitles.Add(S.Title);
                        }
                        else
                        {
                            AddError(S.Key, "Unique Node Names Required");
                        }

                        if (S.Edges.Count != 1 && string.IsNullOrEmpty(S.Group))
                        {
                            AddError(S.Key, "Unlinked Node Detected");
                        }

                        foreach (WorkflowEdge e in S.Edges)
                        {
                            if (LinkedNodes.ContainsKey(e.TargetNode))
                            {
                                LinkedNodes[e.TargetNode] = true;
                            }
                            else
                            {
                                LinkedNodes.Add(e.TargetNode, true);
                            }
                        }

                        if (!LinkedNodes.ContainsKey(S.Key))
                        {
                            LinkedNodes.Add(S.Key, false);
                        }

                        break;
                    // SetProcessField follows the SetField rules with its own title message.
                    case SetProcessField SP:

                        if (!string.IsNullOrEmpty(SP.Group))
                        {
                            if (Queues.ContainsKey(SP.Group))
                            { Queues[SP.Group] = true; }
                            else { Queues.Add(SP.Group, true); }
                        }

                        if (string.IsNullOrEmpty(SP.Title))
                        {
                            AddError(SP.Key, "SetProcessField Requires Title");
                        }

                        if (NodeTitles.IndexOf(SP.Title) == -1)
                        {
                            NodeTitles.Add(SP.Title);
                        }
                        else
                        {
                            AddError(SP.Key, "Unique Node Names Required");
                        }

                        if (SP.Edges.Count != 1 && string.IsNullOrEmpty(SP.Group))
                        {
                            AddError(SP.Key, "Unlinked Node Detected");
                        }

                        foreach (WorkflowEdge e in SP.Edges)
                        {
                            if (LinkedNodes.ContainsKey(e.TargetNode))
                            {
                                LinkedNodes[e.TargetNode] = true;
                            }
                            else
                            {
                                LinkedNodes.Add(e.TargetNode, true);
                            }
                        }

                        if (!LinkedNodes.ContainsKey(SP.Key))
                        {
                            LinkedNodes.Add(SP.Key, false);
                        }

                        break;
                    // A Conditional needs at least one condition and, unless grouped, exactly two
                    // outgoing edges.
                    case Conditional C:

                        if (!string.IsNullOrEmpty(C.Group))
                        {
                            if (Queues.ContainsKey(C.Group))
                            { Queues[C.Group] = true; }
                            else { Queues.Add(C.Group, true); }
                        }

                        if (string.IsNullOrEmpty(C.Title))
                        {
                            AddError(C.Key, "Conditional Requires Title");
                        }

                        // An empty Conditions collection fails; a null one would throw at Count,
                        // which is not caught here.
                        if (C.Conditions.Count < 1)
                        {
                            AddError(C.Key, "No Conditions Defined");
                        }

                        if (NodeTitles.IndexOf(C.Title) == -1)
                        {
                            NodeTitles.Add(C.Title);
                        }
                        else
                        {
                            AddError(C.Key, "Unique Node Names Required");
                        }

                        // Two edges are required here rather than one, so one or three edges fail
                        // when Group is empty.
                        if (C.Edges.Count != 2 && string.IsNullOrEmpty(C.Group))
                        {
                            AddError(C.Key, "Unlinked Node Detected");
                        }

                        foreach (WorkflowEdge e in C.Edges)
                        {
                            if (LinkedNodes.ContainsKey(e.TargetNode))
                            {
                                LinkedNodes[e.TargetNode] = true;
                            }
                            else
                            {
                                LinkedNodes.Add(e.TargetNode, true);
                            }
                        }

                        if (!LinkedNodes.ContainsKey(C.Key))
                        {
                            LinkedNodes.Add(C.Key, false);
                        }

                        break;
                    // Wait nodes add a Duration check to the usual action-node rules.
                    case Wait W:

                        if (!string.IsNullOrEmpty(W.Group))
                        {
                            if (Queues.ContainsKey(W.Group))
                            { Queues[W.Group] = true; }
                            else { Queues.Add(W.Group, true); }
                        }

                        if (string.IsNullOrEmpty(W.Title))
                        {
                            AddError(W.Key, "Wait Requires Title");
                        }

                        // Zero or negative durations fail; 1 is the smallest accepted value.
                        if (W.Duration < 1)
                        {
                            AddError(W.Key, "Duration Required");
                        }

                        if (NodeTitles.IndexOf(W.Title) == -1)
                        {
                            NodeTitles.Add(W.Title);
                        }
                        else
                        {
                            AddError(W.Key, "Unique Node Names Required");
                        }

                        if (W.Edges.Count != 1 && string.IsNullOrEmpty(W.Group))
                        {
                            AddError(W.Key, "Unlinked Node Detected");
                        }

                        foreach (WorkflowEdge e in W.Edges)
                        {
                            if (LinkedNodes.ContainsKey(e.TargetNode))
                            {
                                LinkedNodes[e.TargetNode] = true;
                            }
                            else
                            {
                                LinkedNodes.Add(e.TargetNode, true);
                            }
                        }

                        if (!LinkedNodes.ContainsKey(W.Key))
                        {
                            LinkedNodes.Add(W.Key, false);
                        }

                        break;
                    // CallAssembly nodes must carry a server path that FileInfo can construct,
                    // besides the usual action-node rules.
                    case CallAssembly CA:

                        if (!string.IsNullOrEmpty(CA.Group))
                        {
                            if (Queues.ContainsKey(CA.Group))
                            { Queues[CA.Group] = true; }
                            else { Queues.Add(CA.Group, true); }
                        }

                        if (string.IsNullOrEmpty(CA.Title))
                        {
                            AddError(CA.Key, "Call Assembly Requires Title");
                        }

                        // A path that the FileInfo constructor rejects leaves serverPathInfo null, and the
                        // check below reports that. A null ServerPath throws
                        // ArgumentNullException, which is caught as an ArgumentException.
                        FileInfo serverPathInfo = null;

                        try
                        {
                            serverPathInfo = new FileInfo(CA.ServerPath);
                        }
                        catch (ArgumentException)
                        {

                        }
                        catch (System.IO.PathTooLongException)
                        {

                        }
                        catch (NotSupportedException)
                        {

                        }

                        // The error is raised for an empty path or one that FileInfo rejected. A
                        // well-formed path passes even when no file exists there, because only
                        // construction is attempted and the FileInfo constructor does not touch
                        // the disk.
                        if (string.IsNullOrEmpty(CA.ServerPath) || serverPathInfo == null)
                        {
                            AddError(CA.Key, "Server Path Requires Title");
                        }

                        if (NodeTitles.IndexOf(CA.Title) == -1)
                        {
                            NodeTitles.Add(CA.Title);
                        }
                        else
                        {
                            AddError(CA.Key, "Unique Node Names Required");
                        }

                        if (CA.Edges.Count != 1 && string.IsNullOrEmpty(CA.Group))
                        {
                            AddError(CA.Key, "Unlinked Node Detected");
                        }

                        foreach (WorkflowEdge e in CA.Edges)
                        {
                            if (LinkedNodes.ContainsKey(e.TargetNode))
                            {
                                LinkedNodes[e.TargetNode] = true;
                            }
                            else
                            {
                                LinkedNodes.Add(e.TargetNode, true);
                            }
                        }

                        if (!LinkedNodes.ContainsKey(CA.Key))
                        {
                            LinkedNodes.Add(CA.Key, false);
                        }

                        break;
                    // Custom nodes can act as actions or as initiators depending on their
                    // NodeType, and Multi nodes are checked against their configuration.
                    case CustomAssembly CA:

                        if (!string.IsNullOrEmpty(CA.Group))
                        {
                            if (Queues.ContainsKey(CA.Group))
                            { Queues[CA.Group] = true; }
                            else { Queues.Add(CA.Group, true); }
                        }

                        if (string.IsNullOrEmpty(CA.Title))
                        {
                            AddError(CA.Key, "Custom Assembly Requires Title");
                        }

                        try
                        {
                            // Only Multi nodes are compared with a configuration: the edge count
                            // must equal the LinkLabels count of the first config with the same
                            // AssemblyID. Because && short-circuits, other node types never touch
                            // customNodes. A null customNodes, no matching config or a config with
                            // null LinkLabels throws, and the catch below turns that into the
                            // incomplete-data error.
                            if (CA.NodeType == Objects.NodeType.Multi && CA.Edges.Count != customNodes.FirstOrDefault((n) => n.AssemblyID == CA.AssemblyID).LinkLabels.Count)
                            {
                                AddError(CA.Key, "Missing required Multi Out Links");
                            }
                        }
                        catch
                        {
                            // The bare catch takes every exception from the Multi check, so a
                            // missing configuration and malformed link data produce the same
                            // message.
                            AddError(CA.Key, "CustomNode incomplete or missing link data");
                        }

                        if (NodeTitles.IndexOf(CA.Title) == -1)
                        {
                            NodeTitles.Add(CA.Title);
                        }
                        else
                        {
                            AddError(CA.Key, "Unique Node Names Required");
                        }

                        // Custom nodes need at least one edge rather than exactly one, unless
                        // grouped; the exact count for Multi nodes is checked above.
                        if (CA.Edges.Count < 1 && string.IsNullOrEmpty(CA.Group))
                        {
                            AddError(CA.Key, "Unlinked Node Detected");
                        }

                        foreach (WorkflowEdge e in CA.Edges)
                        {
                            if (LinkedNodes.ContainsKey(e.TargetNode))
                            {
                                LinkedNodes[e.TargetNode] = true;
                            }
                            else
                            {
                                LinkedNodes.Add(e.TargetNode, true);
                            }
                        }

                        // A custom node acting as an Initiator does not register its key, so like
                        // the built-in initiators it needs no incoming edge.
                        if (!LinkedNodes.ContainsKey(CA.Key) && CA.NodeType != NodeType.Initiator)
                        {
                            LinkedNodes.Add(CA.Key, false);
                        }

                        // This increment is what lets a workflow whose only starting point is a
                        // custom node pass the general initiator check.
                        if (CA.NodeType == NodeType.Initiator)
                            InitiatorCount++;

                        break;
                    // End nodes have no title or edge-count checks; they only have to be targeted
                    // by some edge.
                    case End End:

                        if (!LinkedNodes.ContainsKey(End.Key))
                        {
                            LinkedNodes.Add(End.Key, false);
                        }

                        // Every End node counts, reached or not, so an unreached End still
                        // satisfies the general End check while also being reported as unlinked.
                        EndCount++;
                        break;
                    // A Queue node registers itself as unused until some grouped node names its
                    // key. Its own edges mark their targets, but their number is not checked.
                    case Queue Q:

                        if (!Queues.ContainsKey(Q.Key))
                        {
                            Queues.Add(Q.Key, false);
                        }

                        foreach (WorkflowEdge e in Q.Edges)
                        {
                            if (LinkedNodes.ContainsKey(e.TargetNode))
                            {
                                LinkedNodes[e.TargetNode] = true;
                            }
                            else
                            {
                                LinkedNodes.Add(e.TargetNode, true);
                            }
                        }

                        // Queue keys go into both Queues and LinkedNodes, so a queue must be named
                        // by some Group and also be the target of some edge.
                        if (!LinkedNodes.ContainsKey(Q.Key))
                        {
                            LinkedNodes.Add(Q.Key, false);
                        }

                        if (string.IsNullOrEmpty(Q.Title))
                        {
                            AddError(Q.Key, "Queue Requires Title");
                        }

                        if (NodeTitles.IndexOf(Q.Title) == -1)
                        {
                            NodeTitles.Add(Q.Title);
                        }
                        else
                        {
                            AddError(Q.Key, "Unique Node Names Required");
                        }
                        break;
                    // Queue actions need a title but take no part in title uniqueness or edge
                    // counting; they must still be the target of some edge.
                    case QueueAction QA:

                        if (string.IsNullOrEmpty(QA.Title))
                        {
                            AddError(QA.Key, "Queue Action Requires Title");
                        }

                        foreach (WorkflowEdge e in QA.Edges)
                        {
                            if (LinkedNodes.ContainsKey(e.TargetNode))
                            {
                                LinkedNodes[e.TargetNode] = true;
                            }
                            else
                            {
                                LinkedNodes.Add(e.TargetNode, true);
                            }
                        }

                        if (!LinkedNodes.ContainsKey(QA.Key))
                        {
                            LinkedNodes.Add(QA.Key, false);
                        }

                        break;
                    // ExportData combines the grouped action-node rules with the same path check
                    // used by CallAssembly.
                    case ExportData ED:

                        if (!string.IsNullOrEmpty(ED.Group))
                        {
                            if (Queues.ContainsKey(ED.Group))
                            { Queues[ED.Group] = true; }
                            else { Queues.Add(ED.Group, true); }
                        }

                        // The FileInfo is built only to test whether the path is well formed; a
                        // rejected path leaves this null and the check below reports it.
                        FileInfo exportPathInfo = null;

                        try
                        {
                            exportPathInfo = new FileInfo(ED.ExportPath);
                        }
                        catch (ArgumentException)
                        {

                        }
                        catch (System.IO.PathTooLongException)
                        {

                        }
                        catch (NotSupportedException)
                        {

                        }

                        if (string.IsNullOrEmpty(ED.Title))
                        {
                            AddError(ED.Key, "Export Requires Title");
                        }

                        // An empty ExportPath fails, as does one FileInfo rejected; a well-formed
                        // path to a missing file passes.
                        if (string.IsNullOrEmpty(ED.ExportPath) || exportPathInfo == null)
                        {
                            AddError(ED.Key, "Export Path Invalid");
                        }

                        if (NodeTitles.IndexOf(ED.Title) == -1)
                        {
                            NodeTitles.Add(ED.Title);
                        }
                        else
                        {
                            AddError(ED.Key, "Unique Node Names Required");
                        }

                        // As with the other grouped nodes, a non-empty Group lifts the single-edge
                        // rule.
                        if (ED.Edges.Count != 1 && string.IsNullOrEmpty(ED.Group))
                        {
                            AddError(ED.Key, "Unlinked Node Detected");
                        }

                        foreach (WorkflowEdge e in ED.Edges)
                        {
                            if (LinkedNodes.ContainsKey(e.TargetNode))
                            {
                                LinkedNodes[e.TargetNode] = true;
                            }
                            else
                            {
                                LinkedNodes.Add(e.TargetNode, true);
                            }
                        }

                        if (!LinkedNodes.ContainsKey(ED.Key))
                        {
                            LinkedNodes.Add(ED.Key, false);
                        }

                        break;
                    // Conversion nodes have no Group and therefore no exemption from the
                    // edge-count rule.
                    case Conversion C:

                        if (string.IsNullOrEmpty(C.Title))
                        {
                            AddError(C.Key, "Convert Requires Title");
                        }

                        // Type 0 is accepted; only negative values fail.
                        if (C.Type < 0)
                        {
                            AddError(C.Key, "Convert Type Required");
                        }


                        if (NodeTitles.IndexOf(C.Title) == -1)
                        {
                            NodeTitles.Add(C.Title);
                        }
                        else
                        {
                            AddError(C.Key, "Unique Node Names Required");
                        }

                        // Exactly one edge is always required here, whatever else the node holds.
                        if (C.Edges.Count != 1)
                        {
                            AddError(C.Key, "Unlinked Node Detected");
                        }

                        foreach (WorkflowEdge e in C.Edges)
                        {
                            if (LinkedNodes.ContainsKey(e.TargetNode))
                            {
                                LinkedNodes[e.TargetNode] = true;
                            }
                            else
                            {
                                LinkedNodes.Add(e.TargetNode, true);
                            }
                        }

                        if (!LinkedNodes.ContainsKey(C.Key))
                        {
                            LinkedNodes.Add(C.Key, false);
                        }

                        break;
                    // ReleaseToFile needs a title, a usable path and exactly one edge, and does
                    // not register its own key, so no incoming edge is required for it.
                    case ReleaseToFile RF:

                        FileInfo releasePathInfo = null;

                        try
                        {
                            releasePathInfo = new FileInfo(RF.ExportPath);
                        }
                        catch (ArgumentException)
                        {

                        }
                        catch (System.IO.PathTooLongException)
                        {

                        }
                        catch (NotSupportedException)
                        {

                        }

                        if (string.IsNullOrEmpty(RF.Title))
                        {
                            AddError(RF.Key, "ReleaseFile Requires Title");
                        }

                        // The path rule matches ExportData: empty or rejected by FileInfo fails,
                        // merely absent on disk does not.
                        if (string.IsNullOrEmpty(RF.ExportPath) || releasePathInfo == null)
                        {
                            AddError(RF.Key, "Export Path Invalid");
                        }

                        if (NodeTitles.IndexOf(RF.Title) == -1)
                        {
                            NodeTitles.Add(RF.Title);
                        }
                        else
                        {
                            AddError(RF.Key, "Unique Node Names Required");
                        }

                        // There is no Group exemption, so zero or two edges fail.
                        if (!(RF.Edges.Count == 1))
                        {
                            AddError(RF.Key, "Unlinked Node Detected");
                        }

                        foreach (WorkflowEdge e in RF.Edges)
                        {
                            if (LinkedNodes.ContainsKey(e.TargetNode))
                            {
                                LinkedNodes[e.TargetNode] = true;
                            }
                            else
                            {
                                LinkedNodes.Add(e.TargetNode, true);
                            }
                        }
                        break;
                    // ReleaseToArchive needs positive archive, database and instance ids; each
                    // failing id adds its own message to the node's entry.
                    case ReleaseToArchive A:

                        if (A.ArchiveId < 1)
                        {
                            AddError(A.Key, "ArchiveID Missing");
                        }

                        if (A.DbId < 1)
                        {
                            AddError(A.Key, "Database ID Missing");
                        }

                        if (A.InstanceId < 1)
                        {
                            AddError(A.Key, "Instance ID Missing");
                        }

                        if (string.IsNullOrEmpty(A.Title))
                        {
                            AddError(A.Key, "DataImport Requires Title");
                        }

                        if (NodeTitles.IndexOf(A.Title) == -1)
                        {
                            NodeTitles.Add(A.Title);
                        }
                        else
                        {
                            AddError(A.Key, "Unique Node Names Required");
                        }

                        // Like ReleaseToFile, this node needs exactly one edge but is never
                        // registered in LinkedNodes, so nothing has to reach it.
                        if (!(A.Edges.Count == 1))
                        {
                            AddError(A.Key, "Unlinked Node Detected");
                        }

                        foreach (WorkflowEdge e in A.Edges)
                        {
                            if (LinkedNodes.ContainsKey(e.TargetNode))
                            {
                                LinkedNodes[e.TargetNode] = true;
                            }
                            else
                            {
                                LinkedNodes.Add(e.TargetNode, true);
                            }
                        }
                        break;
                    // ReleaseToInbox needs positive inbox and instance ids, a unique title and
                    // exactly one edge; it is not registered in LinkedNodes either.
                    case ReleaseToInbox RI:

                        if (RI.InboxId < 1)
                        {
                            AddError(RI.Key, "Inbox ID Missing");
                        }

                        if (RI.InstanceId < 1)
                        {
                            AddError(RI.Key, "Instance ID Missing");
                        }

                        if (string.IsNullOrEmpty(RI.Title))
                        {
                            AddError(RI.Key, "FileImport Requires Title");
                        }

                        if (NodeTitles.IndexOf(RI.Title) == -1)
                        {
                            NodeTitles.Add(RI.Title);
                        }
                        else
                        {
                            AddError(RI.Key, "Unique Node Names Required");
                        }

                        if (!(RI.Edges.Count == 1))
                        {
                            AddError(RI.Key, "Unlinked Node Detected");
                        }

                        foreach (WorkflowEdge e in RI.Edges)
                        {
                            if (LinkedNodes.ContainsKey(e.TargetNode))
                            {
                                LinkedNodes[e.TargetNode] = true;
                            }
                            else
                            {
                                LinkedNodes.Add(e.TargetNode, true);
                            }
                        }
                        break;
                    // TemplateOCR needs a title and exactly two edges, with no Group exemption.
                    case TemplateOCR T:

                        if (string.IsNullOrEmpty(T.Title))
                        {
                            AddError(T.Key, "Classify Requires Title");
                        }

                        if (!(T.Edges.Count == 2))
                        {
                            AddError(T.Key, "Unlinked Node Detected");
                        }

                        if (NodeTitles.IndexOf(T.Title) == -1)
                        {
                            NodeTitles.Add(T.Title);
                        }
                        else
                        {
                            AddError(T.Key, "Unique Node Names Required");
                        }

                        foreach (WorkflowEdge e in T.Edges)
                        {
                            if (LinkedNodes.ContainsKey(e.TargetNode))
                            {
                                LinkedNodes[e.TargetNode] = true;
                            }
                            else
                            {
                                LinkedNodes.Add(e.TargetNode, true);
                            }
                        }

                        // TemplateOCR registers its own key, so some edge must also lead to it.
                        if (!LinkedNodes.ContainsKey(T.Key))
                        {
                            LinkedNodes.Add(T.Key, false);
                        }
                        break;
                    // DataExtraction has only link rules: one edge out and some edge in. No title
                    // is checked or added to NodeTitles.
                    case DataExtraction DE:
                        //Linked check
                        if (!(DE.Edges.Count == 1))
                        {
                            AddError(DE.Key, "Unlinked Node Detected");
                        }

                        foreach (WorkflowEdge e in DE.Edges)
                        {
                            if (LinkedNodes.ContainsKey(e.TargetNode))
                            {
                                LinkedNodes[e.TargetNode] = true;
                            }
                            else
                            {
                                LinkedNodes.Add(e.TargetNode, true);
                            }
                        }

                        if (!LinkedNodes.ContainsKey(DE.Key))
                        {
                            LinkedNodes.Add(DE.Key, false);
                        }
                        break;
                    // Email input initiators count toward the required initiator and must not
                    // share a mail source with another email initiator, either in other published
                    // workflows or in this one.
                    case EmailInputInitiator IE:

                        InitiatorCount++;

                        //Check for published workflows that import from the same location
                        IEnumerable<EmailInputInitiator> EmailInputInitiatorsInflight = PublishedWorkflows.SelectMany(sf => sf.Nodes.Values.OfType<EmailInputInitiator>()).ToList();

                        // A match means the same ServerAddress, ServerPort and User. Each matching
                        // published node appends the message again, so two matches leave it twice
                        // in the node's entry. OfType also yields nodes of types derived from
                        // EmailInputInitiator.
                        foreach (EmailInputInitiator ns in EmailInputInitiatorsInflight)
                        {
                            if (ns.ServerAddress == IE.ServerAddress && ns.ServerPort == IE.ServerPort && ns.User == IE.User)
                            {
                                AddError(IE.Key, "Duplicate Import Location Detected");
                            }
                        }

                        // Within this workflow only nodes of exactly this type are compared,
                        // because GetType equality excludes derived types. The node's own key is
                        // skipped, and both nodes of a duplicate pair are flagged because each is
                        // visited in turn.
                        var EmailInputInitiatorNodes = workflow.Nodes.Where(n => n.Value.GetType() == typeof(EmailInputInitiator));
                        foreach (KeyValuePair<string, WorkflowNode> nn in EmailInputInitiatorNodes)
                        {
                            if (nn.Key == IE.Key)
                            {
                                continue;
                            }

                            EmailInputInitiator nt = (EmailInputInitiator)nn.Value;

                            if (nt.ServerAddress == IE.ServerAddress && nt.ServerPort == IE.ServerPort && nt.User == IE.User)
                            {
                                AddError(IE.Key, "Duplicate Import Location Detected within Workflow");
                            }
                        }


                        if (IE.Frequency < 1)
                        {
                            AddError(IE.Key, "Frequency Required");
                        }

                        // Only an empty or null address is rejected; its form is not checked.
                        if (string.IsNullOrEmpty(IE.ServerAddress))
                        {
                            AddError(IE.Key, "Valid Server Address Required");
                        }

                        if (string.IsNullOrEmpty(IE.Title))
                        {
                            AddError(IE.Key, "EmailImport Requires Title");
                        }

                        if (NodeTitles.IndexOf(IE.Title) == -1)
                        {
                            NodeTitles.Add(IE.Title);
                        }
                        else
                        {
                            AddError(IE.Key, "Unique Node Names Required");
                        }

                        // Input initiators need exactly one edge and, like all initiators, never
                        // register their own key.
                        if (!(IE.Edges.Count == 1))
                        {
                            AddError(IE.Key, "Unlinked Node Detected");
                        }

                        foreach (WorkflowEdge e in IE.Edges)
                        {
                            if (LinkedNodes.ContainsKey(e.TargetNode))
                            {
                                LinkedNodes[e.TargetNode] = true;
                            }
                            else
                            {
                                LinkedNodes.Add(e.TargetNode, true);
                            }
                        }
                        break;
                    // Data input initiators apply the same two duplicate checks, keyed on source
                    // rather than mail server.
                    case DataInputInitiator IC:
                        InitiatorCount++;

                        //Check for published workflows that import from the same location
                        IEnumerable<DataInputInitiator> DataInputInitiatorsInflight = PublishedWorkflows.SelectMany(sf => sf.Nodes.Values.OfType<DataInputInitiator>()).ToList();

                        foreach (DataInputInitiator sf in DataInputInitiatorsInflight)
                        {
                            // A duplicate needs both the same SourcePath and the same SourceType;
                            // the same path with another source type is allowed. String ==
                            // compares exactly and is case-sensitive.
                            if (sf.SourcePath == IC.SourcePath && sf.SourceType == IC.SourceType)
                            {
                                AddError(IC.Key, "Duplicate Import Location Detected");
                            }
                        }

                        var DataInputInitiatorNodes = workflow.Nodes.Where(n => n.Value.GetType() == typeof(DataInputInitiator));
                        foreach (KeyValuePair<string, WorkflowNode> nn in DataInputInitiatorNodes)
                        {
                            if (nn.Key == IC.Key)
                            {
                                continue;
                            }

                            DataInputInitiator nt = (DataInputInitiator)nn.Value;

                            // Both nodes of a duplicate pair inside the workflow are flagged, as
                            // each is visited once.
                            if (nt.SourcePath == IC.SourcePath && nt.SourceType == IC.SourceType)
                            {
                                AddError(IC.Key, "Duplicate Import Location Detected within Workflow");
                            }
                        }


                        if (IC.Frequency < 1)
                        {
                            AddError(IC.Key, "Frequency Required");
                        }

                        // An empty or null SourcePath fails here even though it may also have
                        // matched another empty path above.
                        if (string.IsNullOrEmpty(IC.SourcePath))
                        {
                            AddError(IC.Key, "Source Required");
                        }

                        if (string.IsNullOrEmpty(IC.Title))
                        {
                            AddError(IC.Key, "DataImport Requires Title");
                        }

                        if (NodeTitles.IndexOf(IC.Title) == -1)
                        {
                            NodeTitles.Add(IC.Title);
                        }
                        else
                        {
                            AddError(IC.Key, "Unique Node Names Required");
                        }

                        if (!(IC.Edges.Count == 1))
                        {
                            AddError(IC.Key, "Unlinked Node Detected");
                        }

                        foreach (WorkflowEdge e in IC.Edges)
                        {
                            if (LinkedNodes.ContainsKey(e.TargetNode))
                            {
                                LinkedNodes[e.TargetNode] = true;
                            }
                            else
                            {
                                LinkedNodes.Add(e.TargetNode, true);
                            }
                        }

                        break;
                    // File input initiators treat SourcePath alone as the import location.
                    case FileInputInitiator FE:
                        InitiatorCount++;

                        //Check for published workflows that import from the same location
                        IEnumerable<FileInputInitiator> FileInputInitiatorsInflight = PublishedWorkflows.SelectMany(sf => sf.Nodes.Values.OfType<FileInputInitiator>()).ToList();

                        foreach (FileInputInitiator sf in FileInputInitiatorsInflight)
                        {
                            // Exact, case-sensitive string equality is used, so paths differing
                            // only in case or in a trailing separator count as different
                            // locations.
                            if (sf.SourcePath == FE.SourcePath)
                            {
                                AddError(FE.Key, "Duplicate Import Location Detected");
                            }
                        }

                        var FileInputInitiatorNodes = workflow.Nodes.Where(n => n.Value.GetType() == typeof(FileInputInitiator));
                        foreach (KeyValuePair<string, WorkflowNode> nn in FileInputInitiatorNodes)
                        {
                            if (nn.Key == FE.Key)
                            {
                                continue;
                            }

                            FileInputInitiator nt = (FileInputInitiator)nn.Value;

                            // Only exact-type FileInputInitiator nodes other than this one are
                            // compared.
                            if (nt.SourcePath == FE.SourcePath)
                            {
                                AddError(FE.Key, "Duplicate Import Location Detected within Workflow");
                            }
                        }


                        // Zero or negative frequencies fail, as for every initiator type.
                        if (FE.Frequency < 1)
                        {
                            AddError(FE.Key, "Frequency Required");
                        }

                        FileInfo sourcePathInfo = null;

                        try
                        {
                            sourcePathInfo = new FileInfo(FE.SourcePath);
                        }
                        catch (ArgumentException)
                        {

                        }
                        catch (System.IO.PathTooLongException)
                        {

                        }
                        catch (NotSupportedException)
                        {

                        }

                        if (string.IsNullOrEmpty(FE.Title))
                        {
                            AddError(FE.Key, "FileImport Requires Title");
                        }

                        if (NodeTitles.IndexOf(FE.Title) == -1)
                        {
                            NodeTitles.Add(FE.Title);
                        }
                        else
                        {
                            AddError(FE.Key, "Unique Node Names Required");
                        }

                        if (!(FE.Edges.Count == 1))
                        {
                            AddError(FE.Key, "Unlinked Node Detected");
                        }

                        foreach (WorkflowEdge e in FE.Edges)
                        {
                            if (LinkedNodes.ContainsKey(e.TargetNode))
                            {
                                LinkedNodes[e.TargetNode] = true;
                            }
                            else
                            {
                                LinkedNodes.Add(e.TargetNode, true);
                            }
                        }

                        break;
                    // Global forms initiators identify their import location by form name together
                    // with instance.
                    case GlobalFormsInputInitiator GFE:
                        InitiatorCount++;

                        //Check for published workflows that import from the same location
                        IEnumerable<GlobalFormsInputInitiator> GlobalFormsInputInitiatorInflight = PublishedWorkflows.SelectMany(sf => sf.Nodes.Values.OfType<GlobalFormsInputInitiator>()).ToList();

                        foreach (GlobalFormsInputInitiator sf in GlobalFormsInputInitiatorInflight)
                        {
                            // A duplicate means the same FormName on the same InstanceId; the same
                            // form on another instance is allowed.
                            if (sf.FormName == GFE.FormName && sf.InstanceId == GFE.InstanceId)
                            {
                                AddError(GFE.Key, "Duplicate Import Location Detected");
                            }
                        }

                        var GlobalFormsInputInitiatorNodes = workflow.Nodes.Where(n => n.Value.GetType() == typeof(GlobalFormsInputInitiator));
                        foreach (KeyValuePair<string, WorkflowNode> nn in GlobalFormsInputInitiatorNodes)
                        {
                            if (nn.Key == GFE.Key)
                            {
                                continue;
                            }

                            GlobalFormsInputInitiator nt = (GlobalFormsInputInitiator)nn.Value;

                            // Two nodes in this workflow reading the same form on the same
                            // instance are both flagged.
                            if (nt.FormName == GFE.FormName && nt.InstanceId == GFE.InstanceId)
                            {
                                AddError(GFE.Key, "Duplicate Import Location Detected within Workflow");
                            }
                        }


                        if (GFE.Frequency < 1)
                        {
                            AddError(GFE.Key, "Frequency Required");
                        }

                        // A form name is required in addition to the title.
                        if (string.IsNullOrEmpty(GFE.FormName))
                        {
                            AddError(GFE.Key, "GlobalFormsImport Requires a Form");
                        }

                        if (string.IsNullOrEmpty(GFE.Title))
                        {
                            AddError(GFE.Key, "GlobalFormsImport Requires Title");
                        }

                        if (NodeTitles.IndexOf(GFE.Title) == -1)
                        {
                            NodeTitles.Add(GFE.Title);
                        }
                        else
                        {
                            AddError(GFE.Key, "Unique Node Names Required");
                        }

                        if (!(GFE.Edges.Count == 1))
                        {
                            AddError(GFE.Key, "Unlinked Node Detected");
                        }

                        foreach (WorkflowEdge e in GFE.Edges)
                        {
                            if (LinkedNodes.ContainsKey(e.TargetNode))
                            {
                                LinkedNodes[e.TargetNode] = true;
                            }
                            else
                            {
                                LinkedNodes.Add(e.TargetNode, true);
                            }
                        }

                        break;
                    // Formio initiators repeat the global forms rules, with their own messages.
                    case FormioInputInitiator FIE:
                        InitiatorCount++;

                        //Check for published workflows that import from the same location
                        IEnumerable<FormioInputInitiator> FormioInputInitiatorInflight = PublishedWorkflows.SelectMany(sf => sf.Nodes.Values.OfType<FormioInputInitiator>()).ToList();

                        foreach (FormioInputInitiator sf in FormioInputInitiatorInflight)
                        {
                            // Again FormName and InstanceId must both match for a duplicate;
                            // either one differing is enough to pass.
                            if (sf.FormName == FIE.FormName && sf.InstanceId == FIE.InstanceId)
                            {
                                AddError(FIE.Key, "Duplicate Import Location Detected");
                            }
                        }

                        var FormioInputInitiatorNodes = workflow.Nodes.Where(n => n.Value.GetType() == typeof(FormioInputInitiator));
                        foreach (KeyValuePair<string, WorkflowNode> nn in FormioInputInitiatorNodes)
                        {
                            if (nn.Key == FIE.Key)
                            {
                                continue;
                            }

                            FormioInputInitiator nt = (FormioInputInitiator)nn.Value;

                            if (nt.FormName == FIE.FormName && nt.InstanceId == FIE.InstanceId)
                            {
                                AddError(FIE.Key, "Duplicate Import Location Detected within Workflow");
                            }
                        }


                        if (FIE.Frequency < 1)
                        {
                            AddError(FIE.Key, "Frequency Required");
                        }

                        // An empty or null FormName fails.
                        if (string.IsNullOrEmpty(FIE.FormName))
                        {
                            AddError(FIE.Key, "FormIoImport Requires a Form");
                        }

                        if (string.IsNullOrEmpty(FIE.Title))
                        {
                            AddError(FIE.Key, "FormIoImport Requires Title");
                        }

                        if (NodeTitles.IndexOf(FIE.Title) == -1)
                        {
                            NodeTitles.Add(FIE.Title);
                        }
                        else
                        {
                            AddError(FIE.Key, "Unique Node Names Required");
                        }

                        // Exactly one edge is required, with no Group exemption.
                        if (!(FIE.Edges.Count == 1))
                        {
                            AddError(FIE.Key, "Unlinked Node Detected");
                        }

                        foreach (WorkflowEdge e in FIE.Edges)
                        {
                            if (LinkedNodes.ContainsKey(e.TargetNode))
                            {
                                LinkedNodes[e.TargetNode] = true;
                            }
                            else
                            {
                                LinkedNodes.Add(e.TargetNode, true);
                            }
                        }

                        break;
                    // Validation nodes need a unique title, at least one edge and, for storing
                    // actions, a TemplateOCR node somewhere in the workflow.
                    case Objects.Nodes.Validation V:

                        if (string.IsNullOrEmpty(V.Title))
                        {
                            AddError(V.Key, "Validate Requires Title");
                        }

                        if (NodeTitles.IndexOf(V.Title) == -1)
                        {
                            NodeTitles.Add(V.Title);
                        }
                        else
                        {
                            AddError(V.Key, "Unique Node Names Required");
                        }

                        // At least one edge is required rather than exactly one, and there is no
                        // Group exemption.
                        if (V.Edges.Count < 1)
                        {
                            AddError(V.Key, "Unlinked Node Detected");
                        }

                        foreach (WorkflowEdge e in V.Edges)
                        {
                            if (LinkedNodes.ContainsKey(e.TargetNode))
                            {
                                LinkedNodes[e.TargetNode] = true;
                            }
                            else
                            {
                                LinkedNodes.Add(e.TargetNode, true);
                            }
                        }

                        if (!LinkedNodes.ContainsKey(V.Key))
                        {
                            LinkedNodes.Add(V.Key, false);
                        }

                        //Check if a template action applies, and validation action is to save.
                        if (V.Actions.Any(a => a.ValidStorage) && !workflow.Nodes.Values.Any(n => n is TemplateOCR))
                        {
                            // Fires when any action of this node has ValidStorage set and no
                            // TemplateOCR node exists anywhere in the workflow, linked to this
                            // node or not. The message is added once per Validation node that
                            // meets the condition.
                            AddError(V.Key, "Template Validation Action Requires a Classify Node.");
                        }

                        break;
                    // DeletePages needs a unique title and exactly one edge, with no Group
                    // exemption, and must be targeted by some edge.
                    case DeletePages D:

                        if (string.IsNullOrEmpty(D.Title))
                        {
                            AddError(D.Key, "DeletePages Requires Title");
                        }

                        if (NodeTitles.IndexOf(D.Title) == -1)
                        {
                            NodeTitles.Add(D.Title);
                        }
                        else
                        {
                            AddError(D.Key, "Unique Node Names Required");
                        }

                        if (!(D.Edges.Count == 1))
                        {
                            AddError(D.Key, "Unlinked Node Detected");
                        }

                        foreach (WorkflowEdge e in D.Edges)
                        {
                            if (LinkedNodes.ContainsKey(e.TargetNode))
                            {
                                LinkedNodes[e.TargetNode] = true;
                            }
                            else
                            {
                                LinkedNodes.Add(e.TargetNode, true);
                            }
                        }

                        if (!LinkedNodes.ContainsKey(D.Key))
                        {
                            LinkedNodes.Add(D.Key, false);
                        }
                        break;
                    // Separation follows the DeletePages rules.
                    case Separation S:

                        if (string.IsNullOrEmpty(S.Title))
                        {
                            AddError(S.Key, "Separate Requires Title");
                        }

                        if (NodeTitles.IndexOf(S.Title) == -1)
                        {
                            NodeTitles.Add(S.Title);
                        }
                        else
                        {
                            AddError(S.Key, "Unique Node Names Required");
                        }

                        if (!(S.Edges.Count == 1))
                        {
                            AddError(S.Key, "Unlinked Node Detected");
                        }

                        foreach (WorkflowEdge e in S.Edges)
                        {
                            if (LinkedNodes.ContainsKey(e.TargetNode))
                            {
                                LinkedNodes[e.TargetNode] = true;
                            }
                            else
                            {
                                LinkedNodes.Add(e.TargetNode, true);
                            }
                        }

                        if (!LinkedNodes.ContainsKey(S.Key))
                        {
                            LinkedNodes.Add(S.Key, false);
                        }
                        break;
                    // DXC nodes follow the same link rules and also need at least two field maps.
                    case DXC DC:

                        if (string.IsNullOrEmpty(DC.Title))
                        {
                            AddError(DC.Key, "DataLookup Requires Title");
                        }

                        // Zero or one field map fails; two is the smallest accepted count.
                        if (DC.FieldMaps.Count < 2)
                        {
                            AddError(DC.Key, "DataLookup Requires At Least Two Mapped Fields");
                        }

                        if (NodeTitles.IndexOf(DC.Title) == -1)
                        {
                            NodeTitles.Add(DC.Title);
                        }
                        else
                        {
                            AddError(DC.Key, "Unique Node Names Required");
                        }

                        if (!(DC.Edges.Count == 1))
                        {
                            AddError(DC.Key, "Unlinked Node Detected");
                        }

                        foreach (WorkflowEdge e in DC.Edges)
                        {
                            if (LinkedNodes.ContainsKey(e.TargetNode))
                            {
                                LinkedNodes[e.TargetNode] = true;
                            }
                            else
                            {
                                LinkedNodes.Add(e.TargetNode, true);
                            }
                        }

                        if (!LinkedNodes.ContainsKey(DC.Key))
                        {
                            LinkedNodes.Add(DC.Key, false);
                        }
                        break;
                    // ImageCleanUp follows the Separation rules, including the message used for a
                    // missing title.
                    case ImageCleanUp IC:

                        if (string.IsNullOrEmpty(IC.Title))
                        {
                            AddError(IC.Key, "Separate Requires Title");
                        }

                        if (NodeTitles.IndexOf(IC.Title) == -1)
                        {
                            NodeTitles.Add(IC.Title);
                        }
                        else
                        {
                            AddError(IC.Key, "Unique Node Names Required");
                        }

                        if (!(IC.Edges.Count == 1))
                        {
                            AddError(IC.Key, "Unlinked Node Detected");
                        }

                        foreach (WorkflowEdge e in IC.Edges)
                        {
                            if (LinkedNodes.ContainsKey(e.TargetNode))
                            {
                                LinkedNodes[e.TargetNode] = true;
                            }
                            else
                            {
                                LinkedNodes.Add(e.TargetNode, true);
                            }
                        }

                        if (!LinkedNodes.ContainsKey(IC.Key))
                        {
                            LinkedNodes.Add(IC.Key, false);
                        }
                        break;

                        #endregion
                }
            }

            // These whole-graph checks run after the loop so that they see every node whatever the
            // order. Their messages share the key "general".
            if (EndCount == 0)
            {
                AddError("general", "End Node Required");
            }

            if (InitiatorCount == 0)
            {
                // InitiatorCount includes every built-in initiator type and custom nodes whose
                // NodeType is Initiator.
                AddError("general", "Initiator Node Required");
            }

            // A queue whose value is still false was never named in any node's Group; the message
            // is keyed by the queue's own key.
            foreach (KeyValuePair<string, bool> Q in Queues)
            {
                if (!Q.Value)
                    AddError(Q.Key, "Empty Queue Detected");
            }

            // Every key still false was registered by its own node but never targeted by an edge.
            // The message is spelled differently from the per-node edge-count message, so one node
            // can carry both, e.g. a Move with no edges that nothing points to.
            foreach (KeyValuePair<string, bool> N in LinkedNodes)
            {
                if (!N.Value)
                    AddError(N.Key, "UnLinked Node Detected");
            }

            // The instance's own dictionary is returned, not a copy, so later calls on the same
            // instance change what the caller holds.
            return Errors;
        }



        /// <summary>
        /// Helper function that simply adds a Key to the error dictionary and then the error string.
        /// </summary>
        void AddError(string key, string Error)
        {
            // Several errors for one key are joined with commas. Example: "Frequency Required"
            // then "Initiator Requires Title" gives "Frequency Required,Initiator Requires Title".
            // Node keys, queue keys and "general" all share this dictionary.
            if (Errors.ContainsKey(key))
            {
                Errors[key] += "," + Error;
            }
            else
            {
                Errors.Add(key, Error);
            }
        }

        /// <summary>
        /// Helper function to Validate an email via the system mail class.
        /// (As usual this wont catch everything.)
        /// </summary>
        bool IsValidEmail(string email)
        {
            // The MailAddress constructor throws on null, empty or malformed input, and the bare
            // catch turns each of these into false.
            try
            {
                MailAddress m = new MailAddress(email);

                // Comparing Address with the input rejects strings that parse but hold more than
                // the bare address: a display name followed by an address in angle brackets is
                // accepted by MailAddress, yet its Address holds only the bare address, so the
                // comparison fails.
                return m.Address == email;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Helper function for new logic system used by the conditional node.
        /// Follows the first link from the current node until the target node is reached,
        /// and reports false if a node of a rejected category lies on the way.
        /// </summary>
        public static bool CertianNodeReentry(Workflow Workflow, string CurrentNodeKey, string TargetNodeKey)
        {
            // Category values are compared as strings; a node on the walk whose Category equals
            // any of these ends the walk with false.
            List<string> RejectedNodeCategories = new List<string>()
            {
                "6",
                "10",
                "17",
                "19",
            };

            // If the current node is already the target, the method returns true without looking
            // at any node. Otherwise it only ever follows Edges[0], so other branches are never
            // explored; a walk that comes back to a node it has seen never reaches the target.
            HashSet<string> Visited = new HashSet<string>();
            while (TargetNodeKey != CurrentNodeKey)
            {
                // Add returns false for a key already seen, which means the first-edge walk is in
                // a loop that does not contain the target.
                if (!Visited.Add(CurrentNodeKey))
                    return false;
                // Every key on the walk must be present in Nodes. The start node's own category is
                // checked too, while the target's is not, because the loop stops before reading
                // it.
                WorkflowNode CurrentNode = Workflow.Nodes[CurrentNodeKey];

                if (RejectedNodeCategories.IndexOf(CurrentNode.Category) != -1)
                    return false;
                else
                {
                    // Only the first edge is followed, so every node on the path other than the
                    // target needs at least one edge. Example: A to B to C with target C returns
                    // false at B when B's category is in the list, and true once C is reached when
                    // it is not.
                    CurrentNodeKey = CurrentNode.Edges[0].TargetNode;
                    continue;
                }
            }

            return true;
        }

        /// <summary>
        /// The result keeps only entries with at least one queue the principal may see; queues keep
        /// their original order within each list, because Where preserves order.
        /// </summary>
        public Dictionary<string, List<Queue>> GetSecuredQueueNodes(int dbId, IPrincipal userName, string workflowId = "")
        {
            // A new data-access object is created on each call, and workflowId is passed through
            // unchanged, including its empty default.
            Dictionary<string, List<Queue>> list = new DataAccess.Workflows().GetQueueNodes(dbId, workflowId);
            Dictionary<string, List<Queue>> returnDict = new Dictionary<string, List<Queue>>();
            foreach (var item in list)
            {
                // Each queue is checked on its own against its UsersAndGroups list, so one visible
                // queue is enough to keep an entry.
                var filteredList = item.Value.Where(q => QueueSecurityCheck(q.UsersAndGroups, userName)).ToList();
                if (filteredList.Any())
                    returnDict.Add(item.Key, filteredList);
            }
            return returnDict;
        }

        /// <summary>
        /// Grants access on the first entry that matches, either as a role with the AuthServer
        /// prefix or as the identity name with the same prefix; an empty list grants nothing.
        /// </summary>
        bool QueueSecurityCheck(List<string> UsersAndGroups, IPrincipal UserName)
        {
            foreach (string user in UsersAndGroups)
            {
                // The name comparison lower-cases both sides, so case does not matter there.
                // Example: with prefix "CORP\", the entry "sales" is checked as role "CORP\sales"
                // and also matches an identity named "corp\sales". With the parameterless
                // constructor the prefix is empty, so the entry must equal the plain role or name.
                if (UserName.IsInRole(AuthServer + user) || UserName.Identity.Name.ToLower() == AuthServer.ToLower() + user.ToLower())
                    return true;
            }
            return false;
        }
    }
}

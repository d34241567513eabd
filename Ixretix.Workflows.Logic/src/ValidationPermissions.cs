/*
 * Decides which capture processes a user may see at validation nodes, and with what permissions.
 * The constructor builds one PermissionCheck per validation node that has secured users, then, for
 * checks that depend on user notations, loads that node's processes and resolves permissions per
 * process. GetValidationFilter turns the checks into a MongoDB filter for validating processes the
 * user can read, and ApplyPermissions stamps fetched processes with their permissions. Both read
 * the checks built at construction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MongoDB.Driver;
using Ixretix.Capture.Objects.Models;
using Ixretix.Workflows.DataAccess;
using Ixretix.Workflows.Objects;
using Ixretix.Workflows.Objects.Graph;
using Ixretix.Workflows.Objects.Nodes;
using Ixretix.Workflows.Objects.Properties;

namespace Ixretix.Workflows.Logic
{
    public class ValidationPermissions
    {
        /// <summary>
        /// Changing User or Groups later does not affect the checks, which received these values at
        /// construction.
        /// </summary>
        public string User { get;set;}
        public string[] Groups { get; set; }

        private List<PermissionCheck> PermissionChecks { get; }

        /// <summary>
        /// Rebuilt from the checks on every access.
        /// </summary>
        public FilterDefinition<Process> ValidationFilter => GetValidationFilter();

        public ValidationPermissions(string user, string[] userGroups, PropertySearch property = null)
        {
           
            User = user;
            Groups = userGroups;

            List<Workflow> workflows = new DataAccess.Workflows().GetFullWorkflows((int)TaskType.Capture);
            var usedWorkflows = workflows.Where(wf => wf.Nodes.Values.Any(v => v.Category == "19"));

          

            // With a property, workflows must declare one with the same portal, field and database
            // IDs, and only validation nodes showing that field are checked.
            if(property != null)
                usedWorkflows = usedWorkflows.Where(wf => wf.Properties.Any(p => p.PortalID == property.PID && p.FieldID == property.FieldID && p.DBID == property.DBID));

            PermissionChecks = new List<PermissionCheck>();

            foreach (var workflow in usedWorkflows)
            {
                // Exact type comparison, so subclasses of Validation are not matched.
                var workflowNodes = workflow.Nodes.Where(n => n.Value.GetType() == typeof(Objects.Nodes.Validation));

                if (property != null)
                    workflowNodes = workflowNodes.Where(n => ((Objects.Nodes.Validation)n.Value).ShownFields.Any(sf => sf.PortalId == property.PID &&
                                                                                              sf.FieldId == property.FieldID &&
                                                                                              sf.DBID == property.DBID));

                foreach (var node in workflowNodes)
                {
                    Objects.Nodes.Validation validate = (Objects.Nodes.Validation)node.Value;

                    // Nodes without a secured-users list get no check, so ApplyPermissions drops
                    // their processes.
                    if(validate.SecuredUsers != null)
                        PermissionChecks.Add(new PermissionCheck(User, Groups, workflow.Id, node));
                }
            }

            // Only checks left Unsolved with zero permissions fetch the node's processes and
            // resolve notations against each one.
            var notationChecks = PermissionChecks.Where(c => c.Notations == Notations.Unsolved && c.Permissions == 0);

            foreach (var notationCheck in notationChecks)
            {
                var notationProcesses = new Processes().GetNotationProcessesByNode(notationCheck.WorkflowId, notationCheck.CurrentNode);
                notationCheck.SolveNotations(notationProcesses);
            }
            
        }

        public List<Process> ApplyPermissions(List<Process> processes)
        {
            // Walks backwards so RemoveAt does not shift entries not yet visited; the passed list
            // itself is changed and returned.
            for (var i = processes.Count - 1; i >= 0; i--)
            {
                // The first check for the process's workflow and current node decides; processes
                // without one are removed.
                var check = PermissionChecks.FirstOrDefault(c => c.WorkflowId == processes[i].WorkflowID && c.CurrentNode == processes[i].CurrentNode);

                if (check == null)
                {
                    processes.RemoveAt(i);
                    continue;
                }

                switch (check.Notations)
                {
                    // Without notations every process at the node gets the node-wide permissions,
                    // which may be NoAccess.
                    case Notations.None:
                        processes[i].Permissions = check.Permissions;
                        break;
                    case Notations.Solved:
                        // Only processes that resolved with Read were stored, so a missing ID
                        // makes the indexer throw KeyNotFoundException.
                        processes[i].Permissions = check.ProcessNotationPermissions[processes[i].ID];
                        break;
                    case Notations.Unsolved:
                        throw new Exception("PermissionsCheck has unsolved notations.");
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }

            return processes;
        }

        public FilterDefinition<Process> GetValidationFilter()
        {
            var builder = Builders<Process>.Filter;
            
            List<FilterDefinition<Process>> filters = new List<FilterDefinition<Process>>();
            List<FilterDefinition<Process>> workflowFilters = new List<FilterDefinition<Process>>();

            foreach (var permissionCheck in PermissionChecks)
            {
                // A check with neither node-wide Read nor per-process permissions adds no clause.
                if (!permissionCheck.Permissions.HasFlag(Permissions.Read) && permissionCheck.ProcessNotationPermissions.Count == 0)
                    continue;

                workflowFilters.Add(builder.Eq(p => p.WorkflowID, permissionCheck.WorkflowId));
                workflowFilters.Add(builder.Eq(p => p.CurrentNode, permissionCheck.CurrentNode));
                workflowFilters.Add(builder.Eq(p => p.Status, Logic.Status.Validating));

                // Resolved checks are limited to process IDs that gained Read, e.g. a node with
                // processes 7 and 9 where only 9 resolved with Read matches process 9 alone.
                if (permissionCheck.Notations == Notations.Solved)
                {
                    var processIds = permissionCheck.ProcessNotationPermissions.Keys.ToArray();

                    workflowFilters.Add(builder.In(p => p.ID, processIds));
                }
                    

                filters.Add(builder.And(workflowFilters));
                workflowFilters.Clear();
            }

            // With no clauses, a literal WorkflowID equality filter is returned instead of an Or
            // over nothing.
            return !filters.Any() ? builder.Eq(p => p.WorkflowID, "this query now returns nothing") : builder.Or(filters);
        }


        private enum Notations
        {
            None,
            Unsolved,
            Solved
        }
        

        /// <summary>
        /// Holds one user's permissions at one validation node of one workflow, either node-wide
        /// or, once notations are resolved, per process ID.
        /// </summary>
        private class PermissionCheck
        {
            private string User { get; }
            private string[] Groups { get; }

            public string WorkflowId { get; }
            public string CurrentNode { get; }
            public Notations Notations { get; private set; }
            public Dictionary<int, Permissions> ProcessNotationPermissions { get; private set; }
            public Permissions Permissions { get; }

            public void SolveNotations(IEnumerable<NotationProcess> notationProcesses)
            {
                foreach (var notationProcess in notationProcesses)
                {
                    // No process is passed, so GetPermissions throws if a list still contains user
                    // notations.
                    var permissions = SecurityLogic.GetPermissions(User, Groups, notationProcess.SecuredUsers);

                    // Only Read-granting results are kept; a repeated process ID makes
                    // Dictionary.Add throw ArgumentException.
                    if(permissions.HasFlag(Permissions.Read))
                        ProcessNotationPermissions.Add(notationProcess.ProcessId, permissions);
                }

                Notations = Notations.Solved;
            }

            public PermissionCheck(string user, string[] groups, string workflowId, KeyValuePair<string, WorkflowNode> node)
            {
                User = user;
                Groups = groups;

                WorkflowId = workflowId;
                CurrentNode = node.Key;

                ProcessNotationPermissions = new Dictionary<int, Permissions>();

                if (node.Value.GetType() != typeof(Objects.Nodes.Validation))
                    throw new Exception("Can only check permissions on a validate node");

                Permissions = Permissions.NoAccess;

                Objects.Nodes.Validation validationNode = (Objects.Nodes.Validation)node.Value;

                // Keeps entry types ordered before UserNotation, so GetPermissions can run without
                // a process.
                var nodeUsers = validationNode.SecuredUsers.Where(u => u.Type < UserOrGroupTypes.UserNotation).ToList();

                if (nodeUsers.Count > 0)
                    Permissions = SecurityLogic.GetPermissions(User, Groups, nodeUsers);

                // Notations are deferred only when the plain entries grant nothing; any grant
                // applies to the whole node and notations are then ignored.
                if (Permissions == Permissions.NoAccess && validationNode.SecuredUsers.Any(e => e.Type == UserOrGroupTypes.UserNotation))
                    Notations = Notations.Unsolved;
                else
                    Notations = Notations.None;
            }
        }
    }
}

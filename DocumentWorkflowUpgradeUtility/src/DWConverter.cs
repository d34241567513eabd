/*
 * Converts a set of Document Workflows for one archive into a single G.A. action workflow graph
 * held in GAWorkflow. The constructor drives the whole conversion: it builds one initiator search
 * and node, lays out each workflow's action chain, chains system workflows one after another
 * through conditional nodes, then cascades user workflows through a shared tree of conditionals
 * whose open ends lead to queue, wait and queue-action nodes. It finally closes every conditional
 * side that is still empty with an End node. Nodes are registered through AddNode, keys come from
 * the shared _nodeKey counter, and _activityNodes links each workflow ID to the head of its action
 * chain so queue actions can point at it.
 */
using Ixretix.Objects;
using Ixretix.Workflows.Logic;
using Ixretix.Workflows.Objects;
using Ixretix.Workflows.Objects.Graph;
using Ixretix.Workflows.Objects.Nodes;
using Ixretix.Workflows.Objects.Properties;
using System;
using System.Collections.Generic;
using System.Linq;
using DWField = DocumentWorkflowUpgradeUtility.DWObjects.DWField;
using DocumentWorkflow = DocumentWorkflowUpgradeUtility.DWObjects.DocumentWorkflow;
using DWCheckPoint = DocumentWorkflowUpgradeUtility.DWObjects.DWCheckPoint;

namespace DocumentWorkflowUpgradeUtility
{
    partial class DWConverter
    {
        #region Private fields

        /// <summary>
        /// Last node key handed out; GetNewNodeKey parses it, subtracts one and stores it back, so
        /// successive keys are "-2", "-3", "-4" and so on, each one new.
        /// </summary>
        private string _nodeKey = "-1";
        private Database _db;
        /// <summary>
        /// Source archive; its name and ID go into the initiator and queue node text.
        /// </summary>
        private readonly Archive _archive;
        /// <summary>
        /// User and group list given to every queue node as its UsersAndGroups.
        /// </summary>
        private readonly List<string> _archiveSecurity;
        /// <summary>
        /// Maps each Document Workflow ID to the head node of its action chain; ConnectQueue reads
        /// it so each queue action points at the right actions. Dictionary.Add throws if two
        /// workflows share an ID.
        /// </summary>
        private Dictionary<int, WorkflowNode> _activityNodes;

        #endregion

        #region Internal fields

        /// <summary>
        /// The workflow being built; its Nodes dictionary, keyed by node key, is where every node
        /// of the graph is registered.
        /// </summary>
        internal Ixretix.Workflows.Objects.Workflow GAWorkflow;

        #endregion

        #region Constructor

        /// <summary>
        /// The whole conversion runs during construction. published and workflowName only affect
        /// the workflow header, and a null or empty name falls back to the archive name plus "
        /// Action".
        /// </summary>
        internal DWConverter(Database db, Archive archive, List<string> archiveSecurity, List<DocumentWorkflow> documentWorkflows, string workflowName, bool published = false)
        {
            _db = db;
            _archive = archive;
            // Duplicate user or group entries are removed before the list is handed to queue
            // nodes.
            _archiveSecurity = archiveSecurity.Distinct().ToList();
            GAWorkflow = new Ixretix.Workflows.Objects.Workflow
            {
                Type = (int)TaskType.Action,
                Nodes = new Dictionary<string, WorkflowNode>(),
                DBID = db.Id,
                Published = published,
                Name = string.IsNullOrEmpty(workflowName) ? archive.Name + " Action" : workflowName,
                Description = "This is a combined workflow of Work XChange workflows. Archive: " + archive.Name + " | Work XChange workflows: ",
                SVG = "",
                Properties = new List<Ixretix.Workflows.Objects.Properties.Property>()
            };
            // The search must exist before the initiator node is created, because the node stores
            // the search ID.
            var searchId = CreateInitiatorSearch(documentWorkflows, archive);
            var initiator = CreateInitiatorNode(searchId);
            _activityNodes = new Dictionary<int, WorkflowNode>();
            // Added with no previous node, so it has no incoming edge. Appending to its
            // Description in the loop below changes the stored node, since Nodes holds the same
            // object.
            AddNode(null, initiator);
            /*NOTE: Work XChange does not directly support System Workflows, all System workflows will have no
             * criteria. However, for the purpose of keeping fidelity with previous configurations, this utility will
             * utilize System workflows into its own branch */
            var systemWorkflows = new List<DocumentWorkflow>();
            var userWorkflows = new List<DocumentWorkflow>();
            // Each workflow name is appended to the workflow description with a trailing ", ", and
            // its ID is tagged onto the initiator description as [dw<ID>].
            foreach (var dw in documentWorkflows)
            {
                GAWorkflow.Description += dw.Name + ", ";
                ((WorkflowNode)initiator).Description += $"[dw{dw.ID}] ";
                // System workflows are only collected here; AddSystemActions builds their action
                // chains itself.
                if (dw.SystemWorkflow)
                {
                    systemWorkflows.Add(dw);
                }
                else
                {
                    userWorkflows.Add(dw);
                    // A user workflow's action chain is built now with no incoming edge; it is
                    // reached later through queue actions. Its tail is followed by an End node.
                    var actionNodes = AddActionNodes(dw);
                    _activityNodes.Add(dw.ID, actionNodes.Key);
                    AddNode(actionNodes.Value, CreateEndNode());
                }
            }
            GAWorkflow.Description = GAWorkflow.Description.Trim(',');
            // Holds the nodes left dangling by the system branch: the last system workflow's
            // conditionals plus, unless it moves the document, its action tail. Stays empty when
            // there are no system workflows.
            var previousConditionalNodes = new List<WorkflowNode>();
            if (systemWorkflows.Count > 0)
            {
                previousConditionalNodes = AddSystemActions(systemWorkflows, initiator);
            }
            if (userWorkflows.Count > 0)
            {
                // With a system branch, the first user conditional is not attached to the
                // initiator; it is reached from the system branch's false edges and its action
                // tail instead.
                AddUserActions(userWorkflows, previousConditionalNodes.Count > 0 ? null : initiator, previousConditionalNodes);
            }
            else
            {
                // Without user workflows the system branch's action tail, the one non-conditional
                // in the list, is closed with an End node; the leftover conditionals are closed by
                // CleanUpConditionalNodes.
                WorkflowNode condiNode = previousConditionalNodes.Find(x => !int.Parse(x.Category).Equals((int)NodeCategory.Conditional));
                if (condiNode != null)
                {
                    AddNode(condiNode, CreateEndNode());
                }
            }
            // Runs last so that any conditional still missing a true or false target, from either
            // branch, gets an End node.
            CleanUpConditionalNodes();
        }

        #endregion

        #region Initiator

        /// <summary>
        /// Builds one search that matches a document when any workflow's criteria match, and
        /// returns its ID. Workflows with one criterion become single numbered search details,
        /// workflows with several become a parenthesised and-group, and details with the same
        /// field, operator and value share one number. The command string joins groups and numbers
        /// with " or ".
        /// </summary>
        private int CreateInitiatorSearch(List<DocumentWorkflow> documentWorkflows, Archive archive)
        {
            string searchName = _db.FindUniqueSearchName("GASearch for Archive: " + archive.Name, archive.Id);
            var advancedSearchCriterias = new List<Ixretix.Objects.WorkflowCriteria>();
            var basicSearchCriterias = new List<Ixretix.Objects.WorkflowCriteria>();
            for (int i = 0; i < documentWorkflows.Count; ++i)
            {
                var dw = documentWorkflows[i];
                // Workflows with exactly one criterion go to the basic list; those with zero or
                // several go to the advanced list, where zero adds nothing.
                if (dw.Criteria.Count == 1)
                {
                    basicSearchCriterias.Add(dw.Criteria[0]);
                }
                else
                {
                    advancedSearchCriterias.AddRange(dw.Criteria);
                }
            }

            /*STEP 1: CONVERT THE ADVANCED SEARCH CRITERIA TO THE G.A. SEARCH*/
            #region ADVANCED SEARCH

            var aSearchDetail = new List<Ixretix.Objects.SearchDetail>();
            // Maps each criterion ID to its 1-based detail number in aSearchDetail; criterion IDs
            // must be unique across all workflows because Dictionary.Add throws on a repeat.
            var aMap = new Dictionary<int, int>();
            for (int i = 0; i < advancedSearchCriterias.Count; ++i)
            {
                var criteria = advancedSearchCriterias[i];
                var field = _db.GetField(criteria.FieldID);
                var searchDetail = new Ixretix.Objects.SearchDetail
                {
                    FID = field.ID,
                    Operator = criteria.Operator
                };
                // Exists and DoesNotExist take the fixed value "ssIsNull" and no prompt; other
                // operators keep the criterion value and get a "FieldName:" prompt.
                if (criteria.Operator.Equals((int) Comparator.DoesNotExist) ||
                    criteria.Operator.Equals((int) Comparator.Exists))
                {
                    searchDetail.VAL = "ssIsNull";
                }
                else
                {
                    searchDetail.VAL = criteria.Value;
                    searchDetail.Prompt = field.Name + ":";
                }

                //NOTE: The index for each search detail when it's created is the Count (1-based index)
                var index = aSearchDetail.FindIndex(x => x.FID == searchDetail.FID && x.Operator == searchDetail.Operator && x.VAL == searchDetail.VAL);
                if (index == -1)
                {
                    aSearchDetail.Add(searchDetail);
                    // A new detail's number is the list count after adding, so the third distinct
                    // detail is number 3.
                    aMap.Add(criteria.Id, aSearchDetail.Count);
                }
                else
                {
                    // Reuses the earlier detail's number, converting the 0-based index to 1-based.
                    var aIndex = index + 1;
                    aMap.Add(criteria.Id, aIndex);
                }
            }
            string command = "";
            for (int i = 0; i < documentWorkflows.Count; ++i)
            {
                var dw = documentWorkflows[i];
                // Only workflows with several criteria get an and-group here; single-criterion
                // workflows are added in the basic step.
                if (dw.Criteria.Count > 1)
                {
                    var conditionNums = new List<int>();
                    for (int c = 0; c < dw.Criteria.Count; ++c)
                    {
                        var criteria = dw.Criteria[c];
                        conditionNums.Add(aMap[criteria.Id]);
                    }
                    // Example: a workflow whose criteria map to details 1 and 2 adds "(1 and 2) or
                    // "; the trailing " or " is removed at the end.
                    command += "(" + string.Join(" and ", conditionNums) + ") or ";
                }
            }
            #endregion
            /*STEP 2: CONVERT THE BASIC SEARCH CRITERIA TO THE G.A. SEARCH*/
            #region BASIC SEARCH
            for (int j = 0; j < basicSearchCriterias.Count; ++j)
            {
                // Removes basic criteria that repeat another criterion's field, operator and
                // value, so each such condition is searched once.
                var criteria1 = basicSearchCriterias[j];
                for (int k = 0; k < basicSearchCriterias.Count; ++k)
                {
                    var criteria2 = basicSearchCriterias[k];
                    if (criteria1.Id != criteria2.Id && criteria1.FieldID == criteria2.FieldID)
                    {
                        if (criteria1.Operator == criteria2.Operator && criteria1.Value == criteria2.Value)
                        {
                            basicSearchCriterias.Remove(criteria1);
                            // Removing criteria1 shifts the list left, so j is stepped back to
                            // revisit the same position; the partner criterion stays and no longer
                            // has a duplicate that could remove it.
                            j--;
                            break;
                        }
                        else
                        {
                            if (criteria1.Operator.Equals(Comparator.Exists) &&
                                !criteria2.Operator.Equals(Comparator.DoesNotExist))
                            {
                                basicSearchCriterias.Remove(criteria2);
                                k--;
                            }
                        }
                    }
                }
            }
            // Each remaining basic criterion becomes its own alternative in the command, either as
            // a new detail or by reusing the number of a matching detail added earlier.
            for (int l = 0; l < basicSearchCriterias.Count; ++l)
            {
                var criteria = basicSearchCriterias[l];
                var field = _db.GetField(criteria.FieldID);
                var searchDetail = new Ixretix.Objects.SearchDetail
                {
                    FID = field.ID,
                    Operator = criteria.Operator
                };
                if (criteria.Operator.Equals((int) Comparator.DoesNotExist) ||
                    criteria.Operator.Equals((int) Comparator.Exists))
                {
                    searchDetail.VAL = "ssIsNull";
                }
                else
                {
                    searchDetail.VAL = criteria.Value;
                    searchDetail.Prompt = field.Name + ":";
                }

                //NOTE: The index for each search detail when it's created is the Count (1-based index)
                var index = aSearchDetail.FindIndex(x => x.FID == searchDetail.FID && x.Operator == searchDetail.Operator && x.VAL == searchDetail.VAL);
                if (index == -1)
                {
                    aSearchDetail.Add(searchDetail);
                    // A new detail always has a new number, so it is appended without a check.
                    command += aSearchDetail.Count + " or ";
                }
                else
                {
                    var aIndex = index + 1;
                    // A detail number is appended only once. The match includes the space before
                    // the number, so "1 or " does not match inside "11 or ".
                    if (!(" " + command).Contains(" " + aIndex + " or "))
                    {
                        command += aIndex + " or ";
                    }
                }
            } 
            #endregion
            // Only a trailing " or " is cut. Example: an advanced workflow using details 1 and 2
            // plus a basic criterion matching detail 1 give "(1 and 2) or 1 or ", which becomes
            // "(1 and 2) or 1".
            command = command.EndsWith(" or ") ? command.Substring(0, command.LastIndexOf(" or ")).Trim() : command.Trim();
            //NOTE: If there are less than 2 options, then the search will always match.
            if (aSearchDetail.Count <= 1)
            {
                // Any grouping built above is dropped when there is one detail or none.
                command = "";
            }
            return _db.CreateSearch(searchName, archive, aSearchDetail, command);
        }

        #endregion

        #region Insert Document Workflows

        /// <summary>
        /// Chains system workflows one after another and returns the nodes left dangling by the
        /// last one. Within a workflow, its criteria and then its check points become conditionals
        /// linked by true edges, and the last one's true edge leads into the workflow's action
        /// chain. The first conditional of each later workflow becomes the false target of the
        /// previous workflow's conditionals and follows its action tail, so each system workflow is
        /// tested whether or not the one before it matched.
        /// </summary>
        private List<WorkflowNode> AddSystemActions(List<DocumentWorkflow> dws, WorkflowNode previousNode)
        {
            var previousConditionalNodes = new List<WorkflowNode>();
            // False until the current workflow's first conditional is placed; reset after each
            // workflow.
            bool IsHead = false;
            foreach (var dw in dws)
            {
                // The action chain is built with no incoming edge; only its head is linked later,
                // from the last conditional.
                var actionNodes = AddActionNodes(dw);
                _activityNodes.Add(dw.ID, actionNodes.Key);
                // Must run before the criteria loop so Exists criteria added for MatchBaseField
                // check points get their own conditional nodes.
                CreateExtraCriteriasForMatchBaseFieldCheckPoint(dw);
                for (int i = 0; i < dw.Criteria.Count; ++i)
                {
                    var criteria = dw.Criteria[i];
                    var field = _db.GetField(criteria.FieldID);
                    var conditionalNode = CreateConditionalNode(criteria, dw.Name);
                    if (!IsHead)
                    {
                        // The head hangs from previousNode by a plain edge; for the first workflow
                        // that is the initiator, for later ones previousNode is null and the head
                        // is reached only through MapFalseNodesToHead.
                        AddNode(previousNode, conditionalNode);
                        MapFalseNodesToHead(conditionalNode);
                        IsHead = true;
                    }
                    else
                    {
                        // Later conditionals are added unconnected, then linked as the true target
                        // of the previous conditional, so every test must pass for the chain to
                        // continue.
                        AddNode(null, conditionalNode);
                        MapConditionNode((Conditional) previousNode, conditionalNode, true);
                    }
                    previousConditionalNodes.Add(conditionalNode);
                    previousNode = conditionalNode;
                }
                // Check point conditionals continue the same true chain after the criteria.
                if (dw.HasCheckCriteria && dw.CheckPoints.Count > 0)
                {
                    for (int j = 0; j < dw.CheckPoints.Count; ++j)
                    {
                        var checkPoint = dw.CheckPoints[j];
                        var checkPointConditional = CreateConditionalNode(checkPoint, dw.Name);
                        if (!IsHead)
                        {
                            AddNode(previousNode, checkPointConditional);
                            MapFalseNodesToHead(checkPointConditional);
                            IsHead = true;
                        }
                        else
                        {
                            AddNode(null, checkPointConditional);
                            MapConditionNode((Conditional) previousNode, checkPointConditional, true);
                        }
                        previousConditionalNodes.Add(checkPointConditional);
                        previousNode = checkPointConditional;
                    }
                }

                var prevConditional = (Conditional) previousNode;
                // After a move the chain ends with an End node; without one the action tail is
                // kept so the next workflow's head follows it.
                if (dw.UsedMoveToFolder)
                {
                    AddNode(actionNodes.Value, CreateEndNode());
                }
                else
                {
                    previousConditionalNodes.Add(actionNodes.Value);
                }
                // The last conditional's true edge enters the workflow's action chain.
                MapConditionNode(prevConditional, _activityNodes[dw.ID], true);
                // Cleared so the next workflow's head gets no plain edge; it is linked only
                // through the dangling nodes.
                previousNode = null;
                IsHead = false;
            }
            // Returns the last workflow's conditionals and, if it did not move the document, its
            // action tail.
            return previousConditionalNodes;

            /*HELPER*/
            void MapFalseNodesToHead(Conditional head)
            {
                // Links the previous workflow's dangling nodes to head: the non-conditional one,
                // its action tail, gets a plain edge and is removed, and each remaining
                // conditional gets head as its false target. The foreach cast relies on that
                // removal happening first. The list is then replaced so the next workflow starts
                // with none.
                if (previousConditionalNodes.Count > 0 && head != null)
                {
                    var firstCondiNode = previousConditionalNodes.Find(x => !int.Parse(x.Category).Equals((int) NodeCategory.Conditional));
                    if (firstCondiNode != null)
                    {
                        var edge = new WorkflowEdge(head.Key, head.Category);
                        firstCondiNode.Edges.Add(edge);
                        previousConditionalNodes.Remove(firstCondiNode);
                    }
                    foreach (Conditional prevCond in previousConditionalNodes)
                    {
                        MapConditionNode(prevCond, head, false);
                    }
                    previousConditionalNodes = new List<WorkflowNode>();
                }
            }
        }

        /// <summary>
        /// Places user workflows into a tree of conditionals that shares nodes where workflows test
        /// the same condition, then ends each open path under a workflow's end points with a queue
        /// whose queue actions lead to that workflow's action chain. previousNode is the initiator
        /// when there is no system branch; otherwise previousConditionalNodes holds the system
        /// branch's dangling nodes.
        /// </summary>
        private void AddUserActions(List<DocumentWorkflow> dws, WorkflowNode previousNode = null, List<WorkflowNode> previousConditionalNodes = null)
        {
            //Composes the key Document Workflow IDs to the Queue used to connect to it!
            //Doesn't matter the node type, since it can be connected to Move and End nodes from the previous dw adding methods.
            var dwToConnect = new Dictionary<int, List<Conditional>>();

            // The sort decides which workflow builds the first chain that later workflows cascade
            // through: check point workflows first, then multi-criteria ones, then
            // single-criterion ones.
            dws = SortUserActions(dws);

            // Head of the first workflow's chain; every later workflow starts its cascade from it.
            Conditional firstHeadNode = null;
            {
                var firstDW = dws[0];
                firstHeadNode = CreateFirstUserActionNodes(firstDW);
            }

            // Starts at 1 because the first workflow was placed above. The local functions are
            // declared inside the loop, so they use this iteration's dw.
            for (int i = 1; i < dws.Count; ++i)
            {
                var dw = dws[i];

                /*HELPER*/
                void CascadeCondition(Conditional rHeadNode, List<Ixretix.Objects.WorkflowCriteria> rDwCriterias)
                {
                    /*Control variables*/
                    bool isEqualCondition = false, isNotEqualCondition = false;
                    var EqualConditionCriterias = new List<Ixretix.Objects.WorkflowCriteria>();

                    /*NODE CONDITION CHECKING START*/
                    var nodeCondition = rHeadNode.Conditions[0];
                    // A search-based check point head is not compared; both flags stay false, so
                    // the workflow is sent down both sides.
                    if (!nodeCondition.Type.Equals(PropertyLocation.Search))
                    {
                        for (int a = 0; a < rDwCriterias.Count; ++a)
                        {
                            var dwCriteria = rDwCriterias[a];
                            // A throwaway conditional is built only to get the criterion in
                            // converted form; it is never added to Nodes, but it still takes a
                            // node key and rewrites criteria.Value through ReplaceNotations.
                            var dwNodeCondition = CreateConditionalNode(dwCriteria, dw.Name).Conditions[0];
                            if (nodeCondition.ID.Equals(dwNodeCondition.ID))
                            {
                                // Same field, operator and value: the node already tests this
                                // criterion, so it is recorded as covered.
                                if (nodeCondition.Conditional.Equals(dwNodeCondition.Conditional) &&
                                    nodeCondition.Value.Equals(dwNodeCondition.Value))
                                {
                                    isEqualCondition = true;
                                    EqualConditionCriterias.Add(dwCriteria);
                                    continue;
                                }
                            }

                            // Different tests on the same field are checked for overlap, only for
                            // fields that are neither Date nor MultiValue: isNotEqualCondition
                            // means both tests cannot hold at once, isEqualCondition means they
                            // can hold together.
                            if (nodeCondition.ID.Equals(dwNodeCondition.ID))
                            {
                                var field = _db.GetField(nodeCondition.ID);
                                if (field.Type != (int)FieldType.Date && field.Type != (int)FieldType.MultiValue)
                                {
                                    // Two IsEqualTo tests on one field with different values
                                    // exclude each other.
                                    if (nodeCondition.Conditional.Equals(Comparator.IsEqualTo) &&
                                        dwNodeCondition.Conditional.Equals(Comparator.IsEqualTo))
                                    {
                                        isNotEqualCondition = true;
                                    }
                                    else if ((nodeCondition.Conditional.Equals(Comparator.IsNotEqualTo) &&
                                              dwNodeCondition.Conditional.Equals(Comparator.IsEqualTo)) ||
                                             (nodeCondition.Conditional.Equals(Comparator.IsEqualTo) &&
                                              dwNodeCondition.Conditional.Equals(Comparator.IsNotEqualTo)))
                                    {
                                        // IsEqualTo and IsNotEqualTo on the same value are
                                        // opposites.
                                        if (nodeCondition.Value.Equals(dwNodeCondition.Value))
                                        {
                                            isNotEqualCondition = true;
                                        }
                                    }
                                    else if ((nodeCondition.Conditional.Equals(Comparator.Contains) &&
                                              dwNodeCondition.Conditional.Equals(Comparator.IsEqualTo)) ||
                                             (nodeCondition.Conditional.Equals(Comparator.IsEqualTo) &&
                                              dwNodeCondition.Conditional.Equals(Comparator.Contains)))
                                    {
                                        // Contains and IsEqualTo with the same value can both
                                        // hold.
                                        if (nodeCondition.Value.Equals(dwNodeCondition.Value))
                                        {
                                            isEqualCondition = true;
                                        }
                                    }
                                    else if (nodeCondition.Conditional.Equals(Comparator.DoesNotExist) ||
                                             dwNodeCondition.Conditional.Equals(Comparator.DoesNotExist))
                                    {
                                        // nc is the test that is not DoesNotExist. An empty
                                        // IsEqualTo agrees with DoesNotExist; a non-empty
                                        // IsEqualTo, an empty IsNotEqualTo or Exists contradict
                                        // it.
                                        var nc = (nodeCondition.Conditional.Equals(Comparator.DoesNotExist)) ? dwNodeCondition : nodeCondition;
                                        switch (nc.Conditional)
                                        {
                                            case Comparator.IsEqualTo:
                                                if (string.IsNullOrEmpty(nc.Value))
                                                {
                                                    isEqualCondition = true;
                                                }
                                                else
                                                {
                                                    isNotEqualCondition = true;
                                                }
                                                break;
                                            case Comparator.IsNotEqualTo:
                                                if (string.IsNullOrEmpty(nc.Value))
                                                {
                                                    isNotEqualCondition = true;
                                                }
                                                break;
                                            case Comparator.Exists:
                                                isNotEqualCondition = true;
                                                break;
                                        }
                                    }
                                    else if (nodeCondition.Conditional.Equals(Comparator.Exists) ||
                                             dwNodeCondition.Conditional.Equals(Comparator.Exists))
                                    {
                                        // nc is the test that is not Exists. A non-empty IsEqualTo
                                        // or an empty IsNotEqualTo agree with Exists; an empty
                                        // IsEqualTo contradicts it.
                                        var nc = (nodeCondition.Conditional.Equals(Comparator.Exists))
                                            ? dwNodeCondition
                                            : nodeCondition;
                                        switch (nc.Conditional)
                                        {
                                            case Comparator.IsEqualTo:
                                                if (string.IsNullOrEmpty(nc.Value))
                                                {
                                                    isNotEqualCondition = true;
                                                }
                                                else
                                                {
                                                    isEqualCondition = true;
                                                }
                                                break;
                                            case Comparator.IsNotEqualTo:
                                                if (string.IsNullOrEmpty(nc.Value))
                                                {
                                                    isEqualCondition = true;
                                                }
                                                break;
                                        }
                                    }
                                }
                            }
                        }
                    }
                    /*NODE CONDITION CHECKING END*/
                    if (isNotEqualCondition)
                    {
                        // A contradiction takes priority: the workflow can only match on the false
                        // side, so it continues down the false edge or, if that side is empty,
                        // builds its nodes there.
                        if (rHeadNode.FalseEdge == null)
                        {
                            CreateUserActionNodes(rDwCriterias, rHeadNode, false);
                        }
                        else
                        {
                            var pNode = (Conditional)GAWorkflow.Nodes[rHeadNode.FalseEdge];
                            CascadeCondition(pNode, rDwCriterias);
                        }
                    }
                    else if (isEqualCondition)
                    {
                        // A single criterion already tested by this node, with no check points,
                        // needs no new nodes: this node itself becomes one of the workflow's end
                        // points.
                        if (EqualConditionCriterias.Count > 0 && rDwCriterias.Count == 1 &&
                            !dw.HasCheckCriteria)
                        {
                            AddToDwToConnect(dw.ID, rHeadNode);
                        }
                        else
                        {
                            // Otherwise the workflow follows the true side, building its nodes
                            // there when it is empty.
                            if (rHeadNode.TrueEdge == null)
                            {
                                CreateUserActionNodes(rDwCriterias, rHeadNode);
                            }
                            else
                            {
                                if (EqualConditionCriterias.Count > 0)
                                {
                                    rDwCriterias = new List<Ixretix.Objects.WorkflowCriteria>(rDwCriterias);
                                    foreach (var c in EqualConditionCriterias)
                                    {
                                        // Criteria already covered by this node are removed from
                                        // a copy of the list, so nodes further down the true path do
                                        // not repeat them.
                                        rDwCriterias.Remove(c);
                                    }
                                }
                                var pNode = (Conditional)GAWorkflow.Nodes[rHeadNode.TrueEdge];
                                CascadeCondition(pNode, rDwCriterias);
                            }
                        }
                    }
                    else
                    {
                        // No overlap either way: the workflow may match on either side, so it is
                        // cascaded or built down the false edge and also down the true edge.
                        if (rHeadNode.FalseEdge != null)
                        {
                            var pNode = (Conditional)GAWorkflow.Nodes[rHeadNode.FalseEdge];
                            CascadeCondition(pNode, rDwCriterias);
                        }
                        else
                        {
                            CreateUserActionNodes(rDwCriterias, rHeadNode, false);
                        }
                        if (rHeadNode.TrueEdge != null)
                        {
                            var pNode = (Conditional)GAWorkflow.Nodes[rHeadNode.TrueEdge];
                            CascadeCondition(pNode, rDwCriterias);
                        }
                        else
                        {
                            CreateUserActionNodes(rDwCriterias, rHeadNode);
                        }
                    }
                }
                // Builds a workflow's nodes below prevNode: the first node goes on the side given
                // by IsTrueNode, each later criterion and check point is chained on the true side,
                // and the last node is registered as an end point for the workflow.
                void CreateUserActionNodes(List<Ixretix.Objects.WorkflowCriteria> dwCriterias, Conditional prevNode,
                    bool IsTrueNode = true)
                {
                    Conditional firstCondition = null;
                    //Now creates all of the conditional nodes the Document Workflow shall have!
                    foreach (var extraCriteria in dwCriterias)
                    {
                        var dwConditionalNode = CreateConditionalNode(extraCriteria, dw.Name);
                        //The first condition is the one that retains the previous one.
                        if (firstCondition == null)
                        {
                            AddUserActionNode(prevNode, dwConditionalNode, IsTrueNode);
                            firstCondition = dwConditionalNode;
                        }
                        else
                        {
                            AddUserActionNode(prevNode, dwConditionalNode);
                        }
                        prevNode = dwConditionalNode;
                    }
                    // Check point conditionals follow the criteria; with no criteria the first
                    // check point takes the requested side.
                    if (dw.HasCheckCriteria && dw.CheckPoints.Count > 0)
                    {
                        foreach (var checkPoint in dw.CheckPoints)
                        {
                            var cpConditionalNode = CreateConditionalNode(checkPoint, dw.Name);
                            if (firstCondition == null)
                            {
                                AddUserActionNode(prevNode, cpConditionalNode, IsTrueNode);
                                firstCondition = cpConditionalNode;
                            }
                            else
                            {
                                AddUserActionNode(prevNode, cpConditionalNode);
                            }
                            prevNode = cpConditionalNode;
                        }
                    }
                    // If nothing was created, prevNode is still the node passed in, so that node
                    // is registered instead.
                    AddToDwToConnect(dw.ID, prevNode);
                }
                //Prepares the extra criterias into conditionals for the next document workflow to work with!
                CreateExtraCriteriasForMatchBaseFieldCheckPoint(dw);

                var conditionalNodes = new List<Conditional>();
                //Now creates all of the conditional nodes the Document Workflow shall have!
                foreach (var extraCriteria in dw.Criteria)
                {
                    var dwConditionalNode = CreateConditionalNode(extraCriteria, dw.Name);
                    conditionalNodes.Add(dwConditionalNode);
                }

                //Since the Logic Nodes have been created, cascade the logic through the conditional nodes!
                if (dw.Criteria.Count > 0)
                {
                    // Only workflows with criteria are cascaded, each starting from the first
                    // workflow's head.
                    CascadeCondition(firstHeadNode, dw.Criteria);
                }
            }
            /*NOW CONNECT ALL OF THE BOTTOM SCENARIOS TO A WAIT AND QUEUE NODE ALL THE WAY DOWN!!*/
            for (int i = 0; i < dws.Count; ++i)
            {
                var dw = dws[i];
                // Every end point registered for the workflow is followed down its true side until
                // a queue or an empty side is reached.
                var headNodeList = dwToConnect[dw.ID];
                for (int j = 0; j < headNodeList.Count; ++j)
                {
                    var headNode = headNodeList[j];
                    // A conditional on the true side was added by a later workflow's cascade; its
                    // open sides still mean this workflow matched, so they are connected too. The
                    // end point's own false side is not handled here.
                    if (headNode.TrueEdge != null)
                    {
                        var node = GAWorkflow.Nodes[headNode.TrueEdge];
                        if (int.Parse(node.Category).Equals((int) NodeCategory.Conditional))
                        {
                            ConnectOpenNodes((Conditional) node, dw);
                        }
                        else if (int.Parse(node.Category).Equals((int)NodeCategory.Queue))
                        {
                            ConnectQueue((Queue)node, dw);
                        }
                    }
                    else
                    {
                        // An empty true side gets a new queue with a wait node.
                        var queue = CreateQueue(headNode, true);
                        ConnectQueue(queue, dw);
                    }
                }
            }
            /*HELPER*/
            void ConnectOpenNodes(Conditional headNode, DocumentWorkflow dw)
            {
                // Descends conditionals on both sides below an end point: an existing queue gets
                // another queue action and an empty side gets a new queue.
                if (headNode.TrueEdge != null)
                {
                    var node = GAWorkflow.Nodes[headNode.TrueEdge];
                    if (int.Parse(node.Category).Equals((int)NodeCategory.Conditional))
                    {
                        ConnectOpenNodes((Conditional)node, dw);
                    }
                    else if (int.Parse(node.Category).Equals((int)NodeCategory.Queue))
                    {
                        ConnectQueue((Queue)node, dw);
                    }
                }
                else
                {
                    var queue = CreateQueue(headNode, true);
                    ConnectQueue(queue, dw);
                }

                // Unlike the top-level loop, the false side is connected here, because below an
                // end point a failed later test still leaves this workflow matched.
                if (headNode.FalseEdge != null)
                {
                    var node = GAWorkflow.Nodes[headNode.FalseEdge];
                    if (int.Parse(node.Category).Equals((int)NodeCategory.Conditional))
                    {
                        ConnectOpenNodes((Conditional)node, dw);
                        return;
                    }
                    if (int.Parse(node.Category).Equals((int) NodeCategory.Queue))
                    {
                        ConnectQueue((Queue)node, dw);
                        return;
                    }
                }
                else
                {
                    var queue = CreateQueue(headNode, false);
                    ConnectQueue(queue, dw);
                }
            }
            // Adds a queue on the chosen side of headNode and a wait node after it whose Group is
            // the queue key, and returns the queue so queue actions can be added.
            Queue CreateQueue(Conditional headNode, bool isTrueNode)
            {
                var queueNode = CreateQueueNode();
                AddNode(null, queueNode);
                MapConditionNode(headNode, queueNode, isTrueNode);
                var waitNode = CreateWaitNode(queueNode.Key);
                AddNode(queueNode, waitNode);
                return queueNode;
            }
            // Adds one queue action leading to the workflow's action head from _activityNodes. Its
            // key is queue key + "UA" + action head key, e.g. "-40UA-3", so one workflow can be
            // connected to a given queue once, since Nodes.Add throws on a repeated key.
            void ConnectQueue(Queue queueNode, DocumentWorkflow dw)
            {
                var actionNodes = _activityNodes[dw.ID];
                var queueActionNode = CreateQueueAction(queueNode.Key, actionNodes.Key, dw);
                AddNode(queueNode, queueActionNode);
                // The edge to the action head is added here because AddNode only linked the queue
                // to the queue action.
                queueActionNode.AddEdge(new WorkflowEdge(actionNodes.Key, actionNodes.Category));
            }
            /*Nested HELPER METHODS*/
            Conditional CreateFirstUserActionNodes(DocumentWorkflow dw)
            {
                // Builds the first sorted workflow's chain and returns its first node, the root
                // every later workflow cascades from; prevDWConditional tracks the chain's last
                // node.
                Conditional prevDWConditional = null;
                Conditional firstDWConditional = null;
                /*IMPORTANT*/
                CreateExtraCriteriasForMatchBaseFieldCheckPoint(dw);

                //Now creates all of the conditional nodes the Document Workflow shall have!
                foreach (var extraCriteria in dw.Criteria)
                {
                    var dwConditionalNode = CreateConditionalNode(extraCriteria, dw.Name);
                    //The first condition is the one that retains the previous one.
                    if (prevDWConditional == null)
                    {
                        // The head hangs from previousNode, the initiator, or null when a system
                        // branch exists.
                        AddNode(previousNode, dwConditionalNode);
                        // System branch leftovers feed into this head: the action tail by a plain
                        // edge, each conditional by its false edge.
                        if (previousConditionalNodes != null && previousConditionalNodes.Count > 0)
                        {
                            var firstCondiNode = previousConditionalNodes.Find(x => !int.Parse(x.Category).Equals((int)NodeCategory.Conditional));
                            if (firstCondiNode != null)
                            {
                                var edge = new WorkflowEdge(dwConditionalNode.Key, dwConditionalNode.Category);
                                firstCondiNode.Edges.Add(edge);
                                previousConditionalNodes.Remove(firstCondiNode);
                            }
                            foreach (Conditional prevCond in previousConditionalNodes)
                            {
                                MapConditionNode(prevCond, dwConditionalNode, false);
                            }
                        }
                        firstDWConditional = dwConditionalNode;
                    }
                    else
                    {
                        // Later criteria are chained on the true side.
                        AddUserActionNode(prevDWConditional, dwConditionalNode);
                    }
                    prevDWConditional = dwConditionalNode;
                }
                if (dw.HasCheckCriteria && dw.CheckPoints.Count > 0)
                {
                    foreach (var cp in dw.CheckPoints)
                    {
                        var cpConditionalNode = CreateConditionalNode(cp, dw.Name);
                        if (prevDWConditional == null)
                        {
                            // A workflow with no criteria starts at its first check point, which
                            // becomes the false target of the system leftovers or hangs from
                            // previousNode.
                            if (previousConditionalNodes != null && previousConditionalNodes.Count > 0)
                            {
                                AddNode(null, cpConditionalNode);
                                foreach (Conditional prevCond in previousConditionalNodes)
                                {
                                    MapConditionNode(prevCond, cpConditionalNode, false);
                                }
                            }
                            else
                            {
                                AddNode(previousNode, cpConditionalNode);
                            }
                            firstDWConditional = cpConditionalNode;
                        }
                        else
                        {
                            AddUserActionNode(prevDWConditional, cpConditionalNode);
                        }
                        prevDWConditional = cpConditionalNode;
                    }
                }
                // The chain's last node is the workflow's first end point.
                AddToDwToConnect(dw.ID, prevDWConditional);
                return firstDWConditional;
            }
            /*HELPER*/
            /*Needs to keep check if the head node already has a condition!!! Since previously came before
             * and was already added, but this one is a repeated condition with values that make it seem like
             * it is its own condition while it isn't.*/
            void AddUserActionNode(Conditional head, Conditional conditional, bool IsTrue = true)
            {
                // Leaves the graph unchanged when the chosen side of head is already taken, so an
                // existing path is not overwritten.
                if ((IsTrue && head.TrueEdge != null) || (!IsTrue && head.FalseEdge != null)) return;
                AddNode(null, conditional);
                MapConditionNode(head, conditional, IsTrue);
            }

            // Records an end point for a workflow, never listing the same node twice for one
            // workflow.
            void AddToDwToConnect(int dwId, Conditional headNode)
            {
                if (!dwToConnect.ContainsKey(dwId))
                {
                    dwToConnect.Add(dwId, new List<Conditional>());
                }
                if (!dwToConnect[dwId].Contains(headNode))
                {
                    dwToConnect[dwId].Add(headNode);
                }
            }
        }

        /// <summary>
        /// Returns check point workflows, then other workflows with more than one criterion, then
        /// the rest, which are read through their first criterion. The first sort orders by
        /// criterion count, so within the first two groups workflows with fewer criteria come
        /// first.
        /// </summary>
        private List<DocumentWorkflow> SortUserActions(List<DocumentWorkflow> dws)
        {
            var checkPointWorkflows = new List<DocumentWorkflow>();
            //Move Document Workflows with Check Points to the front!
            dws.Sort((dw1, dw2) => dw1.Criteria.Count.CompareTo(dw2.Criteria.Count));
            var multiCriteriaWorkflows = new List<DocumentWorkflow>();
            for (int i = 0; i < dws.Count; ++i)
            {
                var dw = dws[i];
                if (dw.HasCheckCriteria)
                {
                    checkPointWorkflows.Add(dw);
                    // Removing at i shifts the list, so i is stepped back to look at the same
                    // position again.
                    dws.RemoveAt(i);
                    i--;
                }
                else
                {
                    if (dw.Criteria.Count > 1)
                    {
                        multiCriteriaWorkflows.Add(dw);
                        dws.RemoveAt(i);
                        i--;
                    }
                }
            }
            //Need to sort alphabetically
            dws.Sort((dw1, dw2) => dw1.Criteria[0].Value.CompareTo(dw2.Criteria[0].Value));
            //Then sort by comparator
            dws.Sort((dw1, dw2) =>
            {
                var condition1 = dw1.Criteria[0].Operator;
                var condition2 = dw2.Criteria[0].Operator;

                if (condition1.Equals(Comparator.IsNotEqualTo))
                {
                    return -1;
                }
                if (condition2.Equals(Comparator.IsNotEqualTo))
                {
                    return 1;
                }
                if (condition1.Equals(Comparator.Exists) || condition2.Equals(Comparator.DoesNotExist))
                {
                    return -1;
                }
                if (condition2.Equals(Comparator.Exists) || condition1.Equals(Comparator.DoesNotExist))
                {
                    return 1;
                }
                if (condition1.Equals(Comparator.Contains))
                {
                    return -1;
                }
                if (condition2.Equals(Comparator.Contains))
                {
                    return 1;
                }
                return condition2.CompareTo(condition2);
            });
            //Finally, group by field checks at the top!
            dws.Sort((dw1, dw2) =>
            {
                // Single-criterion workflows are ordered by their criterion's field ID, so
                // workflows testing the same field sit next to each other.
                return dw1.Criteria[0].FieldID.CompareTo(dw2.Criteria[0].FieldID);
            });

            return checkPointWorkflows.Concat(multiCriteriaWorkflows).Concat(dws).ToList();
        }

        /// <summary>
        /// Inserts all of the neccessary action nodes from the Document Workflow.
        /// </summary>
        /// <param name="dw">The Document Workflow object to be passed.</param>
        /// <param name="previousNode">The previous Document Workflow's action node. Should be null for the first in the series.</param>
        /// <returns>Returns the head and tail node of the Action Nodes</returns>
        private KeyValuePair<WorkflowNode, WorkflowNode> AddActionNodes(DocumentWorkflow dw, WorkflowNode previousNode = null)
        {
            // Chains the workflow's actions in a fixed order, set fields, email, move, CSV export,
            // each node linked from the one before through AddNode's return value; head is the
            // first node added. Example: two set fields and an email give SetField -> SetField ->
            // Email, with the first SetField as head and the Email as tail.
            WorkflowNode head = null;
            #region SETFIELD NODE
            if (dw.UsedSetFields && dw.SetFields.Count > 0)
            {
                foreach (var field in dw.SetFields)
                {
                    previousNode = AddNode(previousNode, CreateSetFieldNode(field, dw.Name));
                    if (head == null)
                    {
                        head = previousNode;
                    }
                }
            }
            #endregion

            #region EMAIL NODE
            if (dw.UsedNotifyUsers)
            {
                previousNode = AddNode(previousNode, CreateEmailNode(dw));
                if (head == null)
                {
                    head = previousNode;
                }
            }
            #endregion

            #region MOVE NODE
            if (dw.UsedMoveToFolder)
            {
                previousNode = AddNode(previousNode, CreateMoveNode(dw.MoveToFolderName, dw.MoveToFolderID, dw.Name));
                if (head == null)
                {
                    head = previousNode;
                }
            }
            #endregion

            #region CSV NODE
            if (dw.UsedCSVExport)
            {
                if (!(dw.Options & Constants.OPTION_QUICKBOOKS_EXPORT).Equals(Constants.OPTION_QUICKBOOKS_EXPORT)) //This flag is for XREF, since in GA there is no way to export to XREF, don't add the node for it.
                {
                    previousNode = AddNode(previousNode, CreateExportDataNode(dw.CSVExportPath, dw.Options, dw.Name));
                    if (head == null)
                    {
                        head = previousNode;
                    }
                }
            }
            #endregion

            // With no actions, head falls back to previousNode, which is null by default, so both
            // ends of the pair are null.
            if (head == null)
            {
                head = previousNode;
            }
            // Key is the head of the chain, Value is its tail.
            return new KeyValuePair<WorkflowNode, WorkflowNode>(head, previousNode);
        }

        #endregion

        #region Helper Methods

        /// <summary>
        /// Helper method to add a node to the _GA Action_ Workflow.
        /// </summary>
        /// <param name="previousNode">Previous Node. If null the node is not connected to the previous</param>
        /// <param name="currentNode">Node to add to Workflow.</param>
        /// <returns>The current node</returns>
        private WorkflowNode AddNode(WorkflowNode previousNode, WorkflowNode currentNode)
        {
            // The edge carries the target's key and category.
            if (previousNode != null)
            {
                var edge = new WorkflowEdge(currentNode.Key, currentNode.Category);
                previousNode.AddEdge(edge);
            }
            // Dictionary.Add throws ArgumentException if the key is already present, so every node
            // key must be unique.
            GAWorkflow.Nodes.Add(currentNode.Key, currentNode);
            return currentNode;
        }

        /// <summary>
        /// Helper method to map to conditional blocks
        /// </summary>
        /// <param name="conditionNode">The conditional node to modify.</param>
        /// <param name="nextNode">The node that will be added to conditional node edges and mapped as TrueEdge or FalseEdge</param>
        /// <param name="IsTrueEdge">Set to true if this TrueEdge</param>
        private void MapConditionNode(Conditional conditionNode, WorkflowNode nextNode, bool IsTrueEdge = true)
        {
            // The edge is added to the node's edge list, and TrueEdge or FalseEdge records by key
            // which side it is.
            var edge = new WorkflowEdge(nextNode.Key, nextNode.Category);
            conditionNode.AddEdge(edge);
            if (IsTrueEdge)
            {
                conditionNode.TrueEdge = nextNode.Key;
            }
            else
            {
                conditionNode.FalseEdge = nextNode.Key;
            }
        }

        /// <summary>
        /// Traverses all the nodes to look for other condition nodes that are missing their true/false edges.
        /// It then adds and end node to them.
        /// </summary>
        private void CleanUpConditionalNodes()
        {
            // A copy of the values is taken because End nodes are added to Nodes inside the loop,
            // and changing a Dictionary while enumerating it throws InvalidOperationException. New
            // End nodes are not conditionals, so leaving them out of the copy loses nothing.
            var values = GAWorkflow.Nodes.Values.ToArray();
            for (int j = 0; j < values.Length; ++j)
            {
                var node = values[j];
                // Category holds the numeric NodeCategory as a string, so it is parsed to find
                // conditionals.
                if (int.Parse(node.Category).Equals((int) NodeCategory.Conditional))
                {
                    var condition = (Conditional) node;
                    //As a safeguard, in the event that the condition doesn't have a True Edge! End it.
                    if (condition.TrueEdge == null)
                    {
                        var endNode = CreateEndNode();
                        AddNode(null, endNode);
                        MapConditionNode(condition, endNode, true);

                    }
                    //As a safeguard, in the event that the condition doesn't have a False Edge! End it.
                    if (condition.FalseEdge == null)
                    {
                        var endNode = CreateEndNode();
                        AddNode(null, endNode);
                        MapConditionNode(condition, endNode, false);
                    }
                }
            }
        }

        #endregion
    }
}

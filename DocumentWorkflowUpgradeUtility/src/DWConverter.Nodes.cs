using System;
using System.Text.RegularExpressions;
using Ixretix.Objects;
using Ixretix.Workflows.Objects.Graph;
using Ixretix.Workflows.Objects.Nodes;
using Ixretix.Workflows.Objects.Properties;
using DocumentWorkflow = DocumentWorkflowUpgradeUtility.DWObjects.DocumentWorkflow;
using DWCheckPoint = DocumentWorkflowUpgradeUtility.DWObjects.DWCheckPoint;
using DWField = DocumentWorkflowUpgradeUtility.DWObjects.DWField;

namespace DocumentWorkflowUpgradeUtility
{
    partial class DWConverter
    {
        /// <summary>
        /// Creates an Initiator Node for the Workflow based on the first search for all the Document Workflows.
        /// </summary>
        /// <param name="searchId">The Search Id to want this Initiator Node to work with. Based on the Work XChange criteria.</param>
        /// <returns></returns>
        private Initiator CreateInitiatorNode(int searchId)
        {
            // The DateTime.Now timestamp makes this description different on every run.
            Initiator initiator = new Initiator(GetNewNodeKey())
            {
                Category = ((int)NodeCategory.Initiator).ToString(),
                Text = "Initiator",
                Description = $"Created by Work XChange Upgrade Utility on {DateTime.Now} | Archive Id: {_archive.Id} | Work XChange Ids: ",
                Title = "Initiate Workflow for " + _archive.Name,
                Frequency = 1,
                ID = searchId
            };
            return initiator;
        }

        /// <summary>
        /// Converts a Document Workflow SetField to the G.A. SetField Action Node.
        /// </summary>
        /// <param name="field">Document Workflow field to be converted</param>
        /// <returns></returns>
        private SetField CreateSetFieldNode(DWField field, string workflowName)
        {
            var dbField = _db.GetField(field.ID);
            SetField setField = new SetField(GetNewNodeKey())
            {
                Category = ((int) NodeCategory.SetField).ToString(),
                Text = "Set Field",
                Description = $"Converted from WorkXChange: {workflowName} | Set Field: {dbField.Name} | Field ID: {field.ID}",
                Title = workflowName + " | Set Field: " + dbField.Name,
                ID = field.ID,
                NewValue = field.Value
            };
            if (field.Value != null)
            {
                setField.NewValue = ReplaceNotations(field.ID, setField.NewValue);
            }
            setField.Operations = new System.Collections.Generic.List<SetFieldOperation> { new SetFieldOperation { FieldId = field.ID, Type = SetFieldOperationType.Set, Value = setField.NewValue } };
            return setField;
        }

        /// <summary>
        /// Converts a Document Workflow Email to the Send Email Action Node based on the provided options.
        /// </summary>
        /// <param name="dw">The Document Workflow to be converted.</param>
        /// <returns></returns>
        private Email CreateEmailNode(DocumentWorkflow dw)
        {
            #region HELPERS
            string GetBody(string body)
            {
                // The pattern is used with Regex.Split and joined back, so each matching link is
                // replaced by the document link token.
                var linkPattern = "http[^~!@#$%^&*()=+_\\[\\]{}\\\\|;'\",<>?]*\\/index.html#\\/direct\\?db=#DbID#&amp;a=#ArchiveID#&amp;d=#DocID#";
                body = string.Join("{DOCUMENTLINK}", Regex.Split(body, linkPattern)); //Replace all links with the document link!
                //PATTERN: '#COLUMN_NAME#' 
                var pattern = @"#([\{\}\(\)\[\]\'\`\!\^\+\=\;\""~a-zA-Z0-9 _-]*)#";
                var matches = Regex.Matches(body, pattern);
                foreach (Match match in matches)
                {
                    var name = match.Groups[1].Value.Trim();
                    if (!string.IsNullOrEmpty(name))
                    {
                        foreach (var field in _db.FieldList.Values)
                        {
                            if (field.Name.Replace(" ", string.Empty).Equals(name))
                            {
                                body = body.Replace(match.Value, "{f_" + field.Name + "}");
                                break;
                            }
                        }
                    }
                    else
                    {
                        // A match with an empty name, such as "##", stops all further
                        // replacements.
                        break;
                    }
                }
                return body;
            }
            string GetEmail(string notifyToEmail)
            {
                var pattern = @"^@Field(\d+)$";
                var match = Regex.Match(notifyToEmail, pattern);
                if (match.Success)
                {
                    var fieldId = int.Parse(match.Groups[1].Value);
                    //mustn't be zero!
                    if (fieldId > 0)
                    {
                        var fieldName = _db.GetField(fieldId).Name;
                        return "{f_" + fieldName + "}" ;
                    }
                }
                else
                {
                    return dw.NotifyTo.Email.Replace("\n", ", ");
                }
                // This is reached only for "@Field0"; the raw text is kept as it is.
                return notifyToEmail;
            }
            #endregion

            Email email = new Email(GetNewNodeKey())
            {
                Category = ((int)NodeCategory.Email).ToString(),
                Text = "Email",
                Description = $"Converted from WorkXChange: {dw.Name} | Send Email",
                Title = dw.Name + " | Send Email",
                attachDocLink = (dw.Options & (int)Enums.EmailAttachments.AddDocument) == (int)Enums.EmailAttachments.AddDocument,
                Body = GetBody(dw.NotifyBody),
                CC = "",
                convertToBW = (dw.Options & (int)Enums.EmailAttachments.ConvertToBlackAndWhite) == (int)Enums.EmailAttachments.ConvertToBlackAndWhite,
                From = dw.NotifyFrom,
                Subject = dw.NotifySubject,
                To = GetEmail(dw.NotifyTo.Email),
                withAnnotations = (dw.Options & (int)Enums.EmailAttachments.WithAnnotations) == (int)Enums.EmailAttachments.WithAnnotations
            };
            return email;
        }
        /// <summary>
        /// Converts a Document Workflow MoveToFolder to the Move Action Node.
        /// </summary>
        /// <param name="moveToArchiveName">The Move to folder</param>
        /// <param name="moveToArchId"></param>
        /// <param name="workflowName"></param>
        /// <returns></returns>
        private Move CreateMoveNode(string moveToArchiveName, int moveToArchId, string workflowName)
        {
            Move move = new Move(GetNewNodeKey())
            {
                Category = ((int) NodeCategory.Move).ToString(),
                Text = "Move",
                Description = $"Converted from WorkXChange: {workflowName} | Move To {moveToArchiveName} | Archive ID: {moveToArchId}",
                Title = GetUniqueNodeTitle(workflowName + " | Move To " + moveToArchiveName),
                ID = moveToArchId,
            };
            return move;
        }
        /// <summary>
        /// Converts a Document Workflow CSVExport to the ExportData Action Node.
        /// </summary>
        /// <param name="csvExportPath">Path to the exported CSV file.</param>
        /// <param name="options">Options for the export</param>
        /// <returns></returns>
        private ExportData CreateExportDataNode(string csvExportPath, int options, string workflowName)
        {
            // This node takes its key through an initializer rather than the constructor, and it
            // starts with an empty edge list.
            ExportData export = new ExportData
            {
                Key = GetNewNodeKey(),
                Category = ((int) NodeCategory.ExportData).ToString(),
                Text = "Export Data",
                Description = "Converted from WorkXChange: " + workflowName + " | CSV Export",
                Title = GetUniqueNodeTitle(workflowName + " | CSV Export"),
                DestinationType = DestinationTypes.File,
                ExportPath = csvExportPath,
                AppendExisting = (options & (int)Enums.ExportOptions.Append) == (int)Enums.ExportOptions.Append,
                IncludeHeaders = (options & (int)Enums.ExportOptions.IncludeHeaders) == (int)Enums.ExportOptions.IncludeHeaders,
                IncludeProperties = false,
                Edges = new System.Collections.Generic.List<WorkflowEdge>()
            };
            return export;
        }
        /// <summary>
        /// Creates a basic End node for the Workflow.
        /// </summary>
        /// <returns></returns>
        private End CreateEndNode()
        {
            End end = new End(GetNewNodeKey())
            {
                Category = ((int) NodeCategory.End).ToString(),
                Text = "End",
                Description = ""
            };
            return end;
        }
        /// <summary>
        /// Converts a Document Workflow Criteria to a Conditional Node.
        /// </summary>
        /// <param name="criteria"></param>
        /// <param name="workflowName"></param>
        /// <returns></returns>
        private Conditional CreateConditionalNode(Ixretix.Objects.WorkflowCriteria criteria, string workflowName)
        {
            /*ADDITIONAL @'s!*/
            if (criteria.Value != null)
            {
                // This rewrites the caller's criteria object in place, so repeated calls see an
                // already converted value.
                criteria.Value = ReplaceNotations(criteria.FieldID, criteria.Value);
            }
            Conditional conditional = new Conditional(GetNewNodeKey())
            {
                Category = ((int) NodeCategory.Conditional).ToString(),
                Text = "Condition",
                Description = $"Converted from WorkXChange: {workflowName} | Condition: {criteria.Id}",
                Title = GetUniqueNodeTitle(string.Format("{0} Condition: {1}", workflowName, criteria.Id)),
                Conditions = new System.Collections.Generic.List<Ixretix.Workflows.Objects.Nodes.Condition>
                {
                    new Ixretix.Workflows.Objects.Nodes.Condition()
                    {
                        Type = PropertyLocation.Document, //Always converted to the Document Property
                        ID = criteria.FieldID,
                        Conditional = (Comparator) criteria.Operator,
                        Criteria = new System.Collections.Generic.List<Ixretix.Workflows.Objects.Nodes.Criterion>(),
                        Value = criteria.Value
                    }
                }
            };
            return conditional;
        }
        /// <summary>
        /// Converts a Document Workflow CheckPoint to a Conditional Node.
        /// </summary>
        /// <param name="checkPoint"></param>
        /// <param name="workflowName"></param>
        /// <returns></returns>
        private Conditional CreateConditionalNode(DWCheckPoint checkPoint, string workflowName)
        {
            Conditional conditional = new Conditional(GetNewNodeKey())
            {
                Category = ((int)NodeCategory.Conditional).ToString(),
                Text = "Condition",
                Description = checkPoint.Description,
                Title = GetUniqueNodeTitle($"{workflowName} | Checkpoint: {checkPoint.Id}"),
                Conditions = new System.Collections.Generic.List<Ixretix.Workflows.Objects.Nodes.Condition>()
            };
            var cond = conditional.Conditions;
            //First add the neccesary searchdetail
            var searchDetails = new System.Collections.Generic.List<Ixretix.Objects.SearchDetail>();
            var criterias = new System.Collections.Generic.List<Criterion>();
            foreach (var criteria in checkPoint.Criteria)
            {
                var field = _db.GetField(criteria.FieldID);
                if (field.ID > 0)
                {
                    var searchDetail = new Ixretix.Objects.SearchDetail()
                    {
                        FID = field.ID,
                        Operator = (criteria.Operator.Equals((int)Comparator.MatchBaseField)) ? (int)Comparator.IsEqualTo : criteria.Operator
                    };
                    if (criteria.Operator.Equals((int)Comparator.DoesNotExist) || criteria.Operator.Equals((int)Comparator.Exists))
                    {
                        searchDetail.VAL = "ssIsNull";
                    }
                    else
                    {
                        searchDetail.Prompt = GetUniquePrompt(field.Name, 0, searchDetails);
                        searchDetail.VAL = "";
                    }
                    searchDetails.Add(searchDetail);
                }
                else
                {
                    throw new Exception($"Field not found {field.ID}");
                }
            }
            //Create the search
            var newSearchId = _db.CreateSearch(_db.FindUniqueSearchName($"GASearch {workflowName} | Checkpoint: {checkPoint.Id}", checkPoint.CheckArchiveID), _db.GetArchive(checkPoint.CheckArchiveID), searchDetails);
            var search = _db.GetSearch(newSearchId);
            //Add each criteria based on the search id's order of criteria
            foreach (var criteria in checkPoint.Criteria)
            {
                var field = _db.GetField(criteria.FieldID);
                var tempSearchDetail = new Ixretix.Objects.SearchDetail
                {
                    FID = field.ID,
                    Operator = (criteria.Operator.Equals((int)Comparator.MatchBaseField)) ? (int)Comparator.IsEqualTo : criteria.Operator
                };
                if (criteria.Operator.Equals((int)Comparator.DoesNotExist) || criteria.Operator.Equals((int)Comparator.Exists))
                {
                    tempSearchDetail.VAL = "ssIsNull";
                }
                else
                {
                    tempSearchDetail.Prompt = GetUniquePrompt(field.Name, 0, searchDetails);
                    tempSearchDetail.VAL = "";
                }
                // Details are matched back by field, operator and value, and each is removed after
                // use. Repeated identical criteria therefore take separate IDs in order; if there
                // is no match, the index is -1 and Detail[-1] throws.
                var index = search.Detail.FindIndex(x => x.FID == tempSearchDetail.FID && x.Operator == tempSearchDetail.Operator && x.VAL == tempSearchDetail.VAL);
                var ctn = new Criterion
                {
                    ID = search.Detail[index].ID
                };
                search.Detail.RemoveAt(index);

                /*SPECIAL CHECK*/
                if (criteria.Operator.Equals((int)Comparator.MatchBaseField))
                {
                    // For MatchBaseField, Value holds the other field's ID, which is turned into a
                    // field token.
                    var f = _db.GetField(int.Parse(criteria.Value));
                    ctn.Value = "{f_" + f.Name + "}";
                }
                else
                {
                    if (criteria.Value != null)
                    {
                        criteria.Value = ReplaceNotations(criteria.FieldID, criteria.Value);
                    }
                    ctn.Value = criteria.Value;
                }
                criterias.Add(ctn);
            }

            var condition = new Ixretix.Workflows.Objects.Nodes.Condition()
            {
                Type = PropertyLocation.Search,
                ID = newSearchId,
                Criteria = criterias,
                Value = ""
            };
            cond.Add(condition);
            return conditional;
        }
        /// <summary>
        /// Creates a Queue Node for the Workflow.
        /// </summary>
        /// <returns>Returns the newly created QueueNode</returns>
        private Ixretix.Workflows.Objects.Nodes.Queue CreateQueueNode()
        {
            Queue queue = new Queue(GetNewNodeKey())
            {
                Category = ((int) NodeCategory.Queue).ToString(),
                Text = "Queue",
                Title = GetUniqueNodeTitle("Queue for " + _archive.Name),
                Description = "",
                UsersAndGroups = _archiveSecurity
            };
            return queue;
        }
        /// <summary>
        /// Creates a Wait node for the Workflow and attaches it to the provided Queue.
        /// </summary>
        /// <param name="queueNodeKey">The queue node key to add to the Group property of the wait node.</param>
        /// <returns></returns>
        private Wait CreateWaitNode(string queueNodeKey)
        {
            Wait wait = new Wait(GetNewNodeKey())
            {
                Category = ((int) NodeCategory.Wait).ToString(),
                Text = "Wait",
                Title = GetUniqueNodeTitle("Wait for User Action " + queueNodeKey),
                Description = "",
                Duration = int.MaxValue,
                Group = queueNodeKey,
            };
            return wait;
        }
        /// <summary>
        /// Creates a QueueAction Node for the Workflow and connects it to the next node provided.
        /// </summary>
        /// <param name="queueNodeKey">The queue node key to add to the Group property.</param>
        /// <param name="nextNodeKey">The key for the node this QueueAction should direct to.</param>
        /// <param name="dw">The Document Workflow that has the informatin for the QueueAction.</param>
        /// <returns></returns>
        private QueueAction CreateQueueAction(string queueNodeKey, string nextNodeKey, DocumentWorkflow dw)
        {
            // The key joins the queue key and the target key with "UA", so each pair gets one
            // action key; a repeat would throw on AddNode.
            QueueAction action = new QueueAction(queueNodeKey + "UA" + nextNodeKey) //"UA" - User Action
            {
                Category = ((int) NodeCategory.QueueAction).ToString(),
                Title = dw.Name,
                Description = dw.Description,
                Type = ActionType.Basic,
                Group = ""
            };
            return action;
        }
    }
}

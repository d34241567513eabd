/*
 * Decides whether a document must stop at a validation node for a person to review, or can pass
 * straight along an edge. A resubmitted edge or a permitted pending user action is followed first.
 * Otherwise the first action flagged for confidence or data-type checks drives a test of every
 * property with a positive ID, including table cells and multi-value entries, against field
 * definitions fetched from the capture service. The first failing check, or the absence of such an
 * action, calls ReadyforValidation to set up notation users and Notation status, then hands off to
 * the base validation step. Any exception marks the process Error and is rethrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ixretix.Capture.Objects.Models;
using Ixretix.CaptureConnector;
using Ixretix.Objects;
using Ixretix.Workflows.Objects.Properties;
using Ixretix.Workflows.Logic;
using Ixretix.Workflows.Objects;
using Ixretix.Workflows.Objects.Graph;

namespace Ixretix.Workflows.Objects.Nodes
{
    public class InitValidation : Validation
    {
        public InitValidation(string Key) : base(Key) { }

        public override String Execute(ref ProcessContainer Processor)
        {
            try
            {
                // This runs before any branch is chosen, so a resubmit or a taken action also
                // restarts the clock; the value is stored in UTC.
                Processor.Process.WaitStart = DateTime.Now.ToUniversalTime(); //Resetting the time for the validation screen expiration
                CaptureApi api = new CaptureApi(System.Configuration.ConfigurationManager.AppSettings["CaptureApi"], Processor.ServiceName, Processor.Process.ThreadToken, Processor.UID);
                // A resubmit edge is followed once, because it is cleared before returning. When
                // InvalidFields reports a field and DataTypeValidation is on, the exception is
                // raised first, so ResubmitEdge stays set and the catch below marks the process
                // Error.
                if (!string.IsNullOrEmpty(Processor.Process.ResubmitEdge)) {
                    string changedField = FieldLogic.InvalidFields(Processor.ServiceName, Processor.Process, Processor.UID, this, true);
                    if (!string.IsNullOrEmpty(changedField)) if (this.DataTypeValidation) throw new Exception(changedField);
                    string edge = Processor.Process.ResubmitEdge;
                    Processor.Process.ResubmitEdge = "";
                    return edge;
                }
                if (Processor.Process.PendingAction != null)
                {
                    // A pending action only counts at the node it was recorded against; one made
                    // at another node falls through and is discarded at the reset below.
                    if (Processor.Process.PendingAction.CurrentNode == this.Key)
                    {
                        // User groups are fetched once and reused for every action's permission
                        // check.
                        var userGroups = api.Requests.Users.GetUserGroups(Processor.Process.PendingAction.User); //The Action has been performed
                        foreach (ValidationAction action in this.Actions)
                        {
                            // Actions are tried in their configured order. The first one whose
                            // name matches, whose edge is non-empty and for which the user has a
                            // positive permission level wins, and the pending action is left in
                            // place on that return.
                            var perms = SecurityLogic.GetPermissions(Processor.Process.PendingAction.User, userGroups, action.SecuredUsers, Processor.Process); //Determine if they have permission for the action chosen
                            if (perms > 0 && Processor.Process.PendingAction.ActionName == action.Name && !string.IsNullOrEmpty(action.Edge))
                            {

                                this.OnLogHistory(new AuditArgs(this.Title, this.Category, $"Pending Action Detected, {Processor.Process.PendingAction.User} has taken the {Processor.Process.PendingAction.ActionName} action", AuditType.WorkflowStatus, Processor.Process.ID, Processor.Process.Queue != null ? Processor.Process.Queue.Name : ""));
                                return action.Edge; //Moves to next step based on user action response.
                            }
                        }
                    }
                }
                
                // Reaching this point means no pending action was followed, so it is cleared and
                // can't be matched on a later run.
                Processor.Process.PendingAction = null;
                // Only the first action that has a confidence or data-type flag and an edge drives
                // the checks; if both flags are set, each value must pass both.
                ValidationAction Action = this.Actions.FirstOrDefault(x => (x.Confidence || x.DataType) && !string.IsNullOrEmpty(x.Edge));
                if (Action != null)
                {
                    // Properties with an ID of zero or less are never checked. The loop stops at
                    // the first failing value, so once validation is required the later properties
                    // are not examined.
                    foreach (Property Prop in Processor.Process.Properties.Where(x => x.ID > 0))
                    {
                        AdminField Field = new AdminField();
                        TableField SS = new TableField();
                        if (Prop.Type == PropertyType.Table)
                        {
                            // If the source type is neither Field nor Remote, SS stays a new,
                            // empty TableField.
                            if (Prop.SourceType == Property.PropertySourceType.Field) SS = api.Requests.Field.GetTableField(Prop.FieldID, 1);
                            else if (Prop.SourceType == Property.PropertySourceType.Remote) SS = api.Requests.SSAPI.GetTableField(Prop.PortalID, Prop.DBID, Prop.FieldID, Processor.Process.ThreadToken);
                            // A table with no captured columns is given an empty dictionary and
                            // always goes to validation, whatever the action's flags.
                            if (Prop.TableFields == null || Prop.TableFields.Count < 1)
                            {
                                Prop.TableFields = new Dictionary<int, List<FieldValue>>();
                                ReadyforValidation(Processor);
                                return base.Execute(ref Processor);
                            }
                            if (Prop.TableFields.Count > 0)
                            {
                                // The table is squared up before checking, and rows is the length
                                // of the longest column. Example: columns {1: three values, 2: one
                                // value} with definition fields 1, 2 and 3 give rows 3, add column
                                // 3 with three blank cells and pad column 2 with two blank cells.
                                int rows = Prop.TableFields.OrderByDescending(item => item.Value.Count).First().Value.Count;
                                foreach (int f in SS.Fields.Where(f => !Prop.TableFields.ContainsKey(f))) Prop.TableFields.Add(f, new List<FieldValue>()); //Add any missing columns
                                foreach (var column in Prop.TableFields) while (column.Value.Count() < rows) column.Value.Add(new FieldValue("", 0)); //Add any empty cells
                            }
                            foreach (var column in Prop.TableFields)
                            {
                                Field = (Prop.SourceType == Property.PropertySourceType.Field) ? api.Requests.Field.GetField(column.Key, 1) : api.Requests.SSAPI.GetField(Prop.PortalID, Prop.DBID, column.Key, Processor.Process.ThreadToken);
                                foreach (FieldValue value in column.Value)
                                {
                                    // Padding cells carry confidence 0, so any added cell fails a
                                    // confidence check whenever MinConfidence is above 0. It also
                                    // fails the data-type check when the column is required.
                                    if (Action.Confidence) //Table Confidence
                                    {
                                        if (value.Confidence < Action.MinConfidence)
                                        {
                                            ReadyforValidation(Processor);
                                            return base.Execute(ref Processor);
                                        }
                                    }
                                    if (Action.DataType) //Table Data Type
                                    {
                                        FieldList ValidList = null;
                                        // A valid-value list is loaded only for dropdowns whose
                                        // Primary is 0; otherwise ValidList is passed to
                                        // ValidField as null.
                                        if (Field.List.Type == "dropdown" && Field.List.Primary == 0) //Create a list we are only assigning the list object when necessary.
                                        {
                                            // The list comes from the portal service when a portal
                                            // and a positive list ID are set, and from the local
                                            // field store otherwise.
                                            if (Prop.PortalID != 0 && Field.List.ListId > 0)
                                            {
                                                ValidList = api.Requests.SSAPI.GetList(Prop.PortalID, Prop.DBID, Field.List.ListId, Processor.Process.ThreadToken);
                                            }  //Web Service Request for Portal DBID specified, AND on type Ondemand or lookup
                                            else
                                            {
                                                ValidList = api.Requests.Field.GetList(Field.List.ListId, 1);
                                            }
                                        }

                                        // ValidField signals a problem by returning a non-empty
                                        // string; a required column also fails on any blank cell.
                                        if (FieldLogic.ValidField("TableField Column", FieldLogic.StringType(Field.Type), value.Value, Field.Length, Field.Format, ValidList) != "" || (Field.Required && string.IsNullOrEmpty(value.Value)))
                                        {
                                            ReadyforValidation(Processor);
                                            return base.Execute(ref Processor);
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            if (Prop.SourceType == Property.PropertySourceType.Field) Field = api.Requests.Field.GetField(Prop.FieldID, 1);
                            else if (Prop.SourceType == Property.PropertySourceType.Remote) Field = api.Requests.SSAPI.GetField(Prop.PortalID, Prop.DBID, Prop.FieldID, Processor.Process.ThreadToken);
                            else Field.MultiValue = false;
                            if (Field.MultiValue) //MultiValue 
                            {
                                // A missing value list is replaced with one blank entry of
                                // confidence 0. A confidence check above 0 or a required field
                                // then sends the document to validation.
                                if (Prop.MValue == null) Prop.MValue = new List<FieldValue> { new FieldValue("", 0) };
                                foreach (FieldValue value in Prop.MValue)
                                {
                                    if (Action.Confidence) //Multi-Value Confidence
                                    {
                                        if (value.Confidence < Action.MinConfidence)
                                        {
                                            ReadyforValidation(Processor);
                                            return base.Execute(ref Processor);
                                        }
                                    }
                                    if (Action.DataType) //MultiValue Field Data Type
                                    {
                                        FieldList ValidList = null;
                                        if(Field.List.Type == "dropdown" && Field.List.Primary == 0)//Create a list we are only assigning the list object when necessary.
                                        {
                                            if (Prop.PortalID != 0 && Field.List.ListId > 0)
                                            {
                                                ValidList = api.Requests.SSAPI.GetList(Prop.PortalID, Prop.DBID, Field.List.ListId, Processor.Process.ThreadToken);
                                            }  //Web Service Request for Portal DBID specified, AND on type Ondemand or lookup
                                            else
                                            {
                                                ValidList = api.Requests.Field.GetList(Field.List.ListId, 1);
                                            }
                                        }

                                        // The required test looks at all entries, not just the
                                        // current one, so a single blank entry fails the property
                                        // on the first pass.
                                        if (FieldLogic.ValidField(Prop.Name, FieldLogic.StringType(Field.Type), value.Value, Field.Length, Field.Format, ValidList) != "" || (Field.Required && Prop.MValue.Any(x => string.IsNullOrEmpty(x.Value))))
                                        {
                                            ReadyforValidation(Processor);
                                            return base.Execute(ref Processor);
                                        }
                                    }
                                }
                            }
                            else
                            {
                                if (Action.Confidence) //Confidence
                                {
                                    // Single-valued properties are judged by the property's own
                                    // Confidence, not per value.
                                    if (Prop.Confidence < Action.MinConfidence)
                                    {
                                        ReadyforValidation(Processor);
                                        return base.Execute(ref Processor);
                                    }
                                }
                                if (Action.DataType) //Data Type
                                {
                                    FieldList ValidList = null;
                                    if (Field.List.Type == "dropdown" && Field.List.Primary == 0)//Create a list we are only assigning the list object when necessary.
                                    {
                                        if (Prop.PortalID != 0 && Field.List.ListId > 0)
                                        {
                                            ValidList = api.Requests.SSAPI.GetList(Prop.PortalID, Prop.DBID, Field.List.ListId, Processor.Process.ThreadToken);
                                        }  //Web Service Request for Portal DBID specified, AND on type Ondemand or lookup
                                        else
                                        {
                                            ValidList = api.Requests.Field.GetList(Field.List.ListId, 1);
                                        }
                                    }

                                    // Unlike the table and multi-value checks, this call names the
                                    // field by Field.Name and passes true as its final argument.
                                    if (FieldLogic.ValidField(Field.Name, FieldLogic.StringType(Field.Type), Prop.Value, Field.Length, Field.Format, ValidList, true) != "" || (Field.Required && string.IsNullOrEmpty(Prop.Value)))
                                    {
                                        ReadyforValidation(Processor);
                                        return base.Execute(ref Processor);
                                    }
                                }
                            }
                        }
                    }
                    // Reaching here means every checked value passed, so validation is skipped and
                    // the action's edge is returned.
                    this.OnLogHistory(new AuditArgs(this.Title, this.Category, $"System Action: Document validation not required", AuditType.WorkflowStatus, Processor.Process.ID, Processor.Process.Queue != null ? Processor.Process.Queue.Name : ""));
                    string edge = (Action.Edge = Action.Edge ?? string.Empty); //Incorrect edge loops
                    return edge;
                }
                else
                {
                    // Without an action that asks for confidence or data-type checks, every
                    // document goes to validation.
                    ReadyforValidation(Processor);
                }
                return base.Execute(ref Processor);
            }
            catch (Exception e)
            {
                // Any failure, including the resubmit error and errors from the base step, marks
                // the process Error before it is rethrown.
                Processor.Process.Status = DocumentStatus.Error;
                throw e;
            }
        }

        /// <summary>
        /// Builds the per-document notation user list from this node's secured users of type Field.
        /// Each name is resolved by ReplacementLogic against the process and added as a User with
        /// the same permissions, and secured users of other types are not copied. The list is
        /// replaced on every call, and then the status becomes Notation.
        /// </summary>
        public void ReadyforValidation(ProcessContainer Processor) //Assigns appropriate settings to the process before fully configuring for validation screen
        {
            Processor.Process.SecuredNotationUsers = new List<SecuredUser>();
            foreach(SecuredUser user in this.SecuredUsers) if(user.Type == UserOrGroupTypes.Field)
            {
                    string val = ReplacementLogic.Parse(user.Name, Processor);
                    Processor.Process.SecuredNotationUsers.Add(new SecuredUser(val, UserOrGroupTypes.User, user.Permissions));
            }
            Processor.Process.Status = DocumentStatus.Notation;
            this.OnLogHistory(new AuditArgs(this.Title, this.Category, $"Document is awaiting Validation", Processor.Process.Status, Processor.Process.ID, Processor.Process.Queue != null ? Processor.Process.Queue.Name : ""));
        }
    }
}

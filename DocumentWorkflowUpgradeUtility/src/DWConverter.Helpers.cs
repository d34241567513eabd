using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Ixretix.Objects;
using Ixretix.Workflows.Objects.Graph;
using Ixretix.Workflows.Objects.Nodes;
using DocumentWorkflow = DocumentWorkflowUpgradeUtility.DWObjects.DocumentWorkflow;

namespace DocumentWorkflowUpgradeUtility
{
    partial class DWConverter
    {
        /// <summary>
        /// Replaces WorkXChange notations with G.A. notations.
        /// </summary>
        /// <param name="fieldId"></param>
        /// <param name="value">The value with the notation.</param>
        /// <returns></returns>
        private string ReplaceNotations(int fieldId, string value)
        {
            var field = _db.GetField(fieldId);
            if (field.ID > 0)
            {
                // Only Date fields map @today and only Text fields map @username. These
                // replacements ignore case.
                if (field.Type.Equals((int)FieldType.Date) && value.ToUpper().Contains("@TODAY"))
                {
                    //The new notation is {TODAY}
                    value = Regex.Replace(value, "@today", "{TODAY}", RegexOptions.IgnoreCase);
                }
                else if (field.Type.Equals((int)FieldType.Text) && value.ToUpper().Contains("@USERNAME"))
                {
                    //The new notation is {LASTUSERMODIFIED}
                    value = Regex.Replace(value, "@username", "{LASTUSERMODIFIED}", RegexOptions.IgnoreCase);
                }
            }
            return value;
        }
        /// <summary>
        /// Gets a unique Title in the Workflow.
        /// </summary>
        /// <param name="title"></param>
        /// <param name="suffix"></param>
        /// <returns>Returns a unique title of the original with the suffixed number if a naming conflict occurs.</returns>
        private string GetUniqueNodeTitle(string title, int suffix = 0)
        {
            // This is recursive: when a title is taken, it tries "_1", "_2" and so on. Titles must
            // not be null, or Equals throws.
            string newTitle = (suffix > 0) ? title + "_" + suffix : title;
            foreach (var node in GAWorkflow.Nodes.Values)
            {
                if (node != null && node.Title.Equals(newTitle))
                {
                    newTitle = GetUniqueNodeTitle(title, suffix + 1);
                }
            }
            return newTitle;
        }

        private string GetUniquePrompt(string title, int suffix, List<Ixretix.Objects.SearchDetail> searchDetails)
        {
            // The returned prompt always ends with ":", which matches the prompts built in the
            // initiator search.
            string newTitle = (suffix > 0) ? title + "_" + suffix : title;
            newTitle += ":";
            foreach (var sD in searchDetails)
            {
                if (sD != null)
                {
                    if (sD.Prompt != null && sD.Prompt.Equals(newTitle))
                    {
                        newTitle = GetUniquePrompt(title, suffix + 1, searchDetails);
                    }
                }
            }
            return newTitle;
        }
        /// <summary>
        /// Since the new Graph stores the nodes in a dictionary, any unique int value will work perfectly.
        /// </summary>
        /// <returns></returns>
        private string GetNewNodeKey()
        {
            // This relies on _nodeKey always holding an int string; only this method changes it.
            var key = int.Parse(_nodeKey);
            key -= 1;
            _nodeKey = key.ToString();
            return _nodeKey;
        }
        /// <summary>
        /// The Document Workflow has a special criteria that only populates when there is at least 1 Check Point.
        /// The special criteria is a Match Base Field Criteria. Since that criteria is not available in G.A.,
        /// this method adds an Exists criteria for the matched field when the Document Workflow
        /// has no criteria on that field yet.
        /// </summary>
        /// <param name="dw">The <see cref="DocumentWorkflow"/> to fix.</param>
        private void CreateExtraCriteriasForMatchBaseFieldCheckPoint(DocumentWorkflow dw)
        {
            /*Resolve MatchBaseField issues here!*/
            if (dw.HasCheckCriteria && dw.CheckPoints.Count > 0)
            {
                foreach (var cp in dw.CheckPoints)
                {
                    foreach (var crit in cp.Criteria)
                    {
                        if (crit.Operator == (int) Comparator.MatchBaseField)
                        {
                            var fieldId = int.Parse(crit.Value);
                            // An Exists criterion is added only when the workflow has no criterion
                            // on that field yet. It reuses the checkpoint criterion's Id, and it
                            // changes dw.Criteria permanently, so later calls do not add it again.
                            if (dw.Criteria.FindIndex(x => x.FieldID == fieldId) == -1)
                            {
                                var c = new Ixretix.Objects.WorkflowCriteria()
                                {
                                    FieldID = fieldId,
                                    Id = crit.Id,
                                    Operator = (int) Comparator.Exists,
                                    Value = ""
                                };
                                dw.Criteria.Add(c);
                            }
                        }
                    }
                }
            }
        }
    }
}

/*
 * Filters an archive's workflows down to those whose stored criteria and checkpoints match a given
 * document, by reading definitions from SQL Server and building WHERE clauses from them at run
 * time. ArchiveWorkflows is the entry point and drives the whole sequence. It uses the helper
 * builders, which fetch criteria or checkpoint rows, turn each row into a SQL fragment and add
 * matching parameters to the caller's command. Every query shares the single oConn connection, so
 * OpenConnection must be called before ArchiveWorkflows and CloseConnection after it.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Collections.Generic;
using System.Linq;
using Ixretix.Objects;
using Ixretix.Objects.Enumerations;

namespace Ixretix.DataAccess
{
    public class Workflows
    {
        #region Properties
        /// <summary>
        /// The one connection used by every method here, including the helpers and the Fields
        /// instances they create. It is opened and closed only through OpenConnection and
        /// CloseConnection.
        /// </summary>
        SqlConnection oConn = new SqlConnection();

        /// <summary>
        /// Must be set before OpenConnection, which copies it onto oConn.
        /// </summary>
        public string DbConnectionString { get; set; }
        #endregion

        #region Connection Routines

        /// <summary>
        /// Call this before ArchiveWorkflows, which returns null when the connection is not open.
        /// </summary>
        public void OpenConnection()
        {
            // The connection string is assigned here rather than in the field initializer, so
            // DbConnectionString can be set after construction.
            oConn.ConnectionString = DbConnectionString;
            oConn.Open();
        }

        public void CloseConnection()
        {
            oConn.Close();
        }
        #endregion

        #region Retrieval Methods
        /// <summary>
        /// Returns null when oConn is not open, or when the archive's WFEnabled value is zero or
        /// missing. Otherwise it returns the archive's non-system workflows. When DocumentId is
        /// positive, the list is first cut to workflows whose criteria match that document, then to
        /// workflows whose checkpoints each find at least one document. When DocumentId is zero or
        /// negative, every non-system workflow is returned unfiltered.
        /// </summary>
        public List<Workflow> ArchiveWorkflows(int ArchiveId, int DocumentId)
        {
            List<Workflow> Workflows = new List<Workflow>();

            if (oConn.State == ConnectionState.Open)
            {
                // Check there are any embedded workflows for this archive first 
                SqlCommand oCmd = new SqlCommand();
                // ExecuteScalar returns null when no archive row has this IID, and
                // Convert.ToInt32(null) yields 0, so an unknown archive is treated like a disabled
                // one.
                oCmd.CommandText = "select WFEnabled from ssArchives where IID=@ArchiveId";
                oCmd.Parameters.Add(new SqlParameter("@ArchiveId", ArchiveId));
                oCmd.Connection = oConn;
                if (Convert.ToInt32(oCmd.ExecuteScalar()) == 0)
                    return null;
                else
                {
                    // The same command and its @ArchiveId parameter are reused, so only the
                    // command text changes.
                    oCmd.CommandText = "select IID, WFName, WFDescription from ssArchiveWorkflows where isSystemWorkflow=0 and ArchiveID=@ArchiveId";
                    // This reader must be closed, as it is further down, before the count commands
                    // run on the same connection.
                    SqlDataReader dr = oCmd.ExecuteReader();

                    while (dr.Read())
                    {
                        Workflow workflow = new Workflow();
                        // The column order of the select fixes these ordinals: 0 is IID, 1 is
                        // WFName and 2 is WFDescription.
                        workflow.Id = dr.GetInt32(0);
                        workflow.Name = dr.GetString(1);
                        workflow.Description = dr.GetString(2);

                        Workflows.Add(workflow);
                    }

                    dr.Close();

                    // The document-specific filtering below runs only for a positive DocumentId.
                    if (DocumentId > 0)
                    {
                        // One count command serves every workflow. Its parameters are cleared and
                        // rebuilt at the top of each pass, so values added by the clause builders
                        // never carry over into the next workflow.
                        SqlCommand oCmdCount = new SqlCommand();
                        oCmdCount.Connection = oConn;

                        // ToArray takes a snapshot, so Workflows.Remove can be called inside the
                        // loop without breaking the enumeration.
                        foreach (Workflow workflow in Workflows.ToArray())
                        {
                            oCmdCount.Parameters.Clear();
                            // @DocID and @ArchiveID are added before the builders run, because the
                            // multi-value clause embeds subqueries that refer to both names.
                            oCmdCount.Parameters.Add("@DocID", SqlDbType.Int).Value = DocumentId;
                            oCmdCount.Parameters.Add("@ArchiveID", SqlDbType.Int).Value = ArchiveId;


                            // Both builders add their own @fieldN parameters to oCmdCount by ref.
                            // Each returns an empty string when the workflow has no criteria of
                            // its kind.
                            string sCondition = BuildConditionFieldClause(ref oCmdCount, ArchiveId, workflow.Id);
                            string sConditionMV = BuildConditionMVFieldClause(ref oCmdCount, ArchiveId, workflow.Id);

                            int iCount = 0;
                            int iCountMV = 0;
                            int iTotalCount = 0;

                            // The case is chosen by which clauses are non-empty. With single-value
                            // criteria, the workflow counts only if ssFields has a matching row
                            // for this document, and also a matching ssMVFields row when
                            // multi-value criteria exist. For example, iCount 3 and iCountMV 2
                            // give a total of 5, but iCount 3 and iCountMV 0 give 0.
                            if (!string.IsNullOrEmpty(sCondition.Trim()))
                            {
                                // Get Workflow attached
                                sCondition = "select count(*) from ssFields where (" + sCondition + ") and DocID=@DocID and ArchiveID=@ArchiveID";

                                oCmdCount.CommandText = sCondition;
                                try
                                {
                                    // Any failure of the count query is swallowed and treated as
                                    // zero matches, which removes the workflow.
                                    iCount = Convert.ToInt32(oCmdCount.ExecuteScalar());

                                }
                                catch
                                {
                                    iCount = 0;
                                }
                                if (iCount > 0)
                                {

                                    if (!string.IsNullOrEmpty(sConditionMV.Trim()))
                                    {
                                        sConditionMV = "select count(*) from ssMVFields  where (" + sConditionMV + ") and DocID=@DocID and ArchiveID=@ArchiveID";
                                        oCmdCount.CommandText = sConditionMV;

                                        try
                                        {
                                            iCountMV = Convert.ToInt32(oCmdCount.ExecuteScalar());
                                        }
                                        catch
                                        {
                                            iCountMV = 0;
                                        }

                                        if (iCountMV > 0)
                                        {
                                            iTotalCount = (iCount + iCountMV);
                                        }
                                        else
                                        {
                                            iTotalCount = 0;
                                        }

                                    }
                                    else
                                    {
                                        iTotalCount = iCount;
                                    }
                                }
                                else
                                {
                                    iTotalCount = 0;
                                }
                            }
                            else if (!string.IsNullOrEmpty(sConditionMV.Trim()))
                            {
                                // Only multi-value criteria exist here, so the total is the
                                // ssMVFields count alone.
                                sConditionMV = "select count(*) from ssMVFields  where (" + sConditionMV + ") and DocID=@DocID and ArchiveID=@ArchiveID";
                                oCmdCount.CommandText = sConditionMV;
                                try
                                {
                                    iCountMV = Convert.ToInt32(oCmdCount.ExecuteScalar());
                                    iTotalCount = iCountMV;
                                }
                                catch
                                {
                                    // On failure iTotalCount keeps its initial 0, so the workflow
                                    // is removed.
                                    iCountMV = 0;
                                }

                            }
                            else
                            {
                                // Neither builder produced a clause here, so iCountMV is still 0.
                                // A workflow with no criteria of either kind therefore gets a
                                // total of 0 and is removed.
                                iTotalCount = iCountMV;
                            }

                            // List.Remove drops the first instance equal to this one. The snapshot
                            // in the loop header keeps iteration going.
                            if (iTotalCount < 1)
                                Workflows.Remove(workflow);
                        }

                        oCmdCount.Dispose();

                        // Get Workflows and check if CheckPoints
                        // resolve to true
                        SqlCommand oCmd1 = new SqlCommand();
                        oCmd1.Connection = oConn;
                        // A fresh command replaces the disposed one, so no parameters or text from
                        // the criteria stage remain.
                        oCmdCount = new SqlCommand();
                        oCmdCount.Connection = oConn;

                        List<int> WorkflowsWithCheckpoints = new List<int>();

                        // This stage sees only the workflows that survived the criteria filter,
                        // and again iterates a snapshot so removal is allowed.
                        foreach (Workflow workflow in Workflows.ToArray())
                        {
                            // The workflow id is joined into the text as a number. The reader
                            // returned below stays open while oCmdCount and GetWorkflowCheckpoint
                            // run other commands on oConn. SqlClient allows that only when the
                            // connection string enables multiple active result sets.
                            oCmd1.CommandText = "select IID, CheckArchiveID from ssWFCheckPoints where WorkflowID=" + workflow.Id;
                            dr = oCmd1.ExecuteReader();

                            while (dr.Read())
                            {
                                // these will match the ids from the Archive Fields Catalog table
                                int CheckID = dr.GetInt32(0);
                                int CheckArchiveID = dr.GetInt32(1);

                                // Parameters are rebuilt for every checkpoint row because each
                                // checkpoint may point at a different CheckArchiveID.
                                oCmdCount.Parameters.Clear();
                                oCmdCount.Parameters.Add("@DocID", SqlDbType.Int).Value = DocumentId;
                                oCmdCount.Parameters.Add("@CheckArchiveID", SqlDbType.Int).Value = CheckArchiveID;
                                // @BaseArchiveID and @DocID identify the document being tested.
                                // The multi-value checkpoint builder's operator-8 subqueries read
                                // them to compare against that document's own field values.
                                oCmdCount.Parameters.Add("@BaseArchiveID", SqlDbType.Int).Value = ArchiveId;

                                // The single-value builder writes ArchiveId and DocumentId into
                                // its operator-8 SQL as literals, while the multi-value builder
                                // uses @BaseArchiveID and @DocID.
                                string sCondition = BuildCheckpointFieldClause(ref oCmdCount, ArchiveId, workflow.Id, CheckArchiveID, CheckID, DocumentId);
                                string sConditionMV = BuildCheckpointMVFieldClause(ref oCmdCount, workflow.Id, CheckArchiveID, CheckID);

                                List<int> DocIDs = new List<int>();
                                List<int> DocIDsMv = new List<int>();

                                if (!string.IsNullOrEmpty(sCondition.Trim()))
                                {
                                    // Unlike the criteria counts, this query is not limited to the
                                    // current document. It lists every document in the
                                    // checkpoint's archive that satisfies the clause.
                                    sCondition = "select docId from ssFields where (" + sCondition + ") and ArchiveID=@CheckArchiveID";
                                    oCmdCount.CommandText = sCondition;
                                    SqlDataReader sqlDataReader = null;

                                    // Errors are swallowed, which leaves DocIDs empty, and the
                                    // finally block still closes the reader.
                                    try
                                    {
                                        sqlDataReader = oCmdCount.ExecuteReader();

                                        while (sqlDataReader.Read())
                                        {
                                            DocIDs.Add(sqlDataReader.GetInt32(0));
                                        }
                                    }
                                    catch
                                    {
                                    }
                                    finally
                                    {
                                        if (sqlDataReader != null)
                                        {
                                            sqlDataReader.Close();
                                        }
                                    }

                                    // match the doc ids to see
                                    if (DocIDs.Count > 0)
                                    {
                                        // The multi-value query runs only when the single-value
                                        // query found documents.
                                        if (!string.IsNullOrEmpty(sConditionMV.Trim()))
                                        {
                                            sConditionMV = "select docId from ssMVFields  where (" + sConditionMV + ") and ArchiveID=@CheckArchiveID";
                                            oCmdCount.CommandText = sConditionMV;

                                            try
                                            {
                                                sqlDataReader = oCmdCount.ExecuteReader();
                                                while (sqlDataReader.Read())
                                                {
                                                    DocIDsMv.Add(sqlDataReader.GetInt32(0));
                                                }
                                            }
                                            catch
                                            {
                                            }
                                            finally
                                            {
                                                if (sqlDataReader != null)
                                                {
                                                    sqlDataReader.Close();
                                                }
                                            }


                                        }
                                    }
                                }
                                else if (!string.IsNullOrEmpty(sConditionMV.Trim()))
                                {
                                    SqlDataReader sqlDataReader = null;
                                    sConditionMV = "select docId from ssMVFields  where (" + sConditionMV + ") and ArchiveID=@CheckArchiveID";

                                    oCmdCount.CommandText = sConditionMV;

                                    try
                                    {
                                        sqlDataReader = oCmdCount.ExecuteReader();
                                        while (sqlDataReader.Read())
                                        {
                                            DocIDsMv.Add(sqlDataReader.GetInt32(0));
                                        }
                                    }
                                    catch (Exception)
                                    {
                                    }
                                    finally
                                    {
                                        if (sqlDataReader != null)
                                        {
                                            sqlDataReader.Close();
                                        }
                                    }
                                }

                                // The results are combined into one candidate set. When both lists
                                // have entries, the intersection is kept, so {4, 7, 9} and {7, 9,
                                // 11} give {7, 9}. When only one list has entries, that list
                                // stands, so an empty multi-value result does not cancel a
                                // single-value match.
                                if (DocIDs.Count > 0)
                                {
                                    if (DocIDsMv.Count > 0)
                                    {
                                        DocIDs = DocIDs.Intersect(DocIDsMv).ToList();
                                    }

                                }
                                else
                                {
                                    if (DocIDsMv.Count > 0)
                                    {
                                        DocIDs = DocIDsMv.ToList();
                                    }
                                }

                                // Any one checkpoint that finds no documents removes the workflow.
                                // Later checkpoints of the same workflow still run, and removing
                                // an already removed item does nothing.
                                if (DocIDs.Count < 1)
                                    Workflows.Remove(workflow);
                            }

                            // The checkpoint reader is closed before the next workflow reuses dr
                            // and oCmd1.
                            dr.Close();
                        }

                        oCmdCount.Dispose();
                        oCmd1.Dispose();

                    }
                    // In the DocumentId <= 0 path this is the only disposal. In the filtered path
                    // the inner commands were disposed above.
                    oCmd.Dispose();
                    return Workflows;
                }
            }

            // Reached only when the connection was not open on entry.
            return null;
        }

        #endregion

        #region Helper Methods

        /// <summary>
        /// Loads a workflow's criteria for one class of field. MV true selects fields whose
        /// ssCatalog.properties has bit 32 set, and false selects the rest, so the single-value and
        /// multi-value builders each see a disjoint share of the same criteria rows.
        /// </summary>
        private List<WorkflowCriteria> GetWorkflowCriteria(int WorkflowID, bool MV)
        {
            SqlCommand oCmd = new SqlCommand();
            string VarMV = string.Empty;
            if (MV)
            {
                VarMV = "((fc.properties & 32) = 32)"; //Washes out denormilzed multi
            }
            else
            {
                VarMV = "((fc.properties & 32) <> 32)"; //Washes out denormilzed multi
            }


            // The bit test is put into the SQL text, while the workflow id goes in as a parameter.
            oCmd.CommandText = "select WorkflowID, FieldID, DataType, Operator, Value from sswfcriteria c join ssCatalog fc on FieldID = fc.IID where WorkflowID = @workflowid and " + VarMV;
            oCmd.Parameters.Add(new SqlParameter("@workflowid", WorkflowID));
            oCmd.Connection = oConn;

            // This runs on the shared connection. In ArchiveWorkflows it is reached only after the
            // workflow list reader has been closed.
            SqlDataReader dr = oCmd.ExecuteReader();

            List<WorkflowCriteria> criteria = new List<WorkflowCriteria>();

            while (dr.Read())
            {
                WorkflowCriteria criterion = new WorkflowCriteria();

                // Id receives the WorkflowID column, not a criterion key, so every criterion in
                // the list carries the same Id.
                criterion.Id = dr.GetInt32(0);
                criterion.FieldID = dr.GetInt32(1);
                criterion.DataType = dr.GetInt32(2);
                criterion.Operator = dr.GetInt32(3);
                // GetString requires Value to be non-null text. A null column value makes this
                // call throw.
                criterion.Value = dr.GetString(4);

                criteria.Add(criterion);
            }

            dr.Close();
            oCmd.Dispose();

            return criteria;
        }

        private string BuildConditionFieldClause(ref SqlCommand oCmd, int ArchiveID, int WorkflowID)
        {
            string s = string.Empty;
            List<Ixretix.Objects.WorkflowCriteria> WorkflowCriteria = GetWorkflowCriteria(WorkflowID, false); // Get Single-value criteria

            Documents ISDates = new Documents();

            // i is both the position suffix for parameter names and the marker for whether "and "
            // is needed. Every branch therefore increments it once per criterion.
            int i = 0;

            foreach (Ixretix.Objects.WorkflowCriteria AC in WorkflowCriteria)
            {
                if (i > 0)
                {
                    s += "and ";
                }

                // Date values go through FormatTODAY before any operator handling. This replaces
                // AC.Value on the freshly loaded object only.
                if (AC.DataType == (int)FolderFieldType.DateTime) //3 is a Date Data Type
                    AC.Value = ISDates.FormatTODAY(AC.Value);

                // The blank tests take no parameter. getOperator supplies "Is Null" or "Is Not
                // Null" directly after the column name.
                if (AC.Operator == (int)SearchOperator.IsBlank || AC.Operator == (int)SearchOperator.IsNotBlank) // Is Null || IsNot Null - less common variant, no parameter
                {
                    s += "Field" + AC.FieldID + " " + this.getOperator(AC.Operator) + " ";
                    i++;
                    continue;
                }

                if (AC.Operator == (int)SearchOperator.Like)
                {
                    s += "Field" + AC.FieldID + " " + this.getOperator(AC.Operator) + " ";
                    s += "@field" + AC.FieldID + i + " ";
                    // The value is wrapped in % on both sides, so Like matches it anywhere in the
                    // field.
                    oCmd.Parameters.Add(new SqlParameter("@field" + AC.FieldID + i, "%" + AC.Value + "%"));
                }
                else
                {
                    // For operator 1 on a date, CreateBetweenStatement's return value goes
                    // straight into the SQL text after the column name, with no parameter added.
                    if (AC.Operator == 1 && AC.DataType == (int)FolderFieldType.DateTime)//Between
                    {
                        AC.Value = ISDates.CreateBetweenStatement(AC.Value);//Check Value from Criteria
                        s += "(Field" + AC.FieldID + " " + AC.Value + ")";
                    }
                    else if (AC.Operator == 5) // doesn't equals
                    {

                        // For a date, "not" is placed before the text that CreateBetweenStatement
                        // returns.
                        if (AC.DataType == (int)FolderFieldType.DateTime) // date need different treatment for between
                        {
                            AC.Value = ISDates.CreateBetweenStatement(AC.Value);
                            s += "(Field" + AC.FieldID + " not " + AC.Value + ")";
                        }
                        else
                        {

                            // The "is null or" half is needed because in SQL a NULL column
                            // compared with <> yields unknown, not true. Without it, rows with no
                            // value would not count as "not equal".
                            s += "(Field" + AC.FieldID + " is null or Field" + AC.FieldID + " " + this.getOperator(AC.Operator) + " ";
                            s += "@field" + AC.FieldID + i + ") ";
                            oCmd.Parameters.Add(new SqlParameter("@field" + AC.FieldID + i, AC.Value));
                        }
                    }
                    else
                    {
                        // A copy is used so that only the parameter value changes. AC.Value itself
                        // stays as FormatTODAY left it.
                        string ACValue = AC.Value;
                        if (AC.DataType == (int)FolderFieldType.DateTime)
                        {
                            // For dates, BeginsWith (rendered as >=) takes the value through
                            // MinifyDate, and EndsWith (rendered as <=) through MaxifyDate.
                            if (AC.Operator == (int)SearchOperator.BeginsWith) //greater than equal
                            {
                                ACValue = ISDates.MinifyDate(AC.Value);
                            }
                            else if (AC.Operator == (int)SearchOperator.EndsWith) // lessthan eaqual
                            {
                                ACValue = ISDates.MaxifyDate(AC.Value);
                            }
                        }

                        s += "Field" + AC.FieldID + " " + this.getOperator(AC.Operator) + " ";
                        s += "@field" + AC.FieldID + i + " ";
                        oCmd.Parameters.Add(new SqlParameter("@field" + AC.FieldID + i, ACValue));
                    }
                }

                i++;

            }

            // An empty string means no single-value criteria, and ArchiveWorkflows reads it that
            // way.
            return s;
        }

        private string BuildConditionMVFieldClause(ref SqlCommand oCmd, int ArchiveID, int WorkflowID)
        {
            string s = string.Empty;

            List<Ixretix.Objects.WorkflowCriteria> WorkflowCriteria = GetWorkflowCriteria(WorkflowID, true); // Get MV criteria

            Documents ISDates = new Documents();

            int i = 0;

            foreach (Ixretix.Objects.WorkflowCriteria AC in WorkflowCriteria)
            {
                if (i > 0)
                {
                    s += "and ";
                }

                if (AC.DataType == (int)FolderFieldType.DateTime) //3 is a Date Data Type
                    AC.Value = ISDates.FormatTODAY(AC.Value);

                // Operator 5 and the two blank tests need whole-document logic, so they get
                // dedicated cases. Every other operator falls to the default case.
                switch (AC.Operator)
                {
                    case 5: // doesn't equals
                        if (AC.DataType == (int)FolderFieldType.DateTime) // date need different treatment for between
                        {
                            AC.Value = ISDates.CreateBetweenStatement(AC.Value);
                            // For dates, the subquery finds documents with a value in the range,
                            // and NOT IN then excludes them.
                            s += "(DocID not in (select docid from ssmvfields where Field" + AC.FieldID + " " + AC.Value + " and DocID=@DocID and ArchiveID=@ArchiveID)) ";
                        }
                        else
                        {
                            // Not-equal is written as "not in (rows equal to the value)". A
                            // document with several values is therefore excluded if any one of
                            // them equals the value.
                            s += "(DocID not in (select docid from ssmvfields where Field" + AC.FieldID + " =@field" + AC.FieldID + i + " and DocID=@DocID and ArchiveID=@ArchiveID)) ";
                        }
                        oCmd.Parameters.Add(new SqlParameter("@field" + AC.FieldID + i, AC.Value));
                        i++;
                        break;
                    // IsBlank passes only when the document has no non-null value for the field,
                    // and for Text also no non-empty value.
                    case (int)SearchOperator.IsBlank: //IsNull,
                        if (AC.DataType == (int)FolderFieldType.Text) // treat strings like empty strings
                        {
                            // For Text fields an empty string counts as blank, as well as NULL.
                            s += "(DocID not in (select docid from ssmvfields where (Field" + AC.FieldID + " is not null and Field" + AC.FieldID + " <> '') and DocID=@DocID and ArchiveID=@ArchiveID)) ";
                        }
                        else
                        {
                            s += "(DocID not in (select docid from ssmvfields where (Field" + AC.FieldID + " is not null) and DocID=@DocID and ArchiveID=@ArchiveID)) ";
                        }
                        i++;
                        break;
                    // IsNotBlank is the mirror test. The document must have at least one non-null
                    // value, and for Text a non-empty one.
                    case (int)SearchOperator.IsNotBlank: //IsNotNull
                        if (AC.DataType == (int)FolderFieldType.Text) // treat strings like empty strings
                        {
                            s += "(DocID in (select docid from ssmvfields where (Field" + AC.FieldID + " is not null and Field" + AC.FieldID + " <> '') and DocID=@DocID and ArchiveID=@ArchiveID)) ";
                        }
                        else
                        {
                            s += "(DocID in (select docid from ssmvfields where (Field" + AC.FieldID + " is not null) and DocID=@DocID and ArchiveID=@ArchiveID)) ";
                        }
                        i++;
                        break;
                    default:

                        if (AC.Operator == (int)SearchOperator.Like)
                        {
                            // Like is wrapped in a DocID subquery, so the outer row qualifies when
                            // any value row of the document contains the text.
                            s += "DocID in (select DocID from ssMVFields where Field" + AC.FieldID + " " + this.getOperator(AC.Operator) + " ";
                            s += "@field" + AC.FieldID + i + " and DocID=@DocID and ArchiveID=@ArchiveID)";

                            oCmd.Parameters.Add(new SqlParameter("@field" + AC.FieldID + i, "%" + AC.Value + "%"));
                        }
                        else
                        {
                            // The date between case tests the outer row's own column directly, not
                            // through a DocID subquery.
                            if (AC.Operator == 1 && AC.DataType == (int)FolderFieldType.DateTime)//Between
                            {
                                AC.Value = ISDates.CreateBetweenStatement(AC.Value);//Check Value from Criteria
                                s += "(Field" + AC.FieldID + " " + AC.Value + ")";
                            }
                            else
                            {
                                string ACValue = AC.Value;

                                if (AC.DataType == (int)FolderFieldType.DateTime)
                                {
                                    if (AC.Operator == (int)SearchOperator.BeginsWith) //greater than equal
                                    {
                                        ACValue = ISDates.MinifyDate(AC.Value);
                                    }
                                    else if (AC.Operator == (int)SearchOperator.EndsWith) // lessthan eaqual
                                    {
                                        ACValue = ISDates.MaxifyDate(AC.Value);
                                    }
                                }

                                // Other operators, such as =, >= and <=, use the same DocID
                                // subquery form, with the date value adjusted as in the
                                // single-value builder.
                                s += "DocID in (select DocID from ssMVFields where Field" + AC.FieldID + " " + this.getOperator(AC.Operator) + " ";
                                s += "@field" + AC.FieldID + i + " and DocID=@DocID and ArchiveID=@ArchiveID)";

                                oCmd.Parameters.Add(new SqlParameter("@field" + AC.FieldID + i, ACValue));
                            }
                        }

                        // Every path of the switch advances i once, which keeps parameter names
                        // unique and the "and " joins correct.
                        i++;
                        break;
                }
            }

            return s;
        }

        /// <summary>
        /// Loads one checkpoint's criteria rows for either multi-value fields (bit 32 set in
        /// ssCatalog.properties) or the rest. Each row is stamped with the passed WorkflowID,
        /// CheckID and CheckArchvieID instead of the values read from the columns.
        /// </summary>
        private List<Ixretix.Objects.WorkflowCheckpoint> GetWorkflowCheckpoint(int WorkflowID, int CheckID, int CheckArchvieID, bool MV)
        {
            SqlCommand oCmd = new SqlCommand();
            string VarMV = string.Empty;
            if (MV)
            {
                VarMV = "((fc.properties & 32) = 32)"; //Washes out denormilzed multi
            }
            else
            {
                VarMV = "((fc.properties & 32) <> 32)"; //Washes out denormilzed multi
            }

            // Rows are selected by @checkid alone. The workflow id is used only to fill the Id
            // property.
            oCmd.CommandText = "select CheckID, FieldID, DataType, Operator, Linked, Value from ssWFCheckCriteria join ssCatalog fc on FieldID = fc.IID where CheckID = @checkid and " + VarMV;
            oCmd.Parameters.Add(new SqlParameter("@checkid", CheckID));
            oCmd.Connection = oConn;

            SqlDataReader dr = oCmd.ExecuteReader();

            List<Ixretix.Objects.WorkflowCheckpoint> checkpoints = new List<Ixretix.Objects.WorkflowCheckpoint>();

            while (dr.Read())
            {
                Ixretix.Objects.WorkflowCheckpoint checkpoint = new Ixretix.Objects.WorkflowCheckpoint();

                checkpoint.Id = WorkflowID;
                checkpoint.CheckID = CheckID;
                checkpoint.FieldID = dr.GetInt32(1);
                checkpoint.DataType = dr.GetInt32(2);
                checkpoint.CheckArchiveID = CheckArchvieID;
                checkpoint.Operator = dr.GetInt32(3);
                // Ordinal 4 is Linked and 5 is Value, matching the select list. CheckID at ordinal
                // 0 is not read.
                checkpoint.Linked = dr.GetBoolean(4);
                checkpoint.Value = dr.GetString(5);

                checkpoints.Add(checkpoint);
            }

            dr.Close();
            oCmd.Dispose();

            return checkpoints;
        }

        /// <summary>
        /// Builds the single-value checkpoint clause against the ssFields rows of the checkpoint
        /// archive. It follows the same operator rules as BuildConditionFieldClause, except that
        /// every predicate is parenthesised and operator 8 is added. The ArchiveID and DocID
        /// arguments are used only by operator 8.
        /// </summary>
        private string BuildCheckpointFieldClause(ref SqlCommand oCmd, int ArchiveID, int WorkflowID, int CheckArchiveID, int CheckID, int DocID)
        {
            string s = string.Empty;

            // A checkpoint with no single-value rows yields an empty string, and ArchiveWorkflows
            // then relies on the multi-value clause alone.
            List<Ixretix.Objects.WorkflowCheckpoint> workflowCheckpoint = GetWorkflowCheckpoint(WorkflowID, CheckID, CheckArchiveID, false);

            Documents ISDates = new Documents();

            int i = 0;

            foreach (Ixretix.Objects.WorkflowCheckpoint AC in workflowCheckpoint)
            {
                if (i > 0)
                {
                    s += "and ";
                }

                if (AC.DataType == (int)FolderFieldType.DateTime) //3 is a Date Data Type
                    AC.Value = ISDates.FormatTODAY(AC.Value);

                // this needs to be handled differently
                if (AC.Operator == 8)
                {
                    // determine the value type
                    Fields FF = new Fields();
                    // For operator 8, Value holds another field's id rather than a literal. The
                    // predicate requires this field to equal some value of that field on the base
                    // document. isFieldMV, running on the shared connection, decides whether those
                    // values are read from ssmvfields or ssfields.
                    FF.oConn = oConn;

                    // Convert.ToInt32 throws if Value is not a whole number.
                    bool MV = FF.isFieldMV(Convert.ToInt32(AC.Value));

                    if (MV)
                    {
                        // ArchiveID, DocID and CheckArchiveID are joined into the text as numbers.
                        // The trailing archiveid test limits the outer rows to the checkpoint
                        // archive.
                        s += "(Field" + AC.FieldID + " in (select Field" + AC.Value + " from ssmvfields ff where ff.archiveid=" + ArchiveID + " and ff.DocID = " + DocID + ") and archiveid= " + AC.CheckArchiveID + ") ";
                    }
                    else
                    {
                        s += "(Field" + AC.FieldID + " in (select Field" + AC.Value + " from ssfields ff where ff.archiveid=" + ArchiveID + " and ff.DocID = " + DocID + ") and archiveid= " + AC.CheckArchiveID + ") ";
                    }

                    i++;
                }
                else
                {
                    // Unlike the criteria builder, the blank tests here are parenthesised.
                    if (AC.Operator == (int)SearchOperator.IsBlank || AC.Operator == (int)SearchOperator.IsNotBlank) // Is Null || Is Not Null
                    {
                        s += "(Field" + AC.FieldID + " " + this.getOperator(AC.Operator) + ") ";
                        i++;
                        continue;
                    }

                    if (AC.Operator == (int)SearchOperator.Like)
                    {
                        s += "(Field" + AC.FieldID + " " + this.getOperator(AC.Operator) + " ";
                        s += "@field" + AC.FieldID + i + ") ";
                        oCmd.Parameters.Add(new SqlParameter("@field" + AC.FieldID + i, "%" + AC.Value + "%"));
                    }
                    else
                    {
                        if (AC.Operator == 1 && AC.DataType == (int)FolderFieldType.DateTime)
                        {
                            AC.Value = ISDates.CreateBetweenStatement(AC.Value); //Checkpoints
                            s += "(Field" + AC.FieldID + " " + AC.Value + ")";
                        }
                        else if (AC.Operator == 5) // doesn't equals
                        {

                            if (AC.DataType == (int)FolderFieldType.DateTime) // date need different treatment for between
                            {
                                AC.Value = ISDates.CreateBetweenStatement(AC.Value);
                                s += "(Field" + AC.FieldID + " not " + AC.Value + ")";
                            }
                            else
                            {

                                // As in the criteria builder, NULL is counted as not equal,
                                // because <> alone would skip NULL columns.
                                s += "(Field" + AC.FieldID + " is null or Field" + AC.FieldID + " " + this.getOperator(AC.Operator) + " ";
                                s += "@field" + AC.FieldID + i + ") ";
                                oCmd.Parameters.Add(new SqlParameter("@field" + AC.FieldID + i, AC.Value));
                            }
                        }
                        else
                        {
                            string ACValue = AC.Value;
                            if (AC.DataType == (int)FolderFieldType.DateTime)
                            {
                                if (AC.Operator == (int)SearchOperator.BeginsWith) //greater than equal
                                {
                                    ACValue = ISDates.MinifyDate(AC.Value); //WorkflowCheckpoint
                                }
                                else if (AC.Operator == (int)SearchOperator.EndsWith) // lessthan eaqual
                                {
                                    ACValue = ISDates.MaxifyDate(AC.Value);
                                }
                            }

                            s += "(Field" + AC.FieldID + " " + this.getOperator(AC.Operator) + " ";
                            s += "@field" + AC.FieldID + i + ") ";
                            oCmd.Parameters.Add(new SqlParameter("@field" + AC.FieldID + i, ACValue));
                        }
                    }
                    // Operator 8 increments i in its own branch, and the blank tests increment it
                    // before their continue. This increment covers the remaining branches.
                    i++;
                }
            }

            return s;
        }

        private string BuildCheckpointMVFieldClause(ref SqlCommand oCmd, int WorkflowID, int CheckArchiveID, int CheckID)
        {
            string s = string.Empty;

            List<Ixretix.Objects.WorkflowCheckpoint> workflowCheckpoint = GetWorkflowCheckpoint(WorkflowID, CheckID, CheckArchiveID, true);

            Documents ISDates = new Documents();

            int i = 0;

            foreach (Ixretix.Objects.WorkflowCheckpoint AC in workflowCheckpoint)
            {
                if (i > 0)
                {
                    s += "and ";
                }

                if (AC.DataType == (int)FolderFieldType.DateTime) //3 is a Date Data Type
                    AC.Value = ISDates.FormatTODAY(AC.Value);

                // this needs to be handled differently
                if (AC.Operator == 8)
                {
                    // determine the value type
                    Fields FF = new Fields();
                    FF.oConn = oConn;

                    // The referenced field id in Value decides which table the base document's
                    // values come from.
                    bool MV = FF.isFieldMV(Convert.ToInt32(AC.Value));

                    if (MV)
                    {
                        // Here the base document is identified through @BaseArchiveID and @DocID,
                        // which ArchiveWorkflows adds before calling this builder.
                        s += "(Field" + AC.FieldID + " in (select Field" + AC.Value + " from ssmvfields ff where ff.archiveid=@BaseArchiveID and ff.DocID =@DocID)) ";
                    }
                    else
                    {
                        s += "(Field" + AC.FieldID + " in (select Field" + AC.Value + " from ssfields ff where ff.archiveid=@BaseArchiveID and ff.DocID =@DocID)) ";
                    }

                    i++;
                }
                else
                {
                    switch (AC.Operator)
                    {
                        // Not-equal is applied per row, with NULL counted as not equal, and not
                        // across the whole document.
                        case 5: // not equal to
                            if (AC.DataType == (int)FolderFieldType.DateTime) // date need different treatment for between
                            {
                                AC.Value = ISDates.CreateBetweenStatement(AC.Value); //Checkpoint
                                s += "(Field" + AC.FieldID + " not " + AC.Value + ")";
                            }
                            else
                            {

                                s += "(Field" + AC.FieldID + " is null or Field" + AC.FieldID + " " + this.getOperator(AC.Operator) + " ";
                                s += "@field" + AC.FieldID + i + ") ";
                                oCmd.Parameters.Add(new SqlParameter("@field" + AC.FieldID + i, AC.Value));
                            }
                            i++;
                            break;
                        case (int)SearchOperator.IsBlank: //Is Null, 
                            if (AC.DataType == (int)FolderFieldType.Text) // treat strings like empty strings
                            {
                                // A Text field also counts as blank when it holds an empty string.
                                s += "(Field" + AC.FieldID + " " + this.getOperator(AC.Operator) + " or Field" + AC.FieldID + " = '')";
                            }
                            else
                            {
                                s += "(Field" + AC.FieldID + " " + this.getOperator(AC.Operator) + ")";
                            }
                            i++;
                            break;
                        case (int)SearchOperator.IsNotBlank: //Is Not Null
                            if (AC.DataType == (int)FolderFieldType.Text) // treat strings like empty strings
                            {
                                // A Text field must be non-null and also non-empty to count as not
                                // blank.
                                s += "(Field" + AC.FieldID + " " + this.getOperator(AC.Operator) + " and Field" + AC.FieldID + " <> '')";
                            }
                            else
                            {
                                s += "(Field" + AC.FieldID + " " + this.getOperator(AC.Operator) + ")";
                            }
                            i++;
                            break;
                        default:

                            if (AC.Operator == (int)SearchOperator.Like)
                            {
                                // The subquery limits matches to the checkpoint archive through
                                // @CheckArchiveID, not to one document.
                                s += "DocID in (select DocID from ssMVFields where Field" + AC.FieldID + " " + this.getOperator(AC.Operator) + " ";
                                s += "@field" + AC.FieldID + i + " and ArchiveID=@CheckArchiveID)";

                                oCmd.Parameters.Add(new SqlParameter("@field" + AC.FieldID + i, "%" + AC.Value + "%"));
                            }
                            else
                            {
                                if (AC.Operator == 1 && AC.DataType == (int)FolderFieldType.DateTime)
                                {
                                    AC.Value = ISDates.CreateBetweenStatement(AC.Value);//Checkpoints
                                    s += "(Field" + AC.FieldID + " " + AC.Value + ")";
                                }
                                else
                                {
                                    string ACValue = AC.Value;

                                    if (AC.DataType == (int)FolderFieldType.DateTime)
                                    {
                                        if (AC.Operator == (int)SearchOperator.BeginsWith) //greater than equal
                                        {
                                            ACValue = ISDates.MinifyDate(AC.Value);
                                        }
                                        else if (AC.Operator == (int)SearchOperator.EndsWith) // lessthan eaqual
                                        {
                                            ACValue = ISDates.MaxifyDate(AC.Value);
                                        }
                                    }

                                    s += "DocID in (select DocID from ssMVFields where Field" + AC.FieldID + " " + this.getOperator(AC.Operator) + " ";
                                    s += "@field" + AC.FieldID + i + " and ArchiveID=@CheckArchiveID)";

                                    oCmd.Parameters.Add(new SqlParameter("@field" + AC.FieldID + i, ACValue));
                                }
                            }

                            i++;
                            break;
                    }
                }
            }

            // An empty result means the checkpoint has no multi-value rows.
            return s;
        }

        /// <summary>
        /// Maps an operator code to its SQL text. Codes 1 and 5 and the find-value code 8 are
        /// matched as literals, and the rest are matched through SearchOperator. Any code not
        /// listed falls through to "=", so an unexpected operator becomes an equality test.
        /// </summary>
        private String getOperator(int iOperator)
        {
            switch (iOperator)
            {
                case 1: // equals
                    return "=";

                case (int)SearchOperator.Like: // contains
                    return "Like";

                case (int)SearchOperator.BeginsWith: // greater than equal
                    return ">=";

                case (int)SearchOperator.EndsWith: // less than equal
                    return "<=";

                case 5: // does not equal
                    return "<>";

                case (int)SearchOperator.IsBlank: // is empty
                    return "Is Null";

                case (int)SearchOperator.IsNotBlank: // is not empty
                    return "Is Not Null";

                // Operator 8 never reaches a comparison built from this result in the checkpoint
                // builders, because they handle it in their own branch.
                case 8: // find value
                    return "=";
            }

            return "=";
        }

        /// <summary>
        /// A private enum that numbers seven conditions from 0 to 6. The operator handling in this
        /// class switches on SearchOperator and literal integers, not on this type.
        /// </summary>
        private enum SearchCondition
        {
            Equals = 0,
            Contains = 1,
            GreaterThanEqual = 2,
            LessThanEqual = 3,
            DoesNotEqual = 4,
            IsEmpty = 5,
            IsNotEmpty = 6
        }

        #endregion
    }
}

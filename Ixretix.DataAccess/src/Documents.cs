using dtSearch.Engine;
using Ixretix.Objects;
using Ixretix.Objects.Enumerations;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data.SqlClient;
using System.Data;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using SSDTS;
using System.Globalization;

namespace Ixretix.DataAccess
{
	public class Documents : DataConnections
	{
		private SearchJob search;

		private string AuthenticatedUser = string.Empty;
		public int VersionId = 0;
		public int SqlTimeout = 30;

		/// <summary>
		/// Returns a list of documents from a content search in an archive
		/// </summary>
		/// <param name="tag">Content search string</param>
		/// <param name="filterArchive">Number of filter archive, -1 to search for all archives</param>
		/// <param name="contentPath">Path to content search index files</param>
		/// <returns></returns>
		/// <remarks></remarks>
		public List<Ixretix.Objects.Document> DocumentListByContent(string tag, int filterArchive, string contentPath, string UserName = "")
		{
			if (!string.IsNullOrEmpty(UserName))
				AuthenticatedUser = UserName;

			return DocumentListByContent(tag, filterArchive == -1 ? new int[0] : new int[1] { filterArchive }, contentPath, "");
		}

		/// <summary>
		/// Returns a list of documents mathing a content search string
		/// </summary>
		/// <param name="tag">The content search string</param>
		/// <param name="filterArchive">The archives that can be searched</param>
		/// <param name="contentPath">servers path to the archive file path</param>
		/// <returns>List<Document></returns>
		/// <remarks></remarks>
		public List<Ixretix.Objects.Document> DocumentListByContent(string tag, int[] filterArchive, string contentPath, string UserName = "")
		{
			if (!string.IsNullOrEmpty(UserName))
				AuthenticatedUser = UserName;

			Array.Sort(filterArchive);
			var selectedDocuments = new List<Ixretix.Objects.Document>();
			using (search = new SearchJob()) {
				/* add the directory or directories to search */
				search.IndexesToSearch.Add(contentPath);
				search.SearchFlags = search.SearchFlags | (SearchFlags)4096;
				search.Request = tag;
				search.MaxFilesToRetrieve = 50;
				/* perform the search */
				search.Execute();
				SearchResults results = search.Results;
				if (results.Count > 0) {
					SqlConnection oConn = new SqlConnection(DbConnectionString);
					SqlConnection oConn2 = new SqlConnection(DbConnectionString);
					oConn2.Open();
					oConn.Open();
					SqlCommand oGetField = new SqlCommand();
					oGetField.Connection = oConn2;
					SqlCommand oGetData = new SqlCommand();
					oGetData.Connection = oConn;
					oGetField.CommandText = "DECLARE @Names varchar(8000), @sql varchar(8000);\r\n                            SELECT @Names = isnull(@Names, '') + 'Field' + Cast(FieldID AS varchar(50))\r\n                            + ' as [' + cat.[Name] + '],'\r\n                            FROM ssCatalog cat, ssArchiveFields field\r\n                            WHERE field.ArchiveID = @ArchiveID AND cat.iid = field.fieldid;\r\n                            SELECT LEFT(@Names, len(@Names) - 1);";
					SqlParameter ArchiveId = new SqlParameter();
					ArchiveId.ParameterName = "@ArchiveId";
					ArchiveId.SqlDbType = SqlDbType.Int;
					SqlParameter FilterDocId = new SqlParameter();
					FilterDocId.ParameterName = "@DocId";
					FilterDocId.SqlDbType = SqlDbType.Int;
					SqlParameter FilterArchiveId = new SqlParameter();
					FilterArchiveId.ParameterName = "@ArchiveId";
					FilterArchiveId.SqlDbType = SqlDbType.Int;
					oGetField.Parameters.Add(ArchiveId);
					oGetData.Parameters.Add(FilterArchiveId);
					oGetData.Parameters.Add(FilterDocId);
					SqlDataReader oReader = null;

					for (int i = 0; i <= results.Count - 1; i++) {
						results.GetNthDoc(i);
						SearchResultsItem oDoc = results.CurrentItem;
						int iArchiveId = Convert.ToInt32(oDoc.UserFields["ArchiveId"]);
						int iDocId = Convert.ToInt32(oDoc.UserFields["DocId"]);
						string sDocName = oDoc.UserFields["ssArchiveName"];
						ArchiveId.Value = iArchiveId;
						FilterArchiveId.Value = iArchiveId;
						FilterDocId.Value = iDocId;

						if (Array.BinarySearch(filterArchive, iArchiveId) >= 0 || filterArchive.Length == 0) {
							string sqlCmd = (string)oGetField.ExecuteScalar();
							oGetData.CommandText = ("select " + sqlCmd + " from ssFields where ArchiveId=@ArchiveId and DocId=@DocId");
							oReader = oGetData.ExecuteReader();
							if (oReader.HasRows) {
								oReader.Read();
								Ixretix.Objects.Document oDocument = new Ixretix.Objects.Document();
								oDocument.Archive = iArchiveId;
								oDocument.Id = iDocId;
								oDocument.ArchiveName = sDocName;
								List<Ixretix.Objects.Field> lstFields = new List<Ixretix.Objects.Field>();
								for (int j = 0; j <= oReader.FieldCount - 1; j++) {
									Ixretix.Objects.Field fldCustom = new Ixretix.Objects.Field();
									fldCustom.Name = oReader.GetName(j);
									lstFields.Add(fldCustom);
								}
								oDocument.Fields = lstFields.ToArray();
								selectedDocuments.Add(oDocument);
							}
							if (oReader != null)
								oReader.Close();
						}
					}

					oGetData.Dispose();
					oGetField.Dispose();
					oConn2.Close();
					oConn.Close();
					return selectedDocuments;
				}


			}

			return null;
		}

		/// <summary>
		/// Returns the field columns of an archive as a select list
		/// </summary>
		/// <param name="ArchiveId">The archive to get the fields of</param>
		/// <returns>String, the column names</returns>
		private string ArchiveFields(int ArchiveId)
		{
			SqlConnection fieldConn = new SqlConnection(DbConnectionString);
			fieldConn.Open();
			SqlCommand oCmd = new SqlCommand();
			oCmd.Connection = fieldConn;
			oCmd.CommandText = "DECLARE @Names varchar(8000), @sql varchar(8000);\r\n                            SELECT @Names = isnull(@Names, '') + 'Field' + Cast(FieldID AS varchar(50))\r\n                            + ' as [' + cat.[Name] + '],'\r\n                            FROM ssCatalog cat, ssArchiveFields field\r\n                            WHERE field.ArchiveID = @ArchiveID AND cat.iid = field.fieldid;\r\n                            SELECT LEFT(@Names, len(@Names) - 1);";
			oCmd.Parameters.AddWithValue("@ArchiveId", ArchiveId);
			string fields = (string)oCmd.ExecuteScalar();
			oCmd.Dispose();
			fieldConn.Close();
			return fields;
		}

		/// <summary>
		/// Returns the table field columns of an archive as a select statement
		/// </summary>
		/// <param name="ArchiveId">The archive to get the table fields of</param>
		/// <param name="Connection">An open connection, or null to use a new one</param>
		/// <returns>String, the table field select statement</returns>
		private string ArchiveTableFields(int ArchiveId, SqlConnection Connection)
		{
			bool bCloseConnection = false;
			if (Connection == null)
			{
				Connection = new SqlConnection(DbConnectionString);
				Connection.Open();
				bCloseConnection = true;
			}

			SqlCommand oCmd = new SqlCommand();
			oCmd.Connection = Connection;
			oCmd.CommandText = "DECLARE @Names varchar(8000), @id varchar(20), @tfName varchar(1000);\r\n                                        select @id = cat.iid, @tfName = cat.Name\r\n                                        from ssCatalog cat, ssArchiveFields field where field.ArchiveId=@ArchiveId\r\n                                        and cat.iid = field.fieldid and (cat.properties & 512 = 512);\r\n                                        SELECT @Names = isnull(@Names, '') + 'Field' + Cast(tf.FieldID AS varchar(50))\r\n                                        + ' as [' + tfnames.[Name] + '],'\r\n                                        FROM ssArchiveFields field, ssCatalog cat right join ssTableFields tf on tf.ParentId = cat.iid\r\n                                        left join ssCatalog tfnames on tfnames.iid = tf.fieldid\r\n                                        WHERE field.ArchiveID = @ArchiveId AND cat.iid = field.fieldid;\r\n                                        SELECT 'ParentFieldName=''' + @tfName + ''',' + LEFT(@Names, len(@Names) - 1) + ' from ssField' + @id + ' as [' + @tfName + ']';";
			oCmd.Parameters.AddWithValue("@ArchiveId", ArchiveId);
			string tableFields = (string)oCmd.ExecuteScalar();
			oCmd.Dispose();

			if (bCloseConnection)
				Connection.Close();

			return tableFields;
		}

		public List<Ixretix.Objects.Document> DocumentListByArchive(int FilterArchive, int Page, int PageLength, int fieldId, string fieldValue, string UserName = "")
		{
			if (!string.IsNullOrEmpty(UserName))
				AuthenticatedUser = UserName;

			List<Ixretix.Objects.Document> selectedDocs = new List<Ixretix.Objects.Document>();
			if (PageLength == 0)
				return selectedDocs;

			// pass in the archive
			SqlCommand oCmd = new SqlCommand();
			oCmd.Connection = oConn;

			SqlConnection archConn = new SqlConnection(DbConnectionString);
			archConn.Open();


			string FieldWhere = string.Empty;

			if (fieldId > 0)
			{
				FieldWhere = " and Field" + fieldId.ToString() + "=@FieldValue";
				oCmd.Parameters.AddWithValue("@FieldValue", fieldValue);
			}

			string sqlCmd = "select DocId from (select DocId, ROW_NUMBER() over (order by docid desc) as SSROW_NUM from ssfields where archiveid=@ArchiveId " + FieldWhere + ") as temp where SSROW_NUM between @PageStart and @PageEnd";

			oCmd.CommandText = sqlCmd;
			oCmd.Parameters.AddWithValue("@ArchiveId", FilterArchive);
            oCmd.Parameters.AddWithValue("@PageStart", Page * PageLength - (PageLength - 1));
            oCmd.Parameters.AddWithValue("@PageEnd", PageLength * Page);

            SqlDataReader oReader = oCmd.ExecuteReader();

			string aFields = ArchiveFields(FilterArchive);

			string tfFields = ArchiveTableFields(FilterArchive, archConn);

			while (oReader.Read())
			{
				int docId = oReader.GetInt32(0);
			}
			archConn.Close();

			oReader.Close();
			oCmd.Dispose();
			return selectedDocs;
		}

		public Result DocumentListByArchive(int FilterArchive, int Page, int PageLength, string UserName = "")
		{

			if (!string.IsNullOrEmpty(UserName))
				AuthenticatedUser = UserName;

			Result selectedDocuments = new Result();
			selectedDocuments.Docs = new List<Doc>();
			if (PageLength == 0)
				return selectedDocuments;

			// pass in the archive
			SqlCommand oCmd = new SqlCommand();
			oCmd.Connection = oConn;

			// pass in the archive
			string sqlCmd = DocColumns(ref oCmd, Page, PageLength, FilterArchive);

			oCmd.CommandText = sqlCmd;

			// get the records
			SqlDataReader oReader = oCmd.ExecuteReader(CommandBehavior.KeyInfo);
			if (oReader.HasRows)
			{
				DocListFromReader(ref oReader, ref selectedDocuments);
			}
			else
			{
				oReader.Close();
				// try another approach
				oCmd.CommandText = "select properties from ssarchives where iid = " + FilterArchive.ToString();
				try
				{
					selectedDocuments.FolderOptions = (FolderOptions)oCmd.ExecuteScalar();
				}
				catch
				{ }
			}
			oReader.Close();
			oCmd.CommandType = CommandType.Text;
			oCmd.Parameters.Clear();
			oCmd.Parameters.AddWithValue("@archiveId", FilterArchive);
			oCmd.CommandText = "select count(docid) from ssfields where archiveid=@archiveId";
			int count = 0;
			try
			{
				count = (int)oCmd.ExecuteScalar();
			}
			catch (Exception ex)
			{
				//an error has occurred,  ignore the results, we will use it below
			}
			if (count > 0)
			{
				selectedDocuments.Count = count;
			}

			// fix for version control showing incorrect Document Type Icons if selected
			if (selectedDocuments != null && selectedDocuments.Docs != null && selectedDocuments.Docs.Count > 0 
				&& (selectedDocuments.FolderOptions & FolderOptions.RevisionControl) == FolderOptions.RevisionControl)
			{
				foreach (Doc d in selectedDocuments.Docs)
				{
						oCmd.Parameters.Clear();
						oCmd.Parameters.AddWithValue("@docId", d.Id);
						oCmd.CommandText = "select filetype from ssArchive" + FilterArchive.ToString() + " where docid=@docId";
						try
						{
							string filetype = (string)oCmd.ExecuteScalar();
							if (!string.IsNullOrEmpty(filetype))
							{
								if (filetype != d.FileType)
								{
									d.FileType = filetype;
								}
							}
						}
						catch
						{}
				}
			}
			oCmd.Dispose();
			return selectedDocuments;

		}

		/// <summary>
		/// Returns a list of documents by their document ids
		/// </summary>
		/// <param name="FilterArchive">Limit documents to <i>Archive</i></param>
		/// <param name="DocumentId">The document ids to return</param>
		/// <returns>Result</returns>
		/// <remarks></remarks>
		public Result DocumentListByArchive(int FilterArchive, int[] DocumentId, string UserName = "")
		{
			if (!string.IsNullOrEmpty(UserName))
				AuthenticatedUser = UserName;

			Result selectedDocuments = new Result();
			selectedDocuments.Docs = new List<Doc>();

			// pass in the archive
			SqlCommand oCmd = new SqlCommand();
			oCmd.Connection = oConn;
			string sqlCmd = DocColumns(ref oCmd, FilterArchive, DocumentId);
			oCmd.CommandText = sqlCmd;

			SqlDataReader oReader = oCmd.ExecuteReader(CommandBehavior.KeyInfo);
			if (oReader.HasRows)
				DocListFromReader(ref oReader, ref selectedDocuments);
			oReader.Close();
			oCmd.Dispose();

			// handle multiple versions
			if (selectedDocuments != null && selectedDocuments.Docs != null)
			{
				if (selectedDocuments.Count != selectedDocuments.Docs.Count)
				{
					selectedDocuments.Count = selectedDocuments.Docs.Count;
				}
			}

			return selectedDocuments;
		}

		/// <summary>
		/// Returns a result based off stored search or dynamic search(The two methods differ internally).
		/// </summary>
		/// <param name="ArchiveID">Archive ID for target archive</param>
		/// <param name="SearchCriteria">Key-Value of column name and search parameter</param>
		/// <param name="GridParameter">Criteria from dynamic search, optional</param>
		/// <remarks></remarks>
		public Result DocumentListByView(int ArchiveID, NameValueCollection SearchCriteria, int Page, int PageLength, NameValueCollection GridParameter, IPrincipal UserName, int searchId = 0, SearchSort Sort = null)
		{
			return DocumentListBySearchResult(searchId, Page, PageLength, SearchCriteria, GridParameter, ArchiveID, 0, UserName, Sort);

		}


		public Result DocumentListBySearch(int SearchId, int Page, int PageLength, NameValueCollection SearchCriteria, int TabId, IPrincipal UserName = null)
		{
			return DocumentListBySearchResult(SearchId, Page, PageLength, SearchCriteria, null, TabId, 0, UserName);
		}

		public Result DocumentListBySearchResult(int SearchId, int Page, int PageLength, NameValueCollection SearchCriteria, NameValueCollection GridParameter, int TabId, IPrincipal UserName = null)
		{
			return DocumentListBySearchResult(SearchId, Page, PageLength, SearchCriteria, GridParameter, TabId, 0, UserName);
		}

		/// <summary>
		/// Returns a result based off stored search or dynamic search(The two methods differ internally).
		/// </summary>
		/// <param name="SearchId">Search ID being used to return documents. Set to 0 to use dynamic search instead with <i>GridParameter</i></param>
		/// <param name="Page">Current page based on PageLength. Set to 0 to return all results</param>
		/// <param name="PageLength"></param>
		/// <param name="SearchCriteria">Key-Value of column name and search parameter</param>
		/// <param name="GridParameter">Criteria from dynamic search, optional</param>
		/// <param name="TabId">ID of target archive</param>
		/// <param name="DocumentId">Specify a certain document ID, 0 for all</param>
		/// <remarks></remarks>
		public Result DocumentListBySearchResult(int SearchId, int Page, int PageLength, NameValueCollection SearchCriteria, NameValueCollection GridParameter, int TabId, int DocumentId, IPrincipal UserName = null, SearchSort Sort = null)
		{
			if (UserName != null)
			{
				AuthenticatedUser = UserName.Identity.Name;
			}

			int filterArchive = 0;

			Result selectedDocuments = new Result();
			selectedDocuments.Docs = new List<Doc>();

			// pass in the archive
			SqlCommand oCmd = new SqlCommand();
			oCmd.Connection = oConn;
			oCmd.CommandTimeout = SqlTimeout;
			string csPath = string.Empty;
			string dataValue = string.Empty;

			// get the search data
			Searches searchController = new Searches();
			searchController.DbConnectionString = DbConnectionString;
			searchController.OpenConnection();
			Search fnOSearch = searchController.GetSearch(SearchId, AuthenticatedUser);

			if (fnOSearch != null)
			{

				List<string> searchGroupIntegers = null;
				bool bUsingMv = false;
				if (!string.IsNullOrEmpty(fnOSearch.Grouping))
				{
					searchGroupIntegers = IntegersFromGrouping(fnOSearch.Grouping);
					bUsingMv = true;
				}

				filterArchive = TabId;
				selectedDocuments.FolderOptions = GetFolderOptions(filterArchive);
				List<Field> lstArchiveFields;

				// do not check archive permission here, rather check it below
				lstArchiveFields = GetArchiveFields(ref oConn, filterArchive);

				Security oSecure = new Security();
				int dPermission = oSecure.ArchivePermissions(DbConnectionString, filterArchive, UserName, 0);

				// check the document permission
				if (dPermission > (int)Ixretix.Objects.Enumerations.SecurityAccess.AccessDenied &&
					fnOSearch.Archives.Any(archive => archive.ID == filterArchive))
				{

					if ((fnOSearch.Props & 1) == 1)
					{
						dataValue = SearchCriteria["-1"];

						if (dataValue != null && dataValue != string.Empty)
						{
							if (dataValue.ToLower() == "is null")
							{
								dataValue = string.Empty;
							}
							else
							{
								csPath = searchController.GetContentSearchPath(filterArchive, AuthenticatedUser);
							}
						}
					}

					searchController.CloseConnection();

					// get a list of fields with their search data
					List<SearchDetail> SearchData = new List<SearchDetail>();


					// get content search and other searchable field information
					foreach (SearchDetail detail in fnOSearch.Detail)
					{
						int fieldIdSearch;
						if (string.IsNullOrEmpty(detail.VAL)) {
							fieldIdSearch = detail.ID;
							string fieldIdString = fieldIdSearch.ToString();
							string dataValueForDetail = SearchCriteria[fieldIdString];
							if (dataValueForDetail != null)
                            {
								if (!dataValueForDetail.Contains('Z') & !dataValueForDetail.Contains('z'))
								{
									foreach (Field fldMatch in lstArchiveFields)
									{
										fieldIdSearch = fldMatch.ID;
										if (fldMatch.Type == (int)FolderFieldType.DateTime && fieldIdSearch.ToString() == fieldIdString)
										{
											DateTime mydate;
											if (DateTime.TryParse(dataValueForDetail, out mydate))
											{
												List<string> currdate = new List<string>();
												currdate.Add(dataValueForDetail);
												dataValueForDetail = FormatDates(currdate)[0];
											}
											break;
										}
									}
								}
								
								detail.VAL = dataValueForDetail;
								SearchData.Add(detail);
							} else if (string.IsNullOrEmpty(dataValueForDetail) && !string.IsNullOrEmpty(fnOSearch.Grouping))
                            {
								detail.VAL = "is null";
								SearchData.Add(detail);
							}
						}
						else
						{
							SearchData.Add(detail);
						}
					}

					// filter criteria if the datavalue is empty and
					// we are using grouping
					if (bUsingMv)
					{
						if (SearchData.Count > 0)
						{
							List<SearchDetail> SearchData_Filtered = new List<SearchDetail>();
							foreach (string grpInt in searchGroupIntegers)
							{
								SearchData_Filtered.Add(SearchData[Convert.ToInt32(grpInt) - 1]);
							}

							SearchData = SearchData_Filtered;
						}
					}


					// search criteria
					bool bMainDoc = false;
					string tableFieldStatement = string.Empty;
					List<string> FieldStatement = new List<string>();
					List<string> TableFieldStatement = new List<string>();
					List<SqlParameter> dParamCollection = new List<SqlParameter>();

					Dictionary<string, string> objNumberDict = new Dictionary<string, string>();
					Dictionary<string, string> objFieldDict = new Dictionary<string, string>();
					Dictionary<string, string> objTableFieldDict = new Dictionary<string, string>();
					bool bFoundParam = false;

					int loopCounter = 1;
					int paramCounter = 1;
					foreach (SearchDetail oData in SearchData)
					{
						tableFieldStatement = string.Empty;
						Field searchField = lstArchiveFields.Find(e => e.ID == oData.FID);
						if (searchField == null)
						{
							if (bUsingMv)
							{
								fnOSearch.Grouping = RemoveItemFromGrouping(fnOSearch.Grouping, searchGroupIntegers[paramCounter - 1]);
								searchGroupIntegers = IntegersFromGrouping(fnOSearch.Grouping);
								continue;
							}
							else
							{
								List<Field> additionalFields = GetArchiveFields(ref oConn, fnOSearch.Parent);
								searchField = additionalFields.Find(e => e.ID == oData.FID);
							}
						}

						paramCounter++;
						// verify the field is available to this archive
						if (searchField == null)
						{
							string promptLabel = oData.Prompt.EndsWith(":") ? oData.Prompt.Substring(0, oData.Prompt.Length - 1) : oData.Prompt;
							throw new NotFoundException($"The field associated with the {promptLabel} search prompt is no longer a field on the archive and cannot be searched.");
						}

						string fieldAlias = "f.";
						if (searchField.Parent > 0)
						{
							fieldAlias = "tf.";
						}
						if ((searchField.Prop & (int)FolderFieldProperty.Multivalue) == (int)FolderFieldProperty.Multivalue)
						{
							fieldAlias = "mv.";
						}

						int oDataType = searchField.Type;
						string _where = oData.VAL;
						bool isBetween = _where.StartsWith("[") & _where.EndsWith("]");

						if (isBetween)
						{
                            // parse into or statements
							string parseWhere = _where.Substring(1);
							parseWhere = parseWhere.Substring(0, parseWhere.LastIndexOf(']'));
							if (oDataType == (int)FolderFieldType.DateTime | oDataType == (int)FolderFieldType.Text)
							{
								string whereValue = string.Empty;
								string returnWhere = string.Empty;
								char[] splitPipe = new char[] { '|' };
								string[] pList = parseWhere.Split(splitPipe);
								if (pList.Length > 1)
								{
									bFoundParam = true;
								}
								else
								{
									isBetween = false;
								}

								for (int inc = 0; inc < pList.Count(); inc++)
								{
									if (oDataType == (int)FolderFieldType.DateTime)
									{
										whereValue = FormatTODAY(pList[inc]);
									}
									else
									{
										if (UserName != null && (pList[inc].ToLower() == "@user" || pList[inc].ToLower() == "@fulluser"))
										{
											if (UserName.Identity.Name.Contains('\\') && pList[inc].ToLower() == "@user")
											{
												whereValue = Regex.Replace(UserName.Identity.Name, @".*\\(.*)", "$1");
											}
											else
											{
												whereValue = UserName.Identity.Name;
											}
										}
										else
										{
											whereValue = pList[inc];
										}
									}
									if (inc == 0)
									{
										returnWhere = whereValue;
									}
									else
									{
										returnWhere = returnWhere + "|" + whereValue;
									}
								}

								_where = returnWhere;
							}
							else
							{
								_where = parseWhere;
							}

						}
						else
						{
							// if the field is a datetime field, determine
							// if the value is @TODAY, if so, format the date...
							if (oDataType == (int)FolderFieldType.DateTime)
							{
								_where = FormatTODAY(_where);
							}

							if (oDataType == (int)FolderFieldType.Text)
							{
								if (UserName != null && (_where.ToLower() == "@user" || _where.ToLower() == "@fulluser"))
								{
									if (UserName.Identity.Name.Contains('\\') && _where.ToLower() == "@user")
									{
										_where = Regex.Replace(UserName.Identity.Name, @".*\\(.*)", "$1");
									}
									else
									{
										_where = UserName.Identity.Name;
									}
								}
							}
						}

						// operator
						switch (oData.Operator)
						{
							// =
							case 1:
								if (isBetween)
								{
									tableFieldStatement = BuildMVSearchOr(filterArchive.ToString(), fieldAlias, oData.FID, 1, _where, oDataType);

									if (fieldAlias == "mv.")
									{
										tableFieldStatement = "( f.DocID in (select distinct DocID from ssMVFields as " + fieldAlias.Substring(0, fieldAlias.LastIndexOf(".")) + " where ArchiveID=" + filterArchive.ToString() + " and " + tableFieldStatement + ")";
										fieldAlias = "f.";
									}
								}
								else
								{

									tableFieldStatement = "@item" + oData.ID;
									if (oDataType == (int)FolderFieldType.DateTime)
									{
										_where = CreateBetweenStatement(_where);

										if (fieldAlias == "mv.")
										{
											tableFieldStatement = "( f.DocID in (select distinct DocID from ssMVFields where ArchiveID=" + filterArchive.ToString() + " and Field" + oData.FID.ToString() + _where + ")";
											fieldAlias = "f.";
										}
										else
										{
											tableFieldStatement = fieldAlias + "Field" + oData.FID.ToString() + _where;
										}
										// no paramater added, the between statement is a direct search
									}
									else
									{
										if (_where.Contains('*'))
										{
											_where = _where.Replace('*', '%');
											if (fieldAlias == "mv.")
											{
												tableFieldStatement = "( f.DocID in (select distinct DocID from ssMVFields where ArchiveID=" + filterArchive.ToString() + " and Field" + oData.FID.ToString() + " like " + tableFieldStatement + ")";
												fieldAlias = "f.";
											}
											else
											{
												tableFieldStatement = fieldAlias + "Field" + oData.FID.ToString() + " like " + tableFieldStatement;
											}
											SqlParameter addParm = null;
											switch (oDataType)
											{
												case (int)FolderFieldType.Text: // string
													addParm = new SqlParameter("@item" + oData.ID, SqlDbType.VarChar);
													addParm.Value = _where;
													break;
												case (int)FolderFieldType.Numeric: // number
													addParm = new SqlParameter("@item" + oData.ID, SqlDbType.BigInt);
													addParm.Value = _where;
													break;
												case (int)FolderFieldType.DateTime: // date
													addParm = new SqlParameter("@item" + oData.ID, SqlDbType.DateTime);
													addParm.Value = _where;
													break;
												case (int)FolderFieldType.Floating: // double
													addParm = new SqlParameter("@item" + oData.ID, SqlDbType.Float);
													addParm.Value = _where;
													break;
											}

											IEnumerable<SqlParameter> matches = from sp in dParamCollection.Cast<SqlParameter>() where sp.ParameterName == addParm.ParameterName select sp;
											if (matches == null || matches.Count() == 0)
											{
												dParamCollection.Add(addParm);
											}
										}
										else
										{
											if (_where.ToLower() == "is null")
											{
												if (fieldAlias == "mv.")
												{
													tableFieldStatement = "( f.DocID not in (select distinct DocID from ssMVFields where ArchiveID=" + filterArchive.ToString() + " and (Field" + oData.FID.ToString() + " is not null or Field" + oData.FID.ToString() + " <> ''))";
													fieldAlias = "f.";
												}
												else
												{
													tableFieldStatement = "(" + fieldAlias + "Field" + oData.FID.ToString() + " is null or " + fieldAlias + "Field" + oData.FID.ToString() + "='')";
												}
											}
											else
											{
												if (fieldAlias == "mv.")
												{
													tableFieldStatement = "( f.DocID in (select distinct DocID from ssMVFields where ArchiveID=" + filterArchive.ToString() + " and Field" + oData.FID.ToString() + " = " + tableFieldStatement + ")";
													fieldAlias = "f.";
												}
												else
												{
													tableFieldStatement = fieldAlias + "Field" + oData.FID.ToString() + "=" + tableFieldStatement;
												}
												SqlParameter addParm = null;
												switch (oDataType)
												{
													case (int)FolderFieldType.Text: // string
														addParm = new SqlParameter("@item" + oData.ID, SqlDbType.VarChar);
														addParm.Value = _where;
														break;
													case (int)FolderFieldType.Numeric: // number
														addParm = new SqlParameter("@item" + oData.ID, SqlDbType.BigInt);
														addParm.Value = _where;
														break;
													case (int)FolderFieldType.DateTime: // date
														addParm = new SqlParameter("@item" + oData.ID, SqlDbType.DateTime);
														addParm.Value = _where;
														break;
													case (int)FolderFieldType.Floating: // double
														addParm = new SqlParameter("@item" + oData.ID, SqlDbType.Float);
														addParm.Value = _where;
														break;
												}

												IEnumerable<SqlParameter> matches = from sp in dParamCollection.Cast<SqlParameter>() where sp.ParameterName == addParm.ParameterName select sp;
												if (matches == null || matches.Count() == 0)
												{
													dParamCollection.Add(addParm);
												}
											}
										}
									}
								}
								break;
							// like
							case (int)SearchOperator.Like:
								if (isBetween)
								{
									tableFieldStatement = BuildMVSearchOr(filterArchive.ToString(), fieldAlias, oData.FID, (int)SearchOperator.Like, _where, oDataType);
									if (fieldAlias == "mv.")
									{
										tableFieldStatement = "( f.DocID in (select distinct DocID from ssMVFields as " + fieldAlias.Substring(0, fieldAlias.LastIndexOf(".")) + " where ArchiveID=" + filterArchive.ToString() + " and " + tableFieldStatement + ")";
										fieldAlias = "f.";
									}
								}
								else
								{
									tableFieldStatement = "@item" + oData.ID;
									if (_where.Contains('*'))
									{
										_where = _where.Replace('*', '%');
									}
									if (_where.ToLower() == "is null")
									{
										if (fieldAlias == "mv.")
										{
											tableFieldStatement = "( f.DocID not in (select distinct DocID from ssMVFields where ArchiveID=" + filterArchive.ToString() + " and (Field" + oData.FID.ToString() + " is not null or Field" + oData.FID.ToString() + " <> ''))";
											fieldAlias = "f.";
										}
										else
										{
											tableFieldStatement = "(" + fieldAlias + "Field" + oData.FID.ToString() + " is null or " + fieldAlias + "Field" + oData.FID.ToString() + "='')";
											fieldAlias = "f.";
										}
									}
									else
									{
										if (fieldAlias == "mv.")
										{
											tableFieldStatement = "( f.DocID in (select distinct DocID from ssMVFields where ArchiveID=" + filterArchive.ToString() + " and Field" + oData.FID.ToString() + " like " + tableFieldStatement + ")";
											fieldAlias = "f.";
										}
										else
										{
											tableFieldStatement = fieldAlias + "Field" + oData.FID.ToString() + " like " + tableFieldStatement;
										}

										SqlParameter addParm = null;
										switch (oDataType)
										{
											case (int)FolderFieldType.Text: // string
												addParm = new SqlParameter("@item" + oData.ID, SqlDbType.VarChar);
												addParm.Value = "%" + _where + "%";
												break;
											case (int)FolderFieldType.Numeric: // number
												addParm = new SqlParameter("@item" + oData.ID, SqlDbType.BigInt);
												addParm.Value = "%" + _where + "%";
												break;
											case (int)FolderFieldType.DateTime: // date
												addParm = new SqlParameter("@item" + oData.ID, SqlDbType.DateTime);
												addParm.Value = "%" + _where + "%";
												break;
											case (int)FolderFieldType.Floating: // double
												addParm = new SqlParameter("@item" + oData.ID, SqlDbType.Float);
												addParm.Value = "%" + _where + "%";
												break;
										}

										IEnumerable<SqlParameter> matches = from sp in dParamCollection.Cast<SqlParameter>() where sp.ParameterName == addParm.ParameterName select sp;
										if (matches == null || matches.Count() == 0)
										{
											dParamCollection.Add(addParm);
										}
									}
								}
								break;
							// begin (> =)
							case (int)SearchOperator.BeginsWith:
								if (isBetween)
								{
									tableFieldStatement = BuildMVSearchOr(filterArchive.ToString(), fieldAlias, oData.FID, (int)SearchOperator.BeginsWith, _where, oDataType);
									if (fieldAlias == "mv.")
									{
										tableFieldStatement = "( f.DocID in (select distinct DocID from ssMVFields as " + fieldAlias.Substring(0, fieldAlias.LastIndexOf(".")) + " where ArchiveID=" + filterArchive.ToString() + " and " + tableFieldStatement + ")";
										fieldAlias = "f.";
									}
								}
								else
								{
									tableFieldStatement = "@item" + oData.ID;
									if (_where.ToLower() == "is null")
									{
										if (fieldAlias == "mv.")
										{
											tableFieldStatement = "( f.DocID not in (select distinct DocID from ssMVFields where ArchiveID=" + filterArchive.ToString() + " and (Field" + oData.FID.ToString() + " is not null or Field" + oData.FID.ToString() + " <> ''))";
											fieldAlias = "f.";
										}
										else
										{
											tableFieldStatement = "(" + fieldAlias + "Field" + oData.FID.ToString() + " is null or " + fieldAlias + "Field" + oData.FID.ToString() + "='')";
										}
									}
									else
									{
										if (fieldAlias == "mv.")
										{
											tableFieldStatement = "( f.DocID in (select distinct DocID from ssMVFields where ArchiveID=" + filterArchive.ToString() + " and Field" + oData.FID.ToString() + " >= " + tableFieldStatement + ")";
											fieldAlias = "f.";
										}
										else
										{
											if (oDataType == ((int)FolderFieldType.DateTime)) // if it is a datetime...let's check on the properties
											{
												if (!((SearchProperty)fnOSearch.Props).HasFlag(SearchProperty.Verbatim))
												{
													_where = MinifyDate(_where);
												}
											}
											tableFieldStatement = fieldAlias + "Field" + oData.FID.ToString() + " >=" + tableFieldStatement;
										}

										SqlParameter addParm = null;
										switch (oDataType)
										{
											case (int)FolderFieldType.Text: // string
												addParm = new SqlParameter("@item" + oData.ID, SqlDbType.VarChar);
												addParm.Value = _where;
												break;
											case (int)FolderFieldType.Numeric: // number
												addParm = new SqlParameter("@item" + oData.ID, SqlDbType.BigInt);
												addParm.Value = _where;
												break;
											case (int)FolderFieldType.DateTime: // date
												addParm = new SqlParameter("@item" + oData.ID, SqlDbType.DateTime);
												addParm.Value = _where;
												break;
											case (int)FolderFieldType.Floating: // double
												addParm = new SqlParameter("@item" + oData.ID, SqlDbType.Float);
												addParm.Value = _where;
												break;
										}

										IEnumerable<SqlParameter> matches = from sp in dParamCollection.Cast<SqlParameter>() where sp.ParameterName == addParm.ParameterName select sp;
										if (matches == null || matches.Count() == 0)
										{
											dParamCollection.Add(addParm);
										}
									}
								}
								break;
							// end (< =)
							case (int)SearchOperator.EndsWith:
								if (isBetween)
								{
									tableFieldStatement = BuildMVSearchOr(filterArchive.ToString(), fieldAlias, oData.FID, (int)SearchOperator.EndsWith, _where, oDataType);
									if (fieldAlias == "mv.")
									{
										tableFieldStatement = "( f.DocID in (select distinct DocID from ssMVFields as " + fieldAlias.Substring(0, fieldAlias.LastIndexOf(".")) + " where ArchiveID=" + filterArchive.ToString() + " and " + tableFieldStatement + ")";
										fieldAlias = "f.";
									}
								}
								else
								{
									tableFieldStatement = "@item" + oData.ID;
									if (_where.ToLower() == "is null")
									{
										if (fieldAlias == "mv.")
										{
											tableFieldStatement = "( f.DocID not in (select distinct DocID from ssMVFields where ArchiveID=" + filterArchive.ToString() + " and (Field" + oData.FID.ToString() + " is not null or Field" + oData.FID.ToString() + " <> ''))";
											fieldAlias = "f.";
										}
										else
										{
											tableFieldStatement = "(" + fieldAlias + "Field" + oData.FID.ToString() + " is null or " + fieldAlias + "Field" + oData.FID.ToString() + "='')";
										}
									}
									else
									{
										if (fieldAlias == "mv.")
										{
											tableFieldStatement = "( f.DocID in (select distinct DocID from ssMVFields where ArchiveID=" + filterArchive.ToString() + " and Field" + oData.FID.ToString() + " <= " + tableFieldStatement + ")";
											fieldAlias = "f.";
										}
										else
										{
											if (oDataType == ((int)FolderFieldType.DateTime)) // if it is a datetime...let's check on the properties
											{
												if (!((SearchProperty)fnOSearch.Props).HasFlag(SearchProperty.Verbatim))
												{
													_where = MaxifyDate(_where);
												}
											}
											tableFieldStatement = fieldAlias + "Field" + oData.FID.ToString() + " <=" + tableFieldStatement;
										}

										SqlParameter addParm = null;
										switch (oDataType)
										{
											case (int)FolderFieldType.Text: // string
												addParm = new SqlParameter("@item" + oData.ID, SqlDbType.VarChar);
												addParm.Value = _where;
												break;
											case (int)FolderFieldType.Numeric: // number
												addParm = new SqlParameter("@item" + oData.ID, SqlDbType.BigInt);
												addParm.Value = _where;
												break;
											case (int)FolderFieldType.DateTime: // date
												addParm = new SqlParameter("@item" + oData.ID, SqlDbType.DateTime);
												addParm.Value = _where;
												break;
											case (int)FolderFieldType.Floating: // double
												addParm = new SqlParameter("@item" + oData.ID, SqlDbType.Float);
												addParm.Value = _where;
												break;
										}

										IEnumerable<SqlParameter> matches = from sp in dParamCollection.Cast<SqlParameter>() where sp.ParameterName == addParm.ParameterName select sp;
										if (matches == null || matches.Count() == 0)
										{
											dParamCollection.Add(addParm);
										}
									}
								}
								break;
							// not =
							case 5:
								if (isBetween)
								{
									tableFieldStatement = BuildMVSearchOr(filterArchive.ToString(), fieldAlias, oData.FID, 5, _where, oDataType, isBetween);
									if (fieldAlias == "mv.")
									{
										tableFieldStatement = "( f.DocID not in (select distinct DocID from ssMVFields as " + fieldAlias.Substring(0, fieldAlias.LastIndexOf(".")) + " where ArchiveID=" + filterArchive.ToString() + " and " + tableFieldStatement + ")";
										fieldAlias = "f.";
									}
									else
									{
										tableFieldStatement = "( f.DocID not in (select distinct DocID from ssFields as " + fieldAlias.Substring(0, fieldAlias.LastIndexOf(".")) + " where ArchiveID=" + filterArchive.ToString() + " and " + tableFieldStatement + ")";
										fieldAlias = "f.";
									}

								}
								else
								{
									tableFieldStatement = "@item" + oData.ID;
									if (_where.ToLower() == "is null")
									{
										if (fieldAlias == "mv.")
										{
											tableFieldStatement = "( f.DocID not in (select distinct DocID from ssMVFields where ArchiveID=" + filterArchive.ToString() + " and (Field" + oData.FID.ToString() + " is not null or Field" + oData.FID.ToString() + " <> ''))";
											fieldAlias = "f.";
										}
										else
										{
											tableFieldStatement = "(" + fieldAlias + "Field" + oData.FID.ToString() + " is null or " + fieldAlias + "Field" + oData.FID.ToString() + "='')";
											fieldAlias = "f.";
										}
									}
									else
									{
										if (fieldAlias == "mv.")
										{
											tableFieldStatement = "( f.DocID not in (select distinct DocID from ssMVFields where ArchiveID=" + filterArchive.ToString() + " and Field" + oData.FID.ToString() + " = " + tableFieldStatement + ")";
											fieldAlias = "f.";
										}
										else
										{
											if (fieldAlias == "tf.")
											{
												tableFieldStatement = "f.DocID not in (select docid from ssfield" + oData.Parent.ToString() + " where archiveid =" + filterArchive.ToString() + " and Field" + oData.FID.ToString() + " = " + tableFieldStatement + ")";
												fieldAlias = "f.";
											}
											else
											{
												if (oDataType == (int)FolderFieldType.DateTime)
												{
													_where = CreateBetweenStatement(_where);
													tableFieldStatement = fieldAlias + "Field" + oData.FID.ToString() + " not " + _where;
													// no paramater added, the between statement is a direct search
												}
												else
												{
													tableFieldStatement = fieldAlias + "Field" + oData.FID.ToString() + " <>" + tableFieldStatement + " or (" + fieldAlias + "Field" + oData.FID.ToString() + " is null or " + fieldAlias + "Field" + oData.FID.ToString() + "='')";
												}
											}
										}

										SqlParameter addParm = null;
										switch (oDataType)
										{
											case (int)FolderFieldType.Text: // string
												addParm = new SqlParameter("@item" + oData.ID, SqlDbType.VarChar);
												addParm.Value = _where;
												break;
											case (int)FolderFieldType.Numeric: // number
												addParm = new SqlParameter("@item" + oData.ID, SqlDbType.BigInt);
												addParm.Value = _where;
												break;

											case (int)FolderFieldType.DateTime: // date, could be a between, so we test to see if "and" statement appears, if so, create the statement as a string
												if (_where.ToLower().Contains("and"))
												{
													addParm = new SqlParameter("@item" + oData.ID, SqlDbType.VarChar);
												}
												else
												{
													addParm = new SqlParameter("@item" + oData.ID, SqlDbType.DateTime);
												}
												addParm.Value = _where;
												break;
											case (int)FolderFieldType.Floating: // double
												addParm = new SqlParameter("@item" + oData.ID, SqlDbType.Float);
												addParm.Value = _where;
												break;
										}

										IEnumerable<SqlParameter> matches = from sp in dParamCollection.Cast<SqlParameter>() where sp.ParameterName == addParm.ParameterName select sp;
										if (matches == null || matches.Count() == 0)
										{
											dParamCollection.Add(addParm);
										}
									}
								}
								break;
							// is blank
							case (int)SearchOperator.IsBlank:
								if (fieldAlias == "mv.")
								{
									tableFieldStatement = "( f.DocID not in (select distinct DocID from ssMVFields where ArchiveID=" + filterArchive.ToString() + " and (Field" + oData.FID.ToString() + " is not null or Field" + oData.FID.ToString() + "<>''))";
									fieldAlias = "f.";
								}
								else
								{
									if (fieldAlias == "tf.")
									{
										tableFieldStatement = "f.docid not in (select docid from ssfield" + oData.Parent.ToString() + " where archiveid =" + filterArchive.ToString() + " and (Field" + oData.FID.ToString() + " is not null or Field" + oData.FID.ToString() + "<>''))";
										fieldAlias = "f.";
									}
									else
									{
										tableFieldStatement = "(" + fieldAlias + "Field" + oData.FID.ToString() + " is null or " + fieldAlias + "Field" + oData.FID.ToString() + "='')";
									}
								}
								break;
							// is not blank
							case (int)SearchOperator.IsNotBlank:
								if (fieldAlias == "mv.")
								{
									tableFieldStatement = "( f.DocID in (select distinct DocID from ssMVFields where ArchiveID=" + filterArchive.ToString() + " and (Field" + oData.FID.ToString() + " is not null or Field" + oData.FID.ToString() + "<>''))";
									fieldAlias = "f.";
								}
								else
								{
									if (fieldAlias == "tf.")
									{
										tableFieldStatement = "f.docid in (select docid from ssfield" + oData.Parent.ToString() + " where archiveid =" + filterArchive.ToString() + " and (Field" + oData.FID.ToString() + " is not null or Field" + oData.FID.ToString() + "<>''))";
										fieldAlias = "f.";
									}
									else
									{
										tableFieldStatement = "(" + fieldAlias + "Field" + oData.FID.ToString() + " is not null or " + fieldAlias + "Field" + oData.FID.ToString() + "<>'')";
									}
								}
								break;
						}

						if (DocumentId > 0)
						{
							tableFieldStatement = tableFieldStatement + " and " + fieldAlias + "DocId=" + DocumentId;
						}

						if (string.IsNullOrEmpty(oData.Prompt))
						{
							oData.Prompt = "static" + loopCounter.ToString();
							loopCounter++;
						}

						if (objNumberDict.Count == 0)
						{
							objNumberDict.Add(oData.Prompt, "(" + tableFieldStatement + ")");
						}
						else
						{
							oData.Prompt = oData.Prompt + paramCounter;
							objNumberDict.Add(oData.Prompt, "(" + tableFieldStatement + ")");
						}

						string queryValue = string.Empty;
						objNumberDict.TryGetValue(oData.Prompt, out queryValue);
						if (!string.IsNullOrEmpty(queryValue))
						{
							if (fieldAlias == "tf." & !bUsingMv)
							{
								if (objTableFieldDict.ContainsKey(oData.Prompt))
								{
									objTableFieldDict.Remove(oData.Prompt);
									objTableFieldDict.Add(oData.Prompt, queryValue);
								}
								else
								{
									objTableFieldDict.Add(oData.Prompt, queryValue);
								}
							}
							else
							{
								if (objFieldDict.ContainsKey(oData.Prompt))
								{
									objFieldDict.Remove(oData.Prompt);
									objFieldDict.Add(oData.Prompt, queryValue);
								}
								else
								{
									objFieldDict.Add(oData.Prompt, queryValue);
								}
							}
						}
					}

					// add search list

					foreach (KeyValuePair<string, string> kvp in objTableFieldDict)
					{
						TableFieldStatement.Add(kvp.Value);
					}
					foreach (KeyValuePair<string, string> kvp in objFieldDict)
					{
						FieldStatement.Add(kvp.Value);
					}

					if (DocumentId > 0)
					{
						if (FieldStatement.Count == 0)
						{
							Archives fnArch = new Archives();
							fnArch.DbConnectionString = DbConnectionString;
							fnArch.OpenConnection();
							Archive aInfo = fnArch.GetArchiveInfo(filterArchive);
							if ((aInfo.Properties & (int)FolderOptions.RevisionControl) == (int)FolderOptions.RevisionControl)
							{
								FieldStatement.Add("rc.DocId='" + DocumentId.ToString() + "'");
							}
							else
							{
								FieldStatement.Add("f.DocId='" + DocumentId.ToString() + "'");
							}
							fnArch.CloseConnection();
						}
					}

					// add the archive fields to the dataset
					selectedDocuments.Fields = lstArchiveFields;
					// if there is no search data and there are no criteria
					// then return no results, including when there is a grouping and parsing the grouping resulted
					// in no search data as well
					// there is a risk here, though, because when searching on a date criteria and returning the most recent
					// the date may not be present in the approved documents
					if (SearchData.Count > 0 && FieldStatement.Count == 0 && TableFieldStatement.Count == 0 && string.IsNullOrEmpty(csPath))
					{
						if (selectedDocuments != null && selectedDocuments.Docs != null && selectedDocuments.Docs.Count > 0)
                        {
							foreach (var recod in selectedDocuments.Docs)
							{
								recod.Permissions = dPermission;
							}
						}
						
						// a request for a specific document?  If so, only send back the result if it is available in the doc list...

						if(DocumentId > 0)
						{
							// find a document with the id of the current document id
							Doc customDoc = selectedDocuments.Docs.FirstOrDefault(d => d.Id == DocumentId);
							
							if (customDoc != null)
							{
								selectedDocuments.Docs.Clear();
								selectedDocuments.Docs.Add(customDoc);
								return selectedDocuments;
							}
						}

						// just return it, we do not have to do anything further to it...
						return selectedDocuments;
					}

					// grouping
					if (bUsingMv)
					{
						ApplyGrouping(fnOSearch.Grouping, searchGroupIntegers, ref FieldStatement);

						ApplyGrouping(fnOSearch.Grouping, searchGroupIntegers, ref TableFieldStatement);
					}

					string gridParam = string.Empty;
					if (GridParameter != null)
					{
						int pCounter = 0;
						string parseValue = string.Empty;
						foreach (string key in GridParameter.AllKeys)
						{
							string fSearchId = ParseFieldID(key);
							int gridFieldId;
							if (!int.TryParse(fSearchId, NumberStyles.None, CultureInfo.InvariantCulture, out gridFieldId))
							{
								continue;
							}
							fSearchId = gridFieldId.ToString(CultureInfo.InvariantCulture);
							parseValue = GridParameter[key];
							string gridValueName = "@gridValue" + pCounter;
							if (pCounter == 0)
							{
								if (string.IsNullOrEmpty(parseValue))
                                {
									gridParam = "(Field" + fSearchId + " is null or Field" + fSearchId + "='')";
								}
								else if (parseValue == "*")
                                {
									gridParam = "(Field" + fSearchId + " is null or Field" + fSearchId + "='' or Field" + fSearchId + " like '%')";
								}
                                else
                                {
									gridParam = "Field" + fSearchId + "=" + gridValueName;
									dParamCollection.Add(new SqlParameter(gridValueName, parseValue));
								}
								
							}
							else
							{
								if (string.IsNullOrEmpty(parseValue))
                                {
									gridParam = gridParam + " and (Field" + fSearchId + " is null or Field" + fSearchId + "='')";
								}
                                else if (parseValue == "*")
                                {
									gridParam = gridParam + " and (Field" + fSearchId + " is null or Field" + fSearchId + "='' or Field" + fSearchId + " like '%')";
								}
                                else
                                {
									gridParam = gridParam + " and Field" + fSearchId + "=" + gridValueName;
									dParamCollection.Add(new SqlParameter(gridValueName, parseValue));
								}
								
							}

							pCounter += 1;
						}
					}
					if (!string.IsNullOrEmpty(gridParam))
					{
						FieldStatement.Add(gridParam);
					}

					// build the query...
					bool bContentSearch = !string.IsNullOrEmpty(csPath);
					if(!bContentSearch & Sort?.SortColumns.Count > 0)
                    {
						// strip contentsearch out
						Sort.SortColumns = Sort.SortColumns.Where(f => f.SortType != SortColumn.SortFieldType.ContentSearchHit).ToList();
                    }
					else if(bContentSearch && Sort == null)
                    {
						// set default sort to hits if we are using cs
						Sort = new SearchSort();
						Sort.SortColumns.Add(new SortColumn("-HITS", SortColumn.SortFieldType.ContentSearchHit));
					}

					string sqlCmd = DocColumns(ref oCmd, Page, PageLength, filterArchive, FieldStatement, TableFieldStatement, bFoundParam, !bUsingMv, bMainDoc, Sort);

					SSDTS.ContentSearchResults[] csResult = null;

					if (bContentSearch)
					{
						// compare archive and document files with content search results
						csResult = GetContentSearchResult(dataValue, csPath, fnOSearch);

						if (csResult != null && csResult.Length > 0)
						{
							sqlCmd = InjectContentSearchResult(csResult, sqlCmd, filterArchive, selectedDocuments.FolderOptions);
						}
						else
						{
							// no results were found...exit loop
							return selectedDocuments;
						}
					}

					// pass in the archive
					oCmd.Parameters.AddRange(dParamCollection.ToArray());
					oCmd.CommandText = sqlCmd;

					// get the records
					SqlDataReader oReader = null;
					try
					{
						oReader = oCmd.ExecuteReader(CommandBehavior.KeyInfo);
					}
					catch (SqlException e)
					{
						// -2 means timeout
						if (e.Number == -2)
						{
							throw;
						}
					}
					catch (Exception) { }
					
					if (oReader != null && oReader.HasRows)
					{
						DocListFromReader(ref oReader, ref selectedDocuments, bFoundParam, bUsingMv);
						oReader.Close();
					}
					if (oReader != null)
						oReader.Close();
					oCmd.Dispose();

					// grab output terms if we have a content search
					if (csResult != null)
					{
						if (selectedDocuments.Terms == null)
						{
							selectedDocuments.Terms = new List<Ixretix.Objects.SearchTerms>();
						}

						foreach (Doc doc in selectedDocuments.Docs)
						{
							Ixretix.Objects.SearchTerms terms = new Ixretix.Objects.SearchTerms();
							terms.Terms = new List<Term>();
							ContentSearchResults contentSearchResult;
							if ((doc.RevisionOptions & (int)Ixretix.Objects.Enumerations.RevisionOptions.IsLocked) == (int)Ixretix.Objects.Enumerations.RevisionOptions.IsLocked) {
								contentSearchResult = csResult.Where(f => f.DocID == GetMaxIdForCS(filterArchive, doc.Id)).First();
							} else {
								contentSearchResult = csResult.Where(f => f.DocID == doc.Id).First();
							}

							foreach (var tResult in contentSearchResult.Terms)
							{
								Term myTerms = new Term();
								myTerms.Value = tResult.Term;
								terms.Terms.Add(myTerms);
							}

							selectedDocuments.Terms.Add(terms);
						}
					}

				}
				else
				{
					searchController.CloseConnection();
				}

				if (selectedDocuments != null && selectedDocuments.Docs != null && selectedDocuments.Docs.Count > 0)
				{
					// adhoc not exists unique...traveling through docs twice...sigh
					List<Doc> doc_holder = new List<Doc>();

					HashSet<int> docPK = new HashSet<int>();

					foreach (Doc d in selectedDocuments.Docs)
					{
						d.Permissions = dPermission;
						if (!docPK.Contains(d.Id))
						{
							docPK.Add(d.Id);
							doc_holder.Add(d);
						}
						else
						{
							selectedDocuments.Count--;
						}
					}

					if (doc_holder.Count > 0 & selectedDocuments.Docs.Count > doc_holder.Count)
					{
						selectedDocuments.Docs = doc_holder;

						if (selectedDocuments.Count < doc_holder.Count)
						{
							selectedDocuments.Count = doc_holder.Count;
						}
					}
				}

				if (DocumentId > 0)
				{
					// find a document with the id of the current document id
					Doc customDoc = selectedDocuments.Docs.FirstOrDefault(d => d.Id == DocumentId);

					if (customDoc != null)
					{
						selectedDocuments.Docs.Clear();
						selectedDocuments.Docs.Add(customDoc);
						return selectedDocuments;
					}
				}

				return selectedDocuments;
			}
			else
			{
				searchController.CloseConnection();
				return null;
			}

		}
		private SSDTS.ContentSearchResults[] GetContentSearchResult(string ContentSearchString, string ContentSearchPath, Ixretix.Objects.Search CurrentSearch)
		{
			DocManager dmSearch = new DocManager(ContentSearchPath);

			ContentSearchResults[] csResult = dmSearch.ExecuteSearch(ContentSearchString, (CurrentSearch.Props & (int)Ixretix.Objects.Enumerations.SearchProperty.ExactPhrase) == (int)Ixretix.Objects.Enumerations.SearchProperty.ExactPhrase,
				(CurrentSearch.Props & (int)Ixretix.Objects.Enumerations.SearchProperty.StemExpansion) == (int)Ixretix.Objects.Enumerations.SearchProperty.StemExpansion, CurrentSearch.Fuzzy);

			return csResult;
		}

		/// <summary>
		/// Injects content search table into DocColumns query
		/// </summary>
		/// <param name="csResult">Content search raw results</param>
		/// <param name="SqlQuery">String to inject content search with</param>
		/// <returns>The new SQL query</returns>
		/// <remarks></remarks>
		private string InjectContentSearchResult(ContentSearchResults[] csResult, string SqlQuery, int archiveId, FolderOptions archiveOptions)
		{
			string tempTableCreateQuery = "IF OBJECT_ID('tempdb..#cs') IS NOT NULL DROP TABLE #cs; create table #cs (DocID int, HITS int)";

			using (SqlCommand command = new SqlCommand(tempTableCreateQuery, oConn))
				command.ExecuteNonQuery();

			DataTable table = new DataTable(csTempTableName);
			table.Columns.Add("DocID", typeof(int));
			table.Columns.Add("HITS", typeof(int));

			foreach (ContentSearchResults result in csResult)
			{
				// if version control, inject the rootversionId into the query rather than the docid
				if ((archiveOptions & FolderOptions.RevisionControl) == FolderOptions.RevisionControl)
				{
					table.Rows.Add(GetRootVersionID(result.DocID, archiveId), result.DocumentHits);
				}
				else
				{
					table.Rows.Add(result.DocID, result.DocumentHits);
				}

			}

			using (SqlBulkCopy copy = new SqlBulkCopy(oConn))
			{
				copy.DestinationTableName = csTempTableName;
				copy.WriteToServer(table);
			}


			SqlQuery = SqlQuery.Replace("where f.archiveid=", " join #cs cs on f.DocID = cs.docid where f.archiveid=");

			SqlQuery = AddColToDocRecordsQuery(SqlQuery, new SortColumn("HITS", SortColumn.SortFieldType.ContentSearchHit));

			return SqlQuery;
		}



		private const string csTempTableName = "#cs";

		/// <summary>
		/// Notifies the user if the query copied the DataTable successfully
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void insertRowsHandler(object sender, SqlRowsCopiedEventArgs e)
		{
			sqlInsertReturn = sqlInsertReturn + "Inserted" + e.RowsCopied + "rows\n";
		}
		private string sqlInsertReturn = string.Empty;

		/// <summary>
		/// Returns the SQL format for the current time
		/// </summary>
		/// <param name="prompt">SQL input</param>
		/// <returns>SQL query with formatted date</returns>
		/// <remarks></remarks>
		internal string FormatTODAY(string prompt)
		{
			string sR = prompt;
			string sNum = string.Empty;
			string modifiedPrompt = string.Empty;
			DateTime newDate = DateTime.Now;
			if (prompt.ToUpper().Contains("@TODAY"))
			{
				int startIndex=0;
				// do we have a minus?
				if (prompt.Contains("-"))
				{
					startIndex = prompt.IndexOf("-");
					sNum = prompt.Substring(startIndex + 1);
					if (sNum.EndsWith("}"))
					{
						startIndex = sNum.IndexOf("}");
						sNum = sNum.Substring(0, startIndex);
					}

					int iNum = -1;
					if (Int32.TryParse(sNum, out iNum))
					{
						if (iNum > 0)
						{
							newDate = newDate.AddDays(-iNum);
						}
					}
				}

				// do we have a plus?
				if (prompt.Contains("+"))
				{
					startIndex = prompt.IndexOf("+");
					sNum = prompt.Substring(startIndex + 1);
					if (sNum.EndsWith("}"))
					{
						startIndex = sNum.IndexOf("}");
						sNum = sNum.Substring(0, startIndex);
					}

					int iNum = -1;
					if (Int32.TryParse(sNum, out iNum))
					{
						if (iNum > 0)
						{
							newDate = newDate.AddDays(iNum);
						}
					}
				}

				sR = newDate.ToString("yyyy/MM/dd");
			}

			return sR;
		}

		/// <summary>
		/// Returns a list of all MultiValue data for a certain field in context of a document
		/// </summary>
		/// <param name="FieldName">Name of field in database</param>
		/// <param name="ArchiveID">Archive of target document</param>
		/// <param name="DocID">Document to pull MultiValue data from</param>
		/// <returns>List(of String)</returns>
		/// <remarks></remarks>
		private List<string> GetMVData(string FieldName, int ArchiveID, int DocID)
        {
			int rootVersionId = GetRootVersionID(DocID, ArchiveID);
			if(rootVersionId > 0)
            {
				DocID = rootVersionId;
            }
			List<string> mVal = new List<string>();

			SqlCommand oCmd = new SqlCommand();

			oCmd.Parameters.Add("@ArchiveID", SqlDbType.Int).Value = ArchiveID;
			oCmd.Parameters.Add("@DocID", SqlDbType.Int).Value = DocID;
			oCmd.CommandText = "select " + FieldName + " from ssmvfields where archiveid=@ArchiveID and docid =@DocID";
			oCmd.Connection = oConn;
			SqlDataReader oReader = oCmd.ExecuteReader();
			if (oReader.HasRows)
			{
				while (oReader.Read())
				{
					if (oReader.GetValue(0) != System.DBNull.Value)
						mVal.Add(Convert.ToString(oReader.GetValue(0), CultureInfo.InvariantCulture));
				}
			}

			oReader.Close();
			return mVal;

		}

		/// <summary>
		/// Build a mutivalue search query
		/// </summary>
		/// <param name="archiveId">The archive to search against</param>
		/// <param name="alias">The value to check against: f, mv, and tf</param>
		/// <param name="itemFID">The fieldId to search against</param>
		/// <param name="Operator">The integer value of the operator based on numeric index. See Ixretix.Objects.Enumerations.SearchOperator</param>
		/// <param name="dataValue">The search criteria </param>
		/// <param name="dataType">The SQL field type: 1-string, 2-interger, 3-datetime, 4-double. See Ixretix.Objects.Enumerations.FolderFieldType</param>
		/// <returns></returns>
		/// <remarks></remarks>
		private string BuildMVSearchOr(string archiveId, string alias, int itemFID, int Operator, string dataValue, int dataType, bool bNotIn = false)
		{
			string strOr = string.Empty;
			string strOperator = string.Empty;

			// get the operator
			switch (Operator)
			{
				// =
				case 1:
					strOperator = "=";
					break;
				// like
				case (int)SearchOperator.Like:
					strOperator = " Like ";
					break;
				// >=
				case (int)SearchOperator.BeginsWith:
					strOperator = " >=";
					break;
				// <=
				case (int)SearchOperator.EndsWith:
					strOperator = " <=";
					break;
				// <>
				case 5:
					if (bNotIn)
                    {
						strOperator = "=";
					}
					else
                    {
						strOperator = " <>";
					}
					
					break;
			}

			char[] splitPipe = new char[] { '|' };
			string[] pList = dataValue.Split(splitPipe);

			for (int inc = 0; inc < pList.Count(); inc++)
			{
				pList[inc] = pList[inc].Replace("'", "''");
				if (inc == 0)
				{
					if (dataType == (int)FolderFieldType.DateTime & strOperator == "=")
					{
						pList[inc] = CreateBetweenStatement(pList[inc]);
						strOr = "(" + alias + "ArchiveID=" + archiveId + " and " + alias +
							"Field" + itemFID.ToString() + pList[inc] + ")";
					}
					else
					{
						if (Operator == (int)SearchOperator.Like)
						{
							if (pList[inc].Contains('*'))
							{
								pList[inc] = pList[inc].Replace('*', '%');
							}
							strOr = "(" + alias + "ArchiveID=" + archiveId + " and " + alias +
							"Field" + itemFID.ToString() + strOperator + "'%" + pList[inc] + "%')";
						}
						else
						{
							if (pList[inc].Contains('*'))
							{
								pList[inc] = pList[inc].Replace('*', '%');
								strOr = "(" + alias + "ArchiveID=" + archiveId + " and " + alias +
									"Field" + itemFID.ToString() + " Like '" + pList[inc] + "')";
							}
							else
							{
								strOr = "(" + alias + "ArchiveID=" + archiveId + " and " + alias +
									"Field" + itemFID.ToString() + strOperator + "'" + pList[inc] + "')";
							}
						}
					}
				}
				else
				{
					if (dataType == (int)FolderFieldType.DateTime & strOperator == "=")
					{
						pList[inc] = CreateBetweenStatement(pList[inc]);
						strOr = strOr + " or (" + alias + "ArchiveID=" + archiveId + " and " + alias +
							"Field" + itemFID.ToString() + pList[inc] + ")";
					}
					else
					{
						if (Operator == (int)SearchOperator.Like)
						{
							if (pList[inc].Contains('*'))
							{
								pList[inc] = pList[inc].Replace('*', '%');
							}
							strOr = strOr + " or (" + alias + "ArchiveID=" + archiveId + " and " + alias +
							"Field" + itemFID.ToString() + strOperator + "'%" + pList[inc] + "%')";
						}
						else
						{
							if (pList[inc].Contains('*'))
							{
								pList[inc] = pList[inc].Replace('*', '%');
								strOr = strOr + " or (" + alias + "ArchiveID=" + archiveId + " and " + alias +
									"Field" + itemFID.ToString() + " Like '" + pList[inc] + "')";
							}
							else
							{
								strOr = strOr + " or (" + alias + "ArchiveID=" + archiveId + " and " + alias +
									"Field" + itemFID.ToString() + strOperator + "'" + pList[inc] + "')";
							}
						}
					}
				}
			}

			return strOr;
		}

		/// <summary>
		/// Returns a date range with all possible date combinations, required when using GridBy documents or when searching by dynamic fields
		/// </summary>
		/// <param name="dataValue">Input datetime value</param>
		/// <returns>The formatted string</returns>
		/// <remarks></remarks>
		internal string CreateBetweenStatement(string dataValue)
		{
			string strWhere = " " + dataValue.ToLower();
			if (!dataValue.ToLower().Equals("is null"))
			{
				strWhere = "='" + dataValue.Replace("'", "''") + "'";

				DateTime dataDatetime;
				string startTime = "12:00:00 AM";
				string endTime = "11:59:59 PM";

				if (DateTime.TryParse(dataValue, out dataDatetime))
				{
					//12:00:00 AM
					if (dataValue.EndsWith("00:00:00") | dataValue.EndsWith("12:00:00 AM") | dataValue.Length <= 10)
					{
						strWhere = " between '" + dataDatetime.ToString("yyyy/MM/dd") + " " + startTime + "' and '" + dataDatetime.ToString("yyyy/MM/dd") + " " + endTime + "'";
					}
					else
					{
						strWhere = " between '" + dataDatetime.AddMinutes(-1).ToString("yyyy/MM/dd HH:mm:ss") + "' and '" + dataDatetime.AddMinutes(1).ToString("yyyy/MM/dd HH:mm:ss") + "'";
					}
				}
			}

			return strWhere;
		}

		#region Groups for sorting criteria after an "or" condition

		/// <summary>
		/// Returns the fields to search against, back into the search sequence
		/// </summary>
		/// <param name="Grouping">The grouping rule, 1&2|3</param>
		/// <param name="GroupingIntegers">Integer list extracted from grouping (1,2,3)</param>
		/// <param name="ListToGroup">The collection to search against</param>
		/// <remarks></remarks>
		private void ApplyGrouping(string Grouping, List<string> GroupingIntegers, ref List<string> ListToGroup)
		{

			if (ListToGroup.Count > 1)
			{
				Grouping = ReplaceGroupingString(Grouping, GroupingIntegers);

				Grouping = ReplaceWith_holdList(Grouping, ListToGroup, GroupingIntegers);

				if (Grouping.Trim().EndsWith("and"))
				{
					Grouping = Grouping.Substring(0, Grouping.LastIndexOf("and")).Trim();
				}
				else if (Grouping.Trim().EndsWith("or"))
				{
					Grouping = Grouping.Substring(0, Grouping.LastIndexOf("or")).Trim();
				}

				Grouping = EnsureGroupingParenthesis(Grouping);

				if (!string.IsNullOrEmpty(Grouping.Trim()))
				{
					Grouping = "(" + Grouping + ")";
					ListToGroup.Clear();
					ListToGroup.Add(Grouping);
				}
			}
		}

		/// <summary>
		/// Placeholders are used to track each integer in the string, to ensure appropriate replacements
		/// </summary>
		/// <param name="GroupingString"></param>
		/// <param name="GroupingIntegers"></param>
		/// <returns></returns>
		/// <remarks></remarks>
		private string ReplaceGroupingString(string GroupingString, List<string> GroupingIntegers)
		{
			string returnString = string.Empty;
			string replaceValue = string.Empty;
			int iGroupingListCounter = 0;
			int iLoop = 0;

			while (!string.IsNullOrEmpty(GroupingString))
			{
				if (iGroupingListCounter < GroupingIntegers.Count)
				{
					iLoop = GroupingString.IndexOf(GroupingIntegers[iGroupingListCounter]);
					if (iLoop > -1)
					{
						replaceValue = "[PLACEHOLDER" + GroupingIntegers[iGroupingListCounter] + "]";
						string holdReplaceValue = GroupingString.Substring(0, iLoop + GroupingIntegers[iGroupingListCounter].Length);
						holdReplaceValue = holdReplaceValue.Replace(GroupingIntegers[iGroupingListCounter], replaceValue);
						GroupingString = GroupingString.Substring(iLoop + GroupingIntegers[iGroupingListCounter].Length);
						returnString += holdReplaceValue;
					}
					else
					{
						GroupingString = string.Empty;
					}
				}
				else
				{
					returnString += GroupingString;
					GroupingString = string.Empty;
				}

				iGroupingListCounter++;
			}
			if (!string.IsNullOrEmpty(returnString.Trim()))
			{
				return returnString.Trim();
			}
			else
			{
				return GroupingString;
			}
		}

		/// <summary>
		/// Replaces the temporary integer in grouping with the respected criteria
		/// </summary>
		/// <param name="GroupingString">Placeholder grouping string</param>
		/// <param name="holdList">Value to insert into placeholder</param>
		/// <param name="GroupingIntegers"></param>
		/// <returns></returns>
		/// <remarks></remarks>
		private string ReplaceWith_holdList(string GroupingString, List<string> holdList, List<string> GroupingIntegers)
		{
			for (int i = 0; i <= holdList.Count - 1; i++)
			{
				GroupingString = GroupingString.Replace("[PLACEHOLDER" + GroupingIntegers[i] + "]", holdList[i]);
			}

			if (GroupingString.Substring(GroupingString.Length - 1) == "(")
			{
				GroupingString = GroupingString.Substring(0, GroupingString.LastIndexOf("("));
			}

			return GroupingString.Trim();
		}

		/// <summary>
		/// Ensures the proper rule is followed and returns an accurate grouping string
		/// </summary>
		/// <param name="GroupingString"></param>
		/// <returns></returns>
		/// <remarks></remarks>
		private string EnsureGroupingParenthesis(string GroupingString)
		{

			while (getOpenParenCount(GroupingString) > getClosedParenCount(GroupingString))
				GroupingString += ")";

			while (getOpenParenCount(GroupingString) < getClosedParenCount(GroupingString))
				GroupingString = GroupingString.Insert(0, "(");

			return GroupingString;
		}

		/// <summary>
		/// Returns the number of open parentheses in the SQL field
		/// </summary>
		/// <param name="grpString">SQL Query field</param>
		/// <returns>number of open parenetheses in the SQL Query</returns>
		/// <remarks></remarks>
		private int getOpenParenCount(string grpString)
		{
			MatchCollection tMatches = Regex.Matches(grpString, "[(]");

			return tMatches.Count;
		}

		/// <summary>
		/// Returns the number of closed parentheses in the SQL field
		/// </summary>
		/// <param name="grpString">SQL Query field</param>
		/// <returns>number of closed parenetheses in the SQL Query</returns>
		/// <remarks></remarks>
		private int getClosedParenCount(string grpString)
		{
			MatchCollection tMatches = Regex.Matches(grpString, "[)]");

			return tMatches.Count;
		}

		/// <summary>
		/// Removes a grouped item
		/// </summary>
		/// <param name="Grouping">The group, add or not add</param>
		/// <param name="itemToRemove">Property index value</param>
		/// <returns>The new search query</returns>
		/// <remarks></remarks>
		private string RemoveItemFromGrouping(string Grouping, string itemToRemove)
		{
			string sqlGroup = Grouping;
			List<string> holdItems = new List<string>();
			int charLocation = 0;
			int holdLength = sqlGroup.Length;

			while (charLocation < holdLength)
			{
				string tmpHold = "";
				charLocation = sqlGroup.IndexOf("(");
				if (charLocation > 0)
				{
					tmpHold = sqlGroup.Substring(0, charLocation);
					holdItems.Add(tmpHold);
					sqlGroup = sqlGroup.Substring(charLocation);
				}
				else if (charLocation == -1)
				{
					// there is no "(" left to parse
					holdItems.Add(sqlGroup);
					charLocation = holdLength;
				}
				else
				{
					charLocation = sqlGroup.IndexOf(")");
					tmpHold = sqlGroup.Substring(0, charLocation + 1);
					holdItems.Add(tmpHold);
					sqlGroup = sqlGroup.Substring(charLocation + 1);
				}
				// if charlocation = -1 then there is no more "(" to find,

			}

			for (int i = 0; i < holdItems.Count; i++)
			{
				bool bHoldItemsHavPa = false;
				if (holdItems[i].LastIndexOf("(") >= 0)
				{
					bHoldItemsHavPa = true;
					holdItems[i] = holdItems[i].Substring(1, holdItems[i].Length - 2);
				}

				int iItemLocation = holdItems[i].IndexOf(itemToRemove);
				if (iItemLocation >= 0)
				{
					string firstStatement = holdItems[i].Substring(0, iItemLocation);
					string lastStatement = ParseToInteger(holdItems[i].Substring(iItemLocation + itemToRemove.Length));
					holdItems[i] = firstStatement + lastStatement;

					// do some cleanup as we go alone, removing trailing and or anomalies
					if (holdItems[i].Trim().ToLower().EndsWith("or"))
					{
						holdItems[i] = holdItems[i].Substring(0, holdItems[i].LastIndexOf("or")).Trim();
					}
					else if (holdItems[i].Trim().ToLower().EndsWith("and"))
					{
						holdItems[i] = holdItems[i].Substring(0, holdItems[i].LastIndexOf("and")).Trim();
					}
				}

				if (bHoldItemsHavPa & !string.IsNullOrEmpty(holdItems[i]))
				{
					holdItems[i] = "(" + holdItems[i] + ")";
				}

			}

			string reformattedGroup = "";

			foreach (string str in holdItems)
			{
				reformattedGroup += str;
			}

			if (reformattedGroup.Trim().ToLower().EndsWith("or"))
			{
				reformattedGroup = reformattedGroup.Substring(0, reformattedGroup.LastIndexOf("or")).Trim();
			}
			else if (reformattedGroup.Trim().ToLower().EndsWith("and"))
			{
				reformattedGroup = reformattedGroup.Substring(0, reformattedGroup.LastIndexOf("and")).Trim();
			}

			if (reformattedGroup.Trim().ToLower().StartsWith("or"))
			{
				reformattedGroup = reformattedGroup.Substring(reformattedGroup.IndexOf("or") + 2).Trim();
			}
			else if (reformattedGroup.Trim().ToLower().StartsWith("and"))
			{
				reformattedGroup = reformattedGroup.Substring(reformattedGroup.IndexOf("and") + 3).Trim();
			}


			return reformattedGroup;

		}

		/// <summary>
		/// Parses user input from search criteria to numeric value
		/// </summary>
		/// <param name="StringToParse">The user input</param>
		/// <returns>The integer value</returns>
		/// <remarks></remarks>
		private string ParseToInteger(string StringToParse)
		{
			string returnString = string.Empty;
			int iReturn = 0;
			for (int i = 0; i < StringToParse.Length; i++)
			{
				if (Int32.TryParse(StringToParse[i].ToString(), out iReturn))
				{
					returnString = StringToParse.Substring(i);
					break;
				}
			}

			return returnString;

		}

		/// <summary>
		/// Returns list of items enclosed in curly brackets
		/// </summary>
		/// <param name="GroupingString">The search criteria</param>
		/// <returns>List(of String), empty if there are no values to return</returns>
		/// <remarks></remarks>
		private List<string> IntegersFromGrouping(string GroupingString)
		{
			List<string> iString = new List<string>();
			string holdValue = string.Empty;
			int iNumber = 0;
			for (int i = 0; i < GroupingString.Length; i++)
			{
				if (Int32.TryParse(GroupingString[i].ToString(), out iNumber))
				{
					holdValue += iNumber.ToString();
					if (i == GroupingString.Length - 1)
					{
						iString.Add(holdValue);
					}
				}
				else
				{
					if (!string.IsNullOrEmpty(holdValue))
					{
						iString.Add(holdValue);
						holdValue = string.Empty;
					}
				}
			}

			return iString;
		}
		#endregion

		#region Revisions
		public Result RevDocument(int FilterArchive, int FilterDocument, string UserName = "")
		{
			if (!string.IsNullOrEmpty(UserName))
				AuthenticatedUser = UserName;

			// uses the ssgs_AllRevisions
			Result selectedDocuments = new Result();
			selectedDocuments.Docs = new List<Doc>();
			// pass in the archive
			SqlCommand oCmd = new SqlCommand();
			oCmd.Connection = oConn;

			// pass in the archive
			string sqlCmd = RevDocColumns(ref oCmd, FilterArchive, FilterDocument);

			oCmd.CommandText = sqlCmd;

			// get the records
			SqlDataReader oReader = oCmd.ExecuteReader(CommandBehavior.KeyInfo);
			if (oReader.HasRows)
				DocListFromReader(ref oReader, ref selectedDocuments);
			oReader.Close();
			oCmd.Dispose();

			// handle multiple versions
			if (selectedDocuments != null && selectedDocuments.Docs != null)
			{
				if (selectedDocuments.Count != selectedDocuments.Docs.Count)
				{
					selectedDocuments.Count = selectedDocuments.Docs.Count;
				}
			}

			return selectedDocuments;
		}

		/// <summary>
		/// Returns a string with the columns to select explicity from the database
		/// </summary>
		/// <param name="oCmd">SQL Command with connection already set</param>
		/// <param name="FilterArchive">The archive to filter the return columns with</param>
		/// <param name="FilterDoc">The doc to filter against</param>
		/// <returns>String, the column names</returns>
		/// <remarks></remarks>
		private string RevDocColumns(ref SqlCommand oCmd, int FilterArchive, int FilterDoc)
		{
			return RevDocColumns(ref oCmd, 0, 0, FilterArchive, new int[] { FilterDoc }, true, null, null);
		}

		/// <summary>
		/// Returns a string with the columns to select explicity from the database
		/// </summary>
		/// <param name="oCmd">SQL Command with connection already set</param>
		/// <param name="FilterArchive">The archive to filter the return columns with</param>
		/// <param name="FilterDoc">The doc to filter against</param>
		/// <returns>String, the column names</returns>
		/// <remarks></remarks>
		private string RevDocColumns(ref SqlCommand oCmd, int Page, int PageLength, int FilterArchive, int[] FilterDoc, bool LimitResult, List<string> FieldWhere, List<string> TableFieldWhere)
		{
			string filterTableFields = string.Empty;

			if (TableFieldWhere != null && TableFieldWhere.Count > 0)
			{
				filterTableFields = string.Join(" and ", TableFieldWhere.ToArray());
			}

			oCmd.CommandType = CommandType.StoredProcedure;
			oCmd.CommandText = "ssgs_GetAllRevisions";
			oCmd.Parameters.Add("@ArchiveId", SqlDbType.Int).Value = FilterArchive;

			if (filterTableFields != string.Empty)
			{
				oCmd.Parameters.Add("@FilterTableFields", SqlDbType.VarChar).Value = filterTableFields;
			}

			oCmd.Parameters.Add("@UserName", SqlDbType.VarChar).Value = AuthenticatedUser;

			if (LimitResult)
			{
				oCmd.Parameters.Add("@LimitTableFieldResult", SqlDbType.Bit).Value = LimitResult;
			}

			string sqlCmd = string.Empty;

			SqlDataReader oReader = oCmd.ExecuteReader();

			if (oReader.HasRows)
			{
				oReader.Read();
				sqlCmd = oReader.GetString(0);
			}

			oReader.Close();

			oCmd.CommandType = CommandType.Text;

			string fieldWhere = string.Empty;

			if (FieldWhere != null && FieldWhere.Count > 0)
			{
				fieldWhere = " and " + string.Join(" and ", FieldWhere.ToArray());

				if (filterTableFields != null && filterTableFields != string.Empty)
				{
					fieldWhere = fieldWhere + " and " + filterTableFields;
				}
			}
			else if (filterTableFields != null && filterTableFields != string.Empty)
			{
				fieldWhere = " and " + filterTableFields;
			}


			string SelectCmd = "Select " + sqlCmd + " where f.archiveid=@ArchiveId " + fieldWhere;
			SelectCmd = SelectCmd.TrimEnd(' ');

			// Add Docs
			if (FilterDoc != null && FilterDoc.Length > 0)
			{
				string[] DocIdList = new string[FilterDoc.Length];
				for (int i = 0; i <= FilterDoc.Length - 1; i++)
				{
					DocIdList[i] = string.Format("@DocId{0}", i);
					oCmd.Parameters.Add(DocIdList[i], SqlDbType.Int).Value = FilterDoc[i];
				}
				SelectCmd = SelectCmd + " and f.docid in (select docid from ssarchive" + FilterArchive.ToString() + " where rootversionid = (select rootversionid from ssarchive" + FilterArchive.ToString() + " where docid =" + DocIdList[0].ToString() + "))";
			}
			if (PageLength >= 1)
			{
				SelectCmd = "select * from (" + SelectCmd + ") as docRecords where docRecords.ssRow_Num between @PageStart and @PageEnd";
				oCmd.Parameters.Add("@PageStart", SqlDbType.Int).Value = Page * PageLength - (PageLength - 1);
				oCmd.Parameters.Add("@PageEnd", SqlDbType.Int).Value = PageLength * Page;
			}

			return SelectCmd;
		}

        /// <summary>
        /// Returns the root version id given a known vesion docid and archiveid.
        /// </summary>
        /// <param name="docid">Requested docid to retrieve root version from.</param>
        /// <param name="archiveid">Requested archiveid of requested root version.</param>
        /// <returns>Root version id of requested file.</returns>
        public int GetRootVersionID(int docid, int archiveid)
        {
            int RootVersionID = -1; // ergo false
			using (SqlCommand oCmd = new SqlCommand())
			{
				oCmd.Connection = oConn;

				try
				{
					if (IsArchiveRevisionControl(archiveid))
					{
						oCmd.Parameters.Clear();
						oCmd.CommandText = "select rootversionid from ssarchive" + archiveid.ToString() + " where docid = @docID";
						oCmd.Parameters.AddWithValue("@docID", docid);
						RootVersionID = (int)oCmd.ExecuteScalar();
					}
				}
				catch (Exception e)
				{

				}
				finally
				{
					oCmd.Dispose();
				}
			}
            return RootVersionID;
        }

		/// <summary>
		/// Returns whether an archive is under revision control
		/// </summary>
		/// <param name="archiveid">The archive to check</param>
		/// <returns>True if the archive has revision control set</returns>
		private bool IsArchiveRevisionControl(int archiveid)
		{
			string selectCmd = "select [Properties] from ssarchives where iid = @archiveID";
			using (SqlCommand oCmd = new SqlCommand(selectCmd, oConn))
			{
				oCmd.Parameters.AddWithValue("@archiveID", archiveid);
				return ((int)oCmd.ExecuteScalar() & (int)FolderOptions.RevisionControl) == (int)FolderOptions.RevisionControl;
			}
		}

		/// <summary>
		/// Takes in a key and returns FieldID. Used to parse dynamic search queries.
		/// </summary>
		/// <param name="key">String from dynamic search, should be a FieldID.</param>
		/// <returns>FieldID if an acceptable key is passed in else the key.</returns>
		private string ParseFieldID(string key)
        {
			string fieldId = key;
            if (!string.IsNullOrEmpty(key) && !key.ToLower().StartsWith("field"))
            {
				int testLetter = 0;
				string start = key.Substring(0, 1);
				if (int.TryParse(start, out testLetter)) // Is there a number to skip over?
                {
					if (testLetter > 0)
                    {
						int ind = key.IndexOf('_');
						if (ind > -1)
                        {
							fieldId = key.Substring(ind + 1);
                        }
                    }
				}
            }

			return fieldId;
        }

		/// <summary>
		/// Returns the last document id (docid) for a document.
		/// </summary>
		/// <param name="ArchiveId">Origin version archive id for document.</param>
		/// <param name="DocId">Original version docid for document.</param>
		/// <returns>Last version's docid if success, else returns original docid passed in.</returns>
		private int GetMaxIdForCS(int ArchiveId, int DocId)
		{
			int nextId = DocId;
			
			string selectCmd = "select max(docid) from ssarchive" + ArchiveId.ToString() + " where rootversionid = (select rootversionid from ssarchive" + ArchiveId.ToString() + " where docid = @docID)";
			using (SqlCommand oCmd = new SqlCommand(selectCmd, oConn))
			{
				try
				{
					oCmd.Parameters.AddWithValue("@docID", DocId);
					nextId = (int)oCmd.ExecuteScalar();
				}
				catch { }
			}

			return nextId;
		}

		/// <summary>
		/// Returns only the table field (tf.) criteria of a where clause
		/// </summary>
		/// <param name="WhereClause">The where clause to parse</param>
		/// <returns>The table field criteria, or the original where clause if none were found</returns>
		private string ParseTfWhere(string WhereClause)
		{
			string whereClause = WhereClause;
			List<string> whereItems = new List<string>();
			int splitIndex = -1;
			int joinType = 0;

			if (whereClause.ToLower().Contains(" and "))
			{
				while (!string.IsNullOrEmpty(whereClause))
				{
					splitIndex = whereClause.IndexOf(" and ");
					if (splitIndex > -1)
					{
						whereItems.Add(whereClause.Substring(0, splitIndex).Trim());
						whereClause = whereClause.Substring(splitIndex + 4).Trim();
					}
					else
					{
						whereItems.Add(whereClause.Trim());
						whereClause = string.Empty;
					}
				}
			}
			else if (whereClause.ToLower().Contains(" or "))
			{
				joinType = 1;
				while (!string.IsNullOrEmpty(whereClause))
				{
					splitIndex = whereClause.IndexOf(" or ");
					if (splitIndex > -1)
					{
						whereItems.Add(whereClause.Substring(0, splitIndex).Trim());
						whereClause = whereClause.Substring(splitIndex + 4).Trim();
					}
					else
					{
						whereItems.Add(whereClause.Trim());
						whereClause = string.Empty;
					}
				}
			}

			if (whereItems.Count > 0)
			{
				for (int i = whereItems.Count - 1; i > -1; i--)
				{
					if (!whereItems[i].StartsWith("tf."))
					{
						whereItems.RemoveAt(i);
					}
				}

				if (whereItems.Count > 1)
				{
					if (joinType == 0)
					{
						whereClause = string.Join(" and ", whereItems.ToArray());
					}
					else if (joinType == 1)
					{
						whereClause = string.Join(" or ", whereItems.ToArray());
					}
				}
				else if (whereItems.Count == 1)
				{
					whereClause = whereItems[0];
				}
			}

			if (string.IsNullOrEmpty(whereClause))
			{
				whereClause = WhereClause;
			}

			return whereClause;
		}

		/// <summary>
		/// Returns a list of all documents in a revision chain
		/// </summary>
		/// <param name="VersionArchiveID">The archive id on a revision chain</param>
		/// <param name="ParentRootID">The root document id (docid)</param>
		/// <param name="ParentFieldID">The field to use that relates back to the root document id</param>
		/// <param name="VersionFieldID">The field associated with the document version number</param>
		/// <returns>A list of revision objects</returns>
		/// <remarks></remarks>
		public List<Ixretix.Objects.Revision> GetRevisions(int VersionArchiveID, int ParentRootID, int ParentFieldID, int VersionFieldID)
		{

			// pass in the archive
			SqlCommand oCmd = new SqlCommand();
			oCmd.Connection = oConn;
			oCmd.CommandText = "select DocID, Field" + VersionFieldID + " from ssFields where Field" + ParentFieldID + " = @ParentRootID and ArchiveID = @VersionArchiveID";
			oCmd.Parameters.Add("@ParentRootID", SqlDbType.Int).Value = ParentRootID;
			oCmd.Parameters.Add("@VersionArchiveID", SqlDbType.Int).Value = VersionArchiveID;
			List<Ixretix.Objects.Revision> revisions = new List<Ixretix.Objects.Revision>();
			// get the records
			SqlDataReader oReader = oCmd.ExecuteReader();

			while (oReader.Read())
			{
				Ixretix.Objects.Revision myVersion = new Ixretix.Objects.Revision();
				myVersion.DocId = oReader.GetInt32(0);
				myVersion.Version = Convert.ToInt32(oReader.GetValue(1));
				revisions.Add(myVersion);
			}
			oReader.Close();

			oCmd.Parameters.Clear();

			return revisions;
		}
		#endregion
		/// <summary>
		/// Returns a result from a ssgs_archiveData sproc, defined by Document ID and Archive
		/// </summary>
		/// <param name="FilterArchive">The Archive to search in</param>
		/// <param name="FilterDocument">The Document ID to search in, the ssgs_Archive fields should have a uniqueue row for this parameter pair</param>
		/// <returns>a Result object</returns>
		/// <remarks></remarks>
		public Result Document(int FilterArchive, int FilterDocument, string UserName = "")
		{
			if (!string.IsNullOrEmpty(UserName))
				AuthenticatedUser = UserName;

			// let's get the root document if we can
			Result selectedDocuments = new Result();
			selectedDocuments.Docs = new List<Doc>();
			// pass in the archive
			SqlCommand oCmd = new SqlCommand();
			oCmd.Connection = oConn;
			int lookDocument = FilterDocument;
			oCmd.CommandText = "select rootversionid from ssarchive" + FilterArchive.ToString() + " where docid =@DocID";
			oCmd.Parameters.Add("@DocID", SqlDbType.Int).Value = FilterDocument;
			try
			{
				lookDocument = (int)oCmd.ExecuteScalar();
			}
			catch
			{ }
			oCmd.Parameters.Clear();

			// pass in the archive
			string sqlCmd = DocColumns(ref oCmd, FilterArchive, lookDocument);

			oCmd.CommandText = sqlCmd;

			// get the records
			SqlDataReader oReader = oCmd.ExecuteReader(CommandBehavior.KeyInfo);
			if (VersionId > 0)
			{
				VersionId = FilterArchive;
			}
			if (oReader.HasRows)
				DocListFromReader(ref oReader, ref selectedDocuments);
			oReader.Close();
			oCmd.Dispose();

			// handle multiple versions
			if (selectedDocuments != null && selectedDocuments.Docs != null)
			{
				if (selectedDocuments.Count != selectedDocuments.Docs.Count)
				{
					selectedDocuments.Count = selectedDocuments.Docs.Count;
				}
			}

			return selectedDocuments;
		}

		/// <summary>
		/// Returns an array containing the file path and file type
		/// </summary>
		/// <param name="FilterArchive">The archive to get the file details</param>
		/// <param name="DocumentId">Document Id to use to get file details</param>
		/// <returns>array, 0 is the file path, 1 is the document type</returns>
		/// <remarks></remarks>
		public string[] DocumentFileDetail(int FilterArchive, int DocumentId)
		{
			// start dbl check file path
			SqlCommand sqlCmd = new SqlCommand();

			sqlCmd.CommandText = "Select FilePath, FileType from ssArchive" + FilterArchive + " where docid=@docid";
			sqlCmd.Parameters.Add(new SqlParameter("@docid", DocumentId));
			sqlCmd.Connection = oConn;

			string filePath = string.Empty;
			string fileType = string.Empty;
			SqlDataReader objSdr = sqlCmd.ExecuteReader();

			while (objSdr.Read())
			{
				filePath = objSdr.GetString(0);
				fileType = objSdr.GetString(1);
			}
			objSdr.Close();

			sqlCmd.Dispose();

			return new string[2] { filePath, fileType };
		}


		#region Permissions

		private FolderOptions GetFolderOptions(int FilterArchive)
		{
			FolderOptions options = FolderOptions.NoOptions;

			SqlCommand sqlCmd = new SqlCommand();

			try
			{
				sqlCmd.Connection = oConn;
				sqlCmd.CommandText = "select properties from ssarchives where iid = " + FilterArchive.ToString();
				options = (FolderOptions)sqlCmd.ExecuteScalar();
			}
			catch  {  }

			sqlCmd.Dispose();

			return options;

		}

		/// <summary>
		/// Returns a document path to a specific document indicated by the ArchiveID and DocID
		/// </summary>
		/// <param name="DocumentId">DocumentId - docid of the document</param>
		/// <param name="ArchiveId">The archive of the document</param>
		/// <returns>DocumentPath converted to a direct path to the document</returns>
		/// <remarks></remarks>
		private string GetDocumentPath(int DocumentId, int ArchiveId)
		{
			string[] returnVal = DocumentFileDetail(ArchiveId, DocumentId);
			string path = returnVal[0];
			string fileId = fileIdToName(DocumentId);
			string subPath = getPartitionPath(fileId);
			path = path + "\\" + subPath + fileId + returnVal[1];
			return path;
		}

		/// <summary>
		/// Returns a string that is a an 8 digit hexadecimal based on integer passed in
		/// </summary>
		/// <param name="Id">Integer to make into a Hexadecimal string (as int)</param>
		/// <returns>File storage folder (as string)</returns>
		/// <remarks></remarks>
		private string fileIdToName(int Id)
		{
			try
			{
				string hexString = Id.ToString("X");
				int i = 8 - hexString.Length;
				for (int x = 1; x <=  i; x++)
				{
					hexString = "0" + hexString;
				}

				return hexString;
			}
			catch (Exception ex)
			{
				return null;
			}
		}

		/// <summary>
		/// Returns the partition path based on a 8 digit hex string
		/// </summary>
		/// <param name="HexFileName">A 8-char string with the hexadecimal version of the docid or iid depending on the table to look in</param>
		/// <returns>File storage folder (as string)</returns>
		/// <remarks></remarks>
		private string getPartitionPath(string HexFileName)
		{
			try
			{
				if (HexFileName.Length == 8)
				{
					string partitionPath = HexFileName.Substring(0, 2) + "\\" + HexFileName.Substring(2, 2) + "\\" +
						HexFileName.Substring(4, 2) + "\\";
					return partitionPath;
				}
				else
				{
					// File Pathing Error: File name needs to be 8 digits
					return null;
				}
			}
			catch (Exception ex)
			{
				return null;
			}
		}

		#endregion

		#region "private doc access functions"

		/// <summary>
		/// Returns a string with the columns to select explicity from the database
		/// </summary>
		/// <param name="oCmd">SQL Command with connection already set</param>
		/// <param name="Page">The page number to start the return at, set to 0 to return all</param>
		/// <param name="PageLength">The length of the page</param>
		/// <param name="FilterArchive">The archive to filter the return columns with</param>
		/// <returns>String, the column names</returns>
		/// <remarks></remarks>
		private string DocColumns(ref SqlCommand oCmd, int Page, int PageLength, int FilterArchive)
		{
			return DocColumns(ref oCmd, Page, PageLength, FilterArchive, null, true, null, null);
		}

		/// <summary>
		/// Returns a string with the columns to select explicity from the database
		/// </summary>
		/// <param name="oCmd">SQL Command with connection already set</param>
		/// <param name="Page">The page number to start the return at, set to 0 to return all</param>
		/// <param name="PageLength">The length of the page</param>
		/// <param name="FilterArchive">The archive to filter the return columns with</param>
		/// <param name="FieldWhere">A list containing a set of where criteria to append to query statement (fields)</param>
		/// <param name="TableFieldWhere">A list containing a set of where criteria to append to query statement (table fields)</param>
		/// <returns>String, the column names</returns>
		/// <remarks></remarks>
		private string DocColumns(ref SqlCommand oCmd, int Page, int PageLength, int FilterArchive, List<string> FieldWhere, List<string> TableFieldWhere, bool UsingMv = false, bool LimitResults = true, bool LimitRowCount = true, SearchSort Sort = null)
		{
			return DocColumns(ref oCmd, Page, PageLength, FilterArchive, null, LimitResults, FieldWhere, TableFieldWhere, UsingMv,LimitRowCount, Sort);
		}

		/// <summary>
		/// Returns a string with the columns to select explicity from the database
		/// </summary>
		/// <param name="oCmd">SQL Command with connection already set</param>
		/// <param name="FilterArchive">The archive to filter the return columns with</param>
		/// <param name="FilterDoc">The doc to filter against</param>
		/// <returns>String, the column names</returns>
		/// <remarks></remarks>
		private string DocColumns(ref SqlCommand oCmd, int FilterArchive, int FilterDoc)
		{
			return DocColumns(ref oCmd, 0, 0, FilterArchive, new int[] { FilterDoc }, false, null, null);
		}

		/// <summary>
		/// Returns a string with the columns to select explicity from the database
		/// </summary>
		/// <param name="oCmd">SQL Command with connection already set</param>
		/// <param name="FilterArchive">The archive to filter the return columns with</param>
		/// <param name="FilterDoc">The doc to filter against</param>
		/// <returns>String, the column names</returns>
		/// <remarks></remarks>
		private string DocColumns(ref SqlCommand oCmd, int FilterArchive, int[] FilterDoc)
		{
			return DocColumns(ref oCmd, 0, 0, FilterArchive, FilterDoc, false, null, null);
		}

		/// <summary>
		/// Returns a string with the columns to select explicity from the database
		/// </summary>
		/// <param name="oCmd">SQL Command with connection already set</param>
		/// <param name="Page">The page number to start the return at, set to 0 to return all</param>
		/// <param name="PageLength">The length of the page</param>
		/// <param name="FilterArchive">The archive to filter the return columns with</param>
		/// <param name="FilterDoc">The doc to filter against</param>
		/// <param name="LimitResult">Will limit the return results of fields based on what fields the requester is allowed to view</param>
		/// <param name="FieldWhere">A list containing a set of where criteria to append to query statement (fields)</param>
		/// <param name="TableFieldWhere">A list containing a set of where criteria to append to query statement (table fields), second criteria will be through and statement</param>
		/// <returns>String, the column names</returns>
		/// <remarks></remarks>
		private string DocColumns(ref SqlCommand oCmd, int Page, int PageLength, int FilterArchive, int[] FilterDoc, bool LimitResult, List<string> FieldWhere, List<string> TableFieldWhere, bool UsingMv = false, bool LimitRowCount = true, SearchSort Sort = null)
		{
			string filterTableFields = string.Empty;

			if (TableFieldWhere != null && TableFieldWhere.Count > 0)
			{
				filterTableFields = string.Join(" and ", TableFieldWhere.ToArray());
			}

			oCmd.CommandType = CommandType.StoredProcedure;
			oCmd.CommandText = "ssgs_ArchiveData";
			oCmd.Parameters.Add("@ArchiveId", SqlDbType.Int).Value = FilterArchive;
			oCmd.Parameters.Add("@VersionId", SqlDbType.Int).Value = VersionId;
			oCmd.Parameters.Add("@UsingMv", SqlDbType.Bit).Value = UsingMv;
			oCmd.Parameters.Add("@LimitRowCount", SqlDbType.Bit).Value = LimitRowCount;

			if (!string.IsNullOrEmpty(filterTableFields))
            {
				filterTableFields = EnsureGroupingParenthesis(filterTableFields);
				oCmd.Parameters.Add("@FilterTableFields", SqlDbType.VarChar).Value = filterTableFields;
			}

			oCmd.Parameters.Add("@UserName", SqlDbType.VarChar).Value = AuthenticatedUser;

			if (LimitResult)
			{
				oCmd.Parameters.Add("@LimitTableFieldResult", SqlDbType.Bit).Value = LimitResult;
			}

			string sqlCmd = string.Empty;

			SqlDataReader oReader = oCmd.ExecuteReader();

			if (oReader.HasRows)
			{
				oReader.Read();
				sqlCmd = oReader.GetString(0);
			}

			oReader.Close();

			oCmd.CommandType = CommandType.Text;

			string fieldWhere = string.Empty;

			if (FieldWhere != null && FieldWhere.Count > 0)
			{
				fieldWhere = string.Join(" and ", FieldWhere.ToArray());
				fieldWhere = EnsureGroupingParenthesis(fieldWhere);

				if (filterTableFields != null && filterTableFields != string.Empty)
				{
					if (UsingMv == true)
					{
						fieldWhere = fieldWhere + " or " + filterTableFields; // append
					}
					else
					{
						fieldWhere = fieldWhere + " and " + filterTableFields; // strip
					}
					fieldWhere = "(" + fieldWhere + ")";
					fieldWhere = EnsureGroupingParenthesis(fieldWhere);
				}
				fieldWhere = " and " + fieldWhere;
			}
			else if (filterTableFields != null && filterTableFields != string.Empty)
			{
				fieldWhere = " and " + filterTableFields;
			}

			if (VersionId != 0)
			{
				oCmd.Parameters.Add("@VersionArchiveId", SqlDbType.Int).Value = VersionId;
			}
			else
			{
				oCmd.Parameters.Add("@VersionArchiveId", SqlDbType.Int).Value = FilterArchive;
			}

			string SelectCmd = "Select " + sqlCmd + " where f.archiveid=@VersionArchiveId " + fieldWhere;
			SelectCmd = SelectCmd.TrimEnd(' ');

			// Add Docs
			if (FilterDoc != null && FilterDoc.Length > 0)
			{
				string[] DocIdList = new string[FilterDoc.Length];
				for (int i = 0; i <= FilterDoc.Length - 1; i++)
				{
					DocIdList[i] = string.Format("@DocId{0}", i);
					oCmd.Parameters.Add(DocIdList[i], SqlDbType.Int).Value = FilterDoc[i];
				}

				SelectCmd = SelectCmd + string.Format(" and f.docid in ({0})", string.Join(", ", DocIdList));
			}
			if (PageLength >= 1)
			{
				SelectCmd = "select * from (" + SelectCmd + ") as docRecords where docRecords.ssRow_Num between @PageStart and @PageEnd";
				oCmd.Parameters.Add("@PageStart", SqlDbType.Int).Value = Page * PageLength - (PageLength - 1);
				oCmd.Parameters.Add("@PageEnd", SqlDbType.Int).Value = PageLength * Page;
			}

			if(Sort != null && Sort.SortColumns.Count > 0)
            {
				SelectCmd = InjectSort(SelectCmd, Sort);
            }

			return SelectCmd;
		}

		/// <summary>
		/// Injects an order by on the ssgs_archivedata query
		/// </summary>
		/// <param name="SqlQuery">Full query</param>
		/// <param name="Sort">sort object which identifies sort fields</param>
		/// <returns>the full query with modifications to order by</returns>
		private string InjectSort(string SqlQuery, SearchSort Sort)
        {
			// get fields for order by
			SqlQuery = SqlQuery.Replace("(order by f.docid desc)", "(order by " + string.Join(",", Sort.SortColumns.Select(f => f.GetSqlColumnWithSort())) + ")");

			if(Sort.SortColumns.Exists(f => f.SortType == SortColumn.SortFieldType.MultiValue))
            {
				SqlQuery = SqlQuery.Replace("a on a.docid = f.docid ", "a on a.docid = f.docid outer apply (select top 1 " + string.Join(",", Sort.SortColumns.Where(f => f.SortType == SortColumn.SortFieldType.MultiValue).Select(f => $"ssmvfields.field{f.FieldID}")) + " from ssMVFields where ssmvfields.DocID = f.DocID and ssMVFields.ArchiveID = f.ArchiveID) mv ");
            }

			return SqlQuery;


		}

		/// <summary>
		/// Returns the SQL query if content search is used
		/// </summary>
		/// <param name="SqlQuery">The SQL Query to modify</param>
		/// <param name="Column">The column to inject</param>
		/// <returns>the injected SQL string, including col to query</returns>
		private string AddColToDocRecordsQuery(string SqlQuery, SortColumn Column)
        {
			string subQuery = Column.GetSqlColumn() + " as " + Column.GetSqlFieldAlias();
			return SqlQuery.Replace("from ssFields f join ssArchive", "," + subQuery + " from ssFields f join ssArchive");

		}

		/// <summary>
		/// Creates a Document list from SQL reader values
		/// </summary>
		/// <param name="oReader">The SQL reader</param>
		/// <param name="selectedDocuments">The Result object (empty when called)</param>
		/// <remarks></remarks>
		private void DocListFromReader(ref SqlDataReader oReader, ref Result selectedDocuments, bool usingMv = false, bool removeDupes = false)
		{
			Doc oDoc = null;
			int i = 0;
			List<int> iPKTrack = new List<int>();
			// custom field data
			List<Field> lstArchiveFields = new List<Field>();

			while (oReader.Read())
			{
				if (i == 0)
				{
					selectedDocuments.Count = Convert.ToInt32(oReader.GetValue(1));
					selectedDocuments.FolderOptions = (FolderOptions)Convert.ToInt32(oReader.GetValue(3));
				}
				i++;
				// the sql query for asc/desc should sort all duplicates back and forth, if there are duplicates in the data set
				bool bIsDup = false;

				oDoc = new Doc();

				oDoc.Id = oReader.GetInt32(5);

				if (removeDupes)
				{
					if (iPKTrack.Contains(oDoc.Id))
					{
						bIsDup = true;
						selectedDocuments.Count--;
					}
					else
					{
						iPKTrack.Add(oDoc.Id);
					}
				}

				if (!bIsDup)
				{
					if ((oReader.GetValue(0).ToString()) != "")
					{
						oDoc.TID = Convert.ToInt32(oReader.GetValue(0));  //tracking id
					}

					int iArchive = oReader.GetInt32(4);
					// use the first iteration to create the columns we need...

					if (lstArchiveFields.Count == 0)
					{
						// get the archive fields
						if (VersionId == 0)
						{
							lstArchiveFields = GetArchiveFields(ref oConn, iArchive);
						}
						else
						{
							lstArchiveFields = GetArchiveFields(ref oConn, VersionId);
						}


					}

					oDoc.Id = oReader.GetInt32(5);

					if (!oReader.IsDBNull(6))
					{
						oDoc.FileType = oReader.GetString(6);
					}

					int iVisibleBegin = 7;

					if ((selectedDocuments.FolderOptions & FolderOptions.RevisionControl) == FolderOptions.RevisionControl)
					{
						oDoc.RootVersionID = oReader.GetInt32(7);
						oDoc.Version = oReader.GetInt32(8);
						oDoc.RevisionOptions = oReader.GetInt32(9);
						if (!oReader.IsDBNull(10))
						{
							oDoc.User_Name = oReader.GetString(10);
						}
						iVisibleBegin = 11;
					}


					List<FieldItem> fi = new List<FieldItem>();
					int iReaderHidden = oReader.FieldCount - oReader.VisibleFieldCount;

					for (int x = iVisibleBegin; x < oReader.FieldCount - iReaderHidden; x++)
					{
						FieldItem vi = new FieldItem();
						// need the fieldname
						string FieldName = oReader.GetSchemaTable().Rows[x].ItemArray[0].ToString();
						vi.VAL = Convert.ToString(oReader.GetValue(x), CultureInfo.InvariantCulture);

						if (lstArchiveFields.Exists(f => f.Name.Equals(FieldName)))
						{
							Field myField = lstArchiveFields.Where(f => f.Name.Equals(FieldName)).First();

							if (myField.Type == (int)FolderFieldType.DateTime)
							{
								List<string> currdate = new List<string>();
								currdate.Add(vi.VAL);
								vi.VAL = FormatDates(currdate)[0];
							}

							vi.ID = myField.ID;
							if ((myField.Prop & (int)FolderFieldProperty.Multivalue) == (int)FolderFieldProperty.Multivalue)
							{
								string getFieldName = "Field" + vi.ID;
								List<string> mvList = GetMVData(getFieldName, iArchive, oDoc.Id);
								if (mvList != null && mvList.Count > 0)
								{
									if (myField.Type == (int)FolderFieldType.DateTime)
									{
										List<string> currdate = FormatDates(mvList);
										((List<string>)vi.MVAL).AddRange(currdate.ToArray());
									}
									else
									{
										((List<string>)vi.MVAL).AddRange(mvList.ToArray());
									}

								}
							}
							fi.Add(vi);
						}
						else if (FieldName.Equals("CSHits"))
						{
							oDoc.Hits = oReader.GetInt32(x);
						}

					}

					// sort order
					List<FieldItem> sortedFields = new List<FieldItem>();
					foreach (var field in lstArchiveFields)
					{
						foreach (var fieldItem in fi)
						{
							if (field.ID == fieldItem.ID)
							{
								if (!sortedFields.Contains(fieldItem))
								{
									sortedFields.Add(fieldItem);
								}
							}
						}
					}

					if (sortedFields.Count == fi.Count)
					{
						// sorting was successful, use it
						oDoc.Fields = sortedFields.ToArray();
					}
                    else
                    {
						//nope, use the default
						oDoc.Fields = fi.ToArray();
					}

					if ((oDoc.RevisionOptions & (int)SSDTS.RevisionOptions.IsLocked) == (int)SSDTS.RevisionOptions.IsLocked)
					{
						SwapWithPublished(iArchive, ref oDoc);
					}

					selectedDocuments.Docs.Add(oDoc);
				}
			}
		}
		/// <summary>
		/// This function is used when the revision options are set to publish on approval
		/// </summary>
		/// <param name="ArchiveID">The archiveid to derive the rootversionid and find the document</param>
		/// <param name="newDoc">The document to replace with the published doc, if any</param>
		/// <remarks></remarks>
		private void SwapWithPublished(int ArchiveID, ref Doc newDoc)
		{
			string sqlCmd = "select [docid], [version] from ssarchive" + ArchiveID.ToString() + " where rootversionid = " + "(select rootversionid from ssarchive" + ArchiveID.ToString() +
				" where\r\n                            docid =@DocID) and options = (select options from ssarchive" + ArchiveID.ToString() + " where (options & 4) = 4 and rootversionid =\r\n                            (select rootversionid from ssarchive" + ArchiveID.ToString() + " where docid = @DocID))";

			SqlConnection sqlConn = null;
			SqlCommand sqlCmd2 = null;
			SqlDataReader sqlReader = null;
			try
			{
				sqlConn = new SqlConnection(DbConnectionString);
				sqlConn.Open();
				sqlCmd2 = new SqlCommand();
				sqlCmd2.Connection = sqlConn;

				sqlCmd2.CommandText = sqlCmd;
				sqlCmd2.Parameters.Add("@DocID", SqlDbType.Int).Value = newDoc.Id;
				sqlReader = sqlCmd2.ExecuteReader();
				if (sqlReader.HasRows)
				{
					sqlReader.Read();
					if (!sqlReader.IsDBNull(0))
					{
						newDoc.Id = (int)sqlReader.GetValue(0);
					}
					if (!sqlReader.IsDBNull(1))
					{
						newDoc.Version = (int)sqlReader.GetValue(1);
					}
				}
			}
			catch (Exception)
			{
			}
			finally
			{
				if (sqlConn != null && sqlConn.State == ConnectionState.Open)
				{
					sqlConn.Close();
				}
				if (sqlReader != null)
				{
					try
					{
						sqlReader.Close();
					}
					catch { }

				}
			}

		}

		/// <summary>
		/// Returns the fields of an archive
		/// </summary>
		/// <param name="connection">The connection to use</param>
		/// <param name="archiveId">The archive to get the fields of</param>
		/// <returns>List(of Field)</returns>
		private List<Field> GetArchiveFields(ref SqlConnection connection, int archiveId)
		{
			Fields fieldController = new Fields();
			List<Field> archiveFields = fieldController.GetFields(archiveId, connection);
			return archiveFields;
		}

		#endregion


		/// <summary>
		///  Updates a document's archive
		/// </summary>
		/// <param name="PreviousArchiveID">The current archive id of the document</param>
		/// <param name="PreviousDocID">The current document id, docid</param>
		/// <param name="NewArchiveID">The new archive id</param>
		/// <param name="NewDocID">The new document id</param>
		/// <returns>0 or 1 (success/fail)</returns>
		/// <remarks></remarks>
		public int UpdateDocumentArchive(int PreviousArchiveID, int PreviousDocID, int NewArchiveID, int NewDocID)
		{
			// check if file is growable
			List<Field> lstArchiveFields = GetArchiveFields(ref oConn, NewArchiveID);
			bool isFileGrowable = false;
			foreach (Field fld in lstArchiveFields)
			{
				if ((fld.Prop & (int)FolderFieldProperty.Growable) == (int)FolderFieldProperty.Growable | fld.Parent > 0)
				{
					isFileGrowable = true;
					break;
				}
			}

			// Get a list of the new archive fields, we need to check if the previous document
			List<Field> lstArchiveFieldsOld = GetArchiveFields(ref oConn, PreviousArchiveID);

			// delete previous data as we have been instructed to do so
			SqlCommand sqlCmd = new SqlCommand();
			sqlCmd.Connection = oConn;
			try
			{
				bool bDel = false;
				//  handle growable archive field properties
				foreach (Field fld in lstArchiveFieldsOld)
				{
					if ((fld.Prop & (int)FolderFieldProperty.Growable) == (int)FolderFieldProperty.Growable | fld.Parent > 0)
					{
						if (!bDel)
						{
							if (fld.Parent > 0)
							{
								if (isFileGrowable)
								{
									sqlCmd.CommandText = "UPDATE ssField" + fld.Parent + " SET DocID =" + NewDocID + ", ArchiveID =" + NewArchiveID + " WHERE DocID =" + PreviousDocID + " and ArchiveID =" + PreviousArchiveID;
									sqlCmd.ExecuteNonQuery();
									sqlCmd.Parameters.Clear();
								}
								else
								{
									DeleteTableData(fld.Parent, PreviousArchiveID, PreviousDocID);
								}

								bDel = true;
							}
							else
							{
								if (isFileGrowable)
								{
									sqlCmd.CommandText = "UPDATE ssField" + fld.ID + " SET DocID =" + NewDocID + ", ArchiveID =" + NewArchiveID + " WHERE DocID =" + PreviousDocID + " and ArchiveID =" + PreviousArchiveID;
									sqlCmd.ExecuteNonQuery();
									sqlCmd.Parameters.Clear();
								}
								else
								{
									DeleteTableData(fld.ID, PreviousArchiveID, PreviousDocID);
								}

								bDel = true;
							}
						}
					}
				}

				// update multivalue data
				sqlCmd.CommandText = "UPDATE ssMvFields SET DocID =" + NewDocID + ", ArchiveID =" + NewArchiveID + " WHERE DocID =" + PreviousDocID + " and ArchiveID =" + PreviousArchiveID;
				sqlCmd.ExecuteNonQuery();
				sqlCmd.Parameters.Clear();

				// update document data
				sqlCmd.CommandText = "UPDATE ssFields SET DocID =" + NewDocID + ", ArchiveID =" + NewArchiveID + " WHERE DocID =" + PreviousDocID + " and ArchiveID =" + PreviousArchiveID;
				sqlCmd.ExecuteNonQuery();
				sqlCmd.Parameters.Clear();

			}
			catch
			{
				return -1;
			}

			return 0;
		}

		/// <summary>
		/// Deletes a row of data based on archive and docid
		/// </summary>
		/// <param name="fieldID">The tablefield id</param>
		/// <param name="archiveID">The current archive the data is in</param>
		/// <param name="docID">The doc id for the criteria</param>
		/// <returns>integer (return status)</returns>
		/// <remarks></remarks>
		public int DeleteTableData(int fieldID, int archiveID, int docID)
		{

			string sqlStatement = "delete from ssField" + fieldID + " where archiveID = " + archiveID + " and docID = " + docID;
			SqlCommand sqlCmd = new SqlCommand();
			sqlCmd.Connection = oConn;

			sqlCmd.CommandText = sqlStatement;

			int iReturn = sqlCmd.ExecuteNonQuery();
			sqlCmd.Dispose();

			return iReturn;

		}

		#region "Update Document when DocumentPath is passed"

		/// <summary>
		/// Updates the document file path based on an known archiveid and document
		/// </summary>
		/// <param name="ArchiveID">Archiveid - new or current</param>
		/// <param name="DocumentID">The document id (docid) to update</param>
		/// <param name="newPath">The document path to store in the fileType field (db)</param>
		/// <returns>0 if successful, else -1</returns>
		/// <remarks></remarks>
		public int UpdateDocumentPath(int ArchiveID, int DocumentID, string newPath)
		{
			int iReturn = 0;

			SqlCommand oCmd = new SqlCommand();

			oCmd.Connection = oConn;
			oCmd.CommandText = "update ssArchive" + ArchiveID + " set FileType = @path where DocID = @docID";
			oCmd.Parameters.Add(new SqlParameter("@path", newPath));
			oCmd.Parameters.Add(new SqlParameter("@docID", DocumentID));

			try
			{
				oCmd.ExecuteNonQuery();
			}
			catch (Exception)
			{
				iReturn = -1;
			}


			return iReturn;
		}
		#endregion


		#region "Field data"

		#region "Update Field Data"

		/// <summary>
		/// Updates the index field data and multivalue data of a document
		/// </summary>
		/// <param name="Data"></param>
		/// <param name="ArchiveId"></param>
		/// <param name="DocId"></param>
		/// <remarks></remarks>
		public int UpdateFieldData(Ixretix.Objects.Fields Data, int ArchiveId, int DocId)
		{

			SqlCommand sqlCmd = new SqlCommand();

			sqlCmd.Connection = oConn;
			sqlCmd.CommandText = "update ssfields set ";
			List<FieldItem> mvColl = new List<FieldItem>();
			List<string> mvLine = new List<string>();
			SqlTransaction sqlTransaction = oConn.BeginTransaction();
			sqlCmd.Transaction = sqlTransaction;

			Fields oFields = new Fields();
			oFields.DbConnectionString = DbConnectionString;

			foreach (FieldItem oData in Data.IndexFields)
			{
				if (oFields.isFieldMV(oData.ID))
				{
					mvColl.Add(oData);
				}
				else
				{
					sqlCmd.CommandText += "Field" + oData.ID + "=@" + oData.ID;
					if (string.IsNullOrEmpty(oData.VAL))
					{
						sqlCmd.Parameters.AddWithValue("@" + oData.ID, DBNull.Value);
					}
					else
					{
						sqlCmd.Parameters.AddWithValue("@" + oData.ID, oData.VAL);
					}

					sqlCmd.CommandText += ",";
				}
			}

			sqlCmd.CommandText = sqlCmd.CommandText.TrimEnd(',');
			try
			{
				using (sqlCmd)
				{
					if (Data.IndexFields.Count > mvColl.Count)
					{
						sqlCmd.CommandText = sqlCmd.CommandText + " where ArchiveID=@ArchiveId and DocId=@DocId";
						sqlCmd.Parameters.AddWithValue("@ArchiveId", ArchiveId);
						sqlCmd.Parameters.AddWithValue("@DocId", DocId);
						sqlCmd.ExecuteNonQuery();
					}
				}
			}
			catch (Exception Ex)
			{
				sqlTransaction.Rollback();
				return -1;
			}

			if (mvColl.Count > 0)
			{
				try
				{
					using (sqlCmd)
					{
						//Delete existing data
						int iCount = 0;
						foreach (FieldItem fi in mvColl)
						{
							sqlCmd.CommandText = "Delete from ssMVFields where DocID=" + DocId + " and ArchiveID=" + ArchiveId + " and Field" + fi.ID + " is not NULL";
							sqlCmd.ExecuteNonQuery();
						}

						foreach (FieldItem fi in mvColl)
						{
							foreach (string s in (List<string>)fi.MVAL)
							{
								sqlCmd.Parameters.Clear();
								sqlCmd.Parameters.AddWithValue("@MvValue", s);

								sqlCmd.CommandText = "Insert into ssMVFields (ArchiveID, DocID, Field" + fi.ID + ") Values (" + ArchiveId + "," + DocId + ",@MvValue)";
								sqlCmd.ExecuteNonQuery();
								iCount++;
							}
						}
						if (iCount == 0)
						{
							sqlCmd.CommandText = "Insert into ssMVFields (ArchiveID, DocID) Values (" + ArchiveId + "," + DocId + ")";
							sqlCmd.ExecuteNonQuery();
						}



					}
				}
				catch (Exception Ex)
				{
					sqlTransaction.Rollback();
					return -1;
				}
			}

			sqlCmd.Dispose();
			sqlTransaction.Commit();

			return 0;


		}



		#endregion

		#region "Table Fields"

		/// <summary>
		/// Inserts data into a  table field and returns the number of rows inserted successfully as a string
		/// </summary>
		/// <param name="oResult">The object containing the data to insert</param>
		/// <param name="archiveID">The archive of the document</param>
		/// <param name="docID">The document id</param>
		/// <param name="fieldID">The table field id</param>
		/// <returns>String</returns>
		/// <remarks></remarks>
		public string InsertTableData(Result oResult, int archiveID, int docID, int fieldID)
		{
			DataTable dt = this.BuildInsertData(oResult, archiveID, docID);

			SqlBulkCopy bulkCopy = new SqlBulkCopy(oConn);

			bulkCopy.BatchSize = 100;
			bulkCopy.NotifyAfter = 100;
			bulkCopy.SqlRowsCopied += new SqlRowsCopiedEventHandler(insertRowsHandler);
			bulkCopy.BulkCopyTimeout = 5;

			bulkCopy.DestinationTableName = "ssField" + fieldID;

			// allow dynamic mapping of the columns
			bulkCopy.ColumnMappings.Add("DocID", "DocID");
			bulkCopy.ColumnMappings.Add("ArchiveID", "ArchiveID");
			foreach (Ixretix.Objects.Field fld in oResult.Fields)
			{
				bulkCopy.ColumnMappings.Add("Field" + fld.ID, "Field" + fld.ID);
			}

			bulkCopy.WriteToServer(dt);

			return sqlInsertReturn;
		}

		/// <summary>
		/// Builds a datatable based on the result and field type in the objects used.
		/// </summary>
		/// <param name="oResult">The object containing column data for building the datatable</param>
		/// <param name="archiveID">The archive of the document</param>
		/// <param name="docID">The document id</param>
		/// <returns>DataTable</returns>
		/// <remarks></remarks>
		private DataTable BuildInsertData(Result oResult, int archiveID, int docID)
		{

			DataTable dt = new DataTable();
			dt.Columns.Add("DocID", typeof(int));
			dt.Columns.Add("ArchiveID", typeof(int));
			foreach (Ixretix.Objects.Field oItem in oResult.Fields)
			{
				{
					switch (oItem.Type)
					{
						case (int)FolderFieldType.Text: // string
							dt.Columns.Add("Field" + oItem.ID, typeof(string));
							break;
						case (int)FolderFieldType.Numeric: // number
							dt.Columns.Add("Field" + oItem.ID, typeof(long));
							break;
						case (int)FolderFieldType.DateTime: // date
							dt.Columns.Add("Field" + oItem.ID, typeof(DateTime));
							break;
						case (int)FolderFieldType.Floating: // double
							dt.Columns.Add("Field" + oItem.ID, typeof(double));
							break;
					}
				}
			}


			// Note: a loop should, eventually, replace the hardcoded 0-1 index

			if (oResult.Docs != null && oResult.Docs.Count > 0)
			{
				foreach (Doc oDoc in oResult.Docs)
				{
					DataRow oRowInsert = dt.Rows.Add();
					oRowInsert[0] = docID;
					oRowInsert[1] = archiveID;

					for (int i = 0; i <= oDoc.Fields.Length - 1; i++)
					{
						var oField = oResult.Fields.Where(f => f.ID == oDoc.Fields[i].ID).FirstOrDefault();

						if (oField != null)
						{
							int originalIndex = oResult.Fields.IndexOf(oField);
							// needs null check, do not insert anything...
							if (oDoc.Fields[i].VAL != null && !oDoc.Fields[i].VAL.Equals(string.Empty))
							{
								oRowInsert[originalIndex + 2] = oDoc.Fields[i].VAL;
							}
							else
							{
								oRowInsert[originalIndex + 2] = DBNull.Value;
							}
						}
					}
				}
			}
			else
			{
				if (oResult.Fields != null && oResult.Fields.Count > 0)
				{
					DataRow oRowInsert = dt.Rows.Add();
					oRowInsert[0] = docID;
					oRowInsert[1] = archiveID;

					for (int i = 0; i <= oResult.Fields.Count - 1; i++)
						oRowInsert[i + 2] = DBNull.Value;
				}
			}



			return dt;
		}

		#endregion
		#endregion

		/// <summary>
		/// Format the mvList of string into a date time
		/// </summary>
		/// <param name="Dates">The list of string to format</param>
		/// <returns>List<string> of yyyy-MM-dd HH:mm:ss</returns>
		private List<string> FormatDates(List<string> Dates)
		{
			for(int i =0; i < Dates.Count;i++)
            {
				if (!string.IsNullOrWhiteSpace(Dates[i]))
				{
					
					try
					{
						DateTime mydate = Convert.ToDateTime(Dates[i], CultureInfo.InvariantCulture);
						Dates[i] = mydate.ToString("yyyy-MM-dd HH:mm:ss");
					}
					catch { }
				}
            }

			return Dates;
		}

		#region "Helpers"
		public string GetDatabaseDocumentCount()
		{

			string retVal = string.Empty;
			int count = 0;
			SqlCommand oCmd = new SqlCommand();
			try
			{
				oCmd.Connection = oConn;
				oCmd.CommandText = "select Count(docid) from ssfields";
				count = (int)oCmd.ExecuteScalar();
				retVal = count.ToString();
			}
			catch (Exception ex)
			{
				retVal = "ERROR: " + ex.Message;
			}
			finally
			{
				oCmd.Dispose();
			}

			return retVal;

		}

		public string GetDocument()
		{

			string retVal = string.Empty;
			int count = 0;
			SqlCommand oCmd = new SqlCommand();
			try
			{
				oCmd.Connection = oConn;
				oCmd.CommandText = "select Count(docid) from ssfields";
				count = (int)oCmd.ExecuteScalar();
				retVal = count.ToString();
			}
			catch (Exception ex)
			{
				retVal = "ERROR: " + ex.Message;
			}
			finally
			{
				oCmd.Dispose();
			}

			return retVal;

		}

        /// <summary>
        /// Returns the iID from a document based on DocID and ArchiveID
        /// </summary>
        /// <param name="ArchiveID">Archive to find document in</param>
        /// <param name="DocID">Document to get the iID of.</param>
        /// <returns>iID of the passed document info</returns>
        public int GetRootID(int ArchiveID, int DocID)
        {
            int newID = -1; // ergo false
            SqlCommand oCmd = new SqlCommand();

            try
            {
                oCmd.Connection = oConn;
                oCmd.CommandText = "select iID from ssfields where ArchiveID=" + ArchiveID.ToString() + " and DocID=" + DocID.ToString();
                newID =  (int)oCmd.ExecuteScalar();
            }
            catch (Exception ex)
            {
                return -2; // ergo error
            }
            finally
            {
                oCmd.Dispose();
            }

            return newID;
        }

        /// <summary>
        /// Returns the Root ID from a document based on a ParentID and the DocID
        /// </summary>
        /// <param name="ArchiveID">Archive to find document in</param>
        /// <param name="DocID">Document to get the iID of.</param>
        /// <returns>iID of the passed document info</returns>
        public int GetRootIDfromParentID(int ArchiveID, int DocID, int ParentID)
        {
            int newID = -1; // ergo false
            SqlCommand oCmd = new SqlCommand();

            try
            {
                oCmd.Connection = oConn;
                oCmd.CommandText = "select field"+ParentID+" from ssfields where ArchiveID= @archiveID and DocID= @docID";
                oCmd.Parameters.AddWithValue("@archiveID", ArchiveID);
                oCmd.Parameters.AddWithValue("@docID", DocID);
                newID = (int)((long)oCmd.ExecuteScalar());
            }
            catch (Exception ex)
            {
                return -2; // ergo error
            }
            finally
            {
                oCmd.Dispose();
            }

            return newID;
        }

        public string GetFileType(int ArchiveID, int DocID)
        {
            string fileType;
            SqlCommand oCmd = new SqlCommand();
            try
            {
                oCmd.Connection = oConn;
                oCmd.CommandText = "select FileType from ssArchive" + ArchiveID.ToString() + " where DocID=" + DocID.ToString();
                fileType = (string)oCmd.ExecuteScalar();
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
            finally
            {
                oCmd.Dispose();
            }

            return fileType;
        }

        public int GetRevisionParentArchiveId(int ArchiveID, int DocID)
        {
            int newID = -1; // ergo false
            SqlCommand oCmd = new SqlCommand();
            try
            {
                oCmd.Connection = oConn;
                oCmd.CommandText = "select iID from ssCatalog where (Properties & 8192)=8192";

                newID= (int)oCmd.ExecuteScalar();

                oCmd.CommandText = "select field" + newID + " from ssfields where ArchiveID=" + ArchiveID.ToString() + " and DocID=" + DocID.ToString();
                newID= (int)((long)oCmd.ExecuteScalar());
            }
            catch (Exception ex)
            {
                return -2; // ergo error
            }
            finally
            {
                oCmd.Dispose();
            }

            return newID;
        }

        public int GetRootIDArchive(int RootID, int VersionArchive)
        {
            List<int> archiveID = new List<int>();
            int fieldID = -1;
            SqlCommand oCmd = new SqlCommand();
            try
            {
                oCmd.Connection = oConn;
                oCmd.CommandText = "select iID from ssCatalog where (Properties & 8192)=8192";
                fieldID = (int)oCmd.ExecuteScalar();
                oCmd.CommandText = "select ArchiveID from ssfields where field" + fieldID + "=" + RootID.ToString() + " and ArchiveID !=" + VersionArchive;
                SqlDataReader oReader = oCmd.ExecuteReader();
                while (oReader.Read())
                {
                    archiveID.Add(oReader.GetInt32(0));
                }
                oReader.Close();
            }
            catch (Exception ex)
            {
                return -2; // ergo error
            }
            finally
            {
                oCmd.Dispose();
            }

            if (archiveID.Count < 1)
            {
                archiveID.Add(-1);
            }

            return archiveID[0];
        }

        public int GetRootIDDoc(int RootID)
        {
            int docID = -1;
            SqlCommand oCmd = new SqlCommand();
            try
            {
                oCmd.Connection = oConn;
                oCmd.CommandText = "select DocID from ssfields where iID=" + RootID.ToString();
                SqlDataReader oReader = oCmd.ExecuteReader();
                while (oReader.Read())
                {
                    docID = oReader.GetInt32(0);
                }
                oReader.Close();
            }
            catch (Exception ex)
            {
                return -2; // ergo error
            }
            finally
            {
                oCmd.Dispose();
            }

            return docID;
        }

        /// <summary>
        /// Removes the record from ssgc_PdfPending (Results of a completed PPDFStream request). If error, empty string is returned.
        /// </summary>
        /// <param name="archiveId">Archive id to check against</param>
        /// <param name="docId">Doc id to check against</param>
        /// <returns>Empty string if success, else string containing error</returns>
        public string RemovePdfPending(int archiveId, int docId)
        {
            string Result = string.Empty;
            SqlCommand oCmd = new SqlCommand();
            try
            {
                oCmd.Connection = oConn;
                oCmd.CommandText = "delete from PdfPending where [DocID]=@docID and [ArchiveID]=@archiveID";
                oCmd.Parameters.AddWithValue("@docID", docId);
                oCmd.Parameters.AddWithValue("@archiveID", archiveId);
                oCmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                Result = ex.ToString();
            }
            finally
            {
                oCmd.Dispose();
            }

            return Result;
        }

        /// <summary>
        /// Is this request pending (It has been generated during retrival) in ssgc_pdfpending
        /// </summary>
        /// <param name="archiveId">Archive id to check against</param>
        /// <param name="docId">Doc id to check against</param>
        /// <returns>True if it is still pending. False if it is not in the pending table.</returns>
        public bool PdfPending(int archiveId, int docId)
        {
            bool Result = false;
            SqlCommand oCmd = new SqlCommand();
            try
            {
                oCmd.Connection = oConn;
                oCmd.CommandText = "select top 1 [DocID] from PdfPending where [DocID]=@docID and [ArchiveID]=@archiveID";
                oCmd.Parameters.AddWithValue("@docID", docId);
                oCmd.Parameters.AddWithValue("@archiveID", archiveId);
                int test = (int)oCmd.ExecuteScalar();
                if (test > 0)
                {
                    Result = true;
                }
            }
            catch
            {
                // Returns false, somehow the select statement did not work.
                // Current select with only return single value though, chances of a problem are remote but there nonetheless.
                // The benifit is that if the pdf is not pending, it will instead just send it and re-creation of 
                // the pdf should not hurt anything. Leaving it out would not be bad really, just unneeded.
            }
            finally
            {
                oCmd.Dispose();
            }

            return Result;
        }

        /// <summary>
        /// Removes string that starts and ends with a double quote.
        /// </summary>
        /// <param name="Value">The value to remove double quotes from.</param>
        /// <returns>Value with two double quotes stripped from outside of string.</returns>
        private string ParseBetweenDoubleQuotes(string Value)
        {
			string retVal = Value;
            if (retVal.StartsWith("\"") & retVal.EndsWith("\""))
            {
				retVal = retVal.Substring(1, retVal.Length - 2);
            }
			return retVal;
        }

        /// <summary>
        /// Returns a date range with the maximum time (11:59 PM) combination
        /// </summary>
        /// <param name="dataValue">The date to max, split between " ".</param>
        /// <returns>string containing the maximized date</returns>
        public string MaxifyDate(string dataValue)
		{
			string strWhere = " " + dataValue.ToLower();
			if (!dataValue.ToLower().Equals("is null"))
			{

				string endTime = "11:59:59 PM";

				if (DateTime.TryParse(dataValue, out DateTime dataDatetime))
				{
					strWhere = " " + dataDatetime.ToString("yyyy/MM/dd") + " " + endTime;
				}
			}

			return strWhere;
		}

		/// <summary>
		/// Returns a date range with the minimum time (12:00 AM) combination
		/// </summary>
		/// <param name="dataValue">The date to min, split between " ".</param>
		/// <returns>string containing the minimized date</returns>
		public string MinifyDate(string dataValue)
		{
			string strWhere = " " + dataValue.ToLower();
			if (!dataValue.ToLower().Equals("is null"))
			{

				string startTime = "12:00:00 AM";

				if (DateTime.TryParse(dataValue, out DateTime dataDatetime))
				{
					strWhere = " " + dataDatetime.ToString("yyyy/MM/dd") + " " +  startTime;
				}
			}

			return strWhere;
		}
		#endregion
	}
}

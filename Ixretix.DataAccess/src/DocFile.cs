using System;
using System.Data.SqlClient;
using System.IO;
using System.Data;
using System.Collections.Specialized;

/*
 * Summary class to compartmentalize active document management.
 */
namespace Ixretix.DataAccess {
    /// <summary>
    /// Wraps document storage for one archive database. A caller sets DbConnectionString and calls
    /// OpenConnection before the methods that use the shared connection. GetTableFieldID and
    /// DeleteDocument open their own connections. Most failures are reported as negative codes or
    /// null, with the message appended to ErrorInfo.
    /// </summary>
    public class DocFile {
        /// <summary>
        /// Constructor requires a valid application user for auditing when changes are made by the application.
        /// </summary>
        /// <param name="User"></param>
        public DocFile(string User) {
            // The user name is stored but not read by the methods in this class.
            CurrentUser = User;
        }
        /// <summary>
        /// Property to hold the current apaplication user.
        /// </summary>
        private string CurrentUser { get; set; }
        /// <summary>
        /// Property that returns a record of all errors in the class from the beginning of construction to the current state.
        /// </summary>
        public string ErrorInfo { get; set; }
        #region PROPERTIES
        /// <summary>
        /// Public property to set the archive database connection string. External applications that utilize this DLL are required to set or construct connection strings.
        /// </summary>
        public string DbConnectionString { get; set; }
        /// <summary>
        /// SqlConnection object that is opened as necessary for executing SQL commands against.
        /// </summary>
        SqlConnection oConn = new SqlConnection();
        #endregion PROPERTIES

        #region CONNECTIONS
        /// <summary>
        /// Method to open the connection to the archive database.
        /// </summary>
        public void OpenConnection() {
            // DbConnectionString must be set before this call. Commands that run on oConn fail
            // until the connection is opened here.
            oConn.ConnectionString = DbConnectionString;
            oConn.Open();
        }
        /// <summary>
        /// Method to close connections to the archive database.
        /// </summary>
        public void CloseConnection() {
            oConn.Close();
        }
        #endregion CONNECTIONS

        #region DATABASEINSERTS
        /// <summary>
        /// Method to generate a new ID for the document by ratcheting the counter value in the sscounters table directly. The returned ID is used as the document's ID in the ssArchive table.
        /// </summary>
        /// <param name="ArchiveId">ID# of the archive being added to.</param>
        /// <returns>Integer showing the Document's ID</returns>
        private int NewId(int ArchiveId) {
            try {
                //Grab current count, and update it
                SqlCommand oCmd = new SqlCommand();
                // OUTPUT Inserted.[Count] returns the incremented value from the same UPDATE
                // statement, so reading and raising the counter happen in one step. If no counter
                // row exists for the archive, ExecuteScalar returns null and the cast throws, so
                // the method returns -1.
                oCmd.CommandText = "update sscounters set [Count]=([Count]+1) Output Inserted.[Count] where Archiveid = " + ArchiveId;
                oCmd.Connection = oConn;
                
                int returnX = (int)oCmd.ExecuteScalar();
                oCmd.Dispose();
                return returnX;
            } catch (Exception ex) {
                ErrorInfo += ex.Message + "\r\n";
                return -1;
            }
        }

        /// <summary>
        /// Method fo inserting record into ssArchive# table.
        /// </summary>
        /// <param name="ArchiveId">ID# of the archive</param>
        /// <param name="DocId">The new ID# of the document added (returned by NewId)</param>
        /// <param name="BasePath">The base path for file storage for the archive</param>
        /// <param name="FileType">The file extension of the file being archived</param>
        /// <returns>Integer: 0 indicates success, any other number indicate failure at this point</returns>
        private int NewArchiveItem(int ArchiveId, int DocId, string BasePath, string FileType) {
            try {
                SqlCommand oCmd = new SqlCommand();
                string sQuery_1 = "Insert into ssArchive" + ArchiveId + " (DocId, FilePath, FileType";
                string sQuery_2 = "values (@DocId, @BasePath, @FileType";
                oCmd.Parameters.AddWithValue("@DocId", DocId);
                oCmd.Parameters.AddWithValue("@BasePath", BasePath);
                oCmd.Parameters.AddWithValue("@FileType", FileType);
                
                // Bit 1 of the archive properties selects the longer insert, which also writes
                // Version, RootVersionID and Options. A new document is its own root version, so
                // RootVersionID is set to DocId.
                if ((GetArchiveProperties(ArchiveId) & 1) == 1) {
                    sQuery_1 += ", Version, RootVersionID, Options) ";
                    sQuery_2 += ", @version, @rootversionid, @options)";
                    oCmd.Parameters.AddWithValue("@version", "1");
                    oCmd.Parameters.AddWithValue("@rootversionid", DocId);
                    oCmd.Parameters.AddWithValue("@options", "1");
                } else {
                    sQuery_1 += ") ";
                    sQuery_2 += ")";
                }
                // The table name is built from ArchiveId, so each archive has its own ssArchive
                // table. Only the values are passed as parameters.
                oCmd.CommandText = sQuery_1 + sQuery_2;
                oCmd.Connection = oConn;
                int retVal = oCmd.ExecuteNonQuery();
                oCmd.Dispose();
                if (retVal == 1) return 0;
                ErrorInfo += "Record insert into Archive# table did not complete successfully.\r\n";
                return -1;
            } catch (Exception ex) {
                ErrorInfo += ex.Message + "\r\n";
                return -2;
            }
        }

        /// <summary>
        /// Method for inserting record into ssFields table with only the archive and doc IDs in the record. All other fields are updated later as necessary.
        /// </summary>
        /// <param name="ArchiveId">ID# of the archive's table the record shall be added to.</param>
        /// <param name="DocId">Document id# still within the one-up scope (not set as a global ID yet).</param>
        /// <returns>Integer: 0 is success any other number is an indication of failure.</returns>
        private int NewFieldsItem(int ArchiveId, int DocId) {
            SqlCommand oCmd = null;
            try {
                oCmd = new SqlCommand();
                oCmd.Connection = oConn;
                oCmd.CommandText = "Insert into ssFields (ArchiveId, DocId) values (@ArchiveId, @DocId)";
                oCmd.Parameters.AddWithValue("@ArchiveId", ArchiveId);
                oCmd.Parameters.AddWithValue("@DocId", DocId);

                int ret = oCmd.ExecuteNonQuery();
                if (ret < 1) {
                    ErrorInfo += "Insert into Fields table did not complete successfully.\r\n";
                    return -1;
                }
                // Reuses the same parameters to confirm that exactly one ssFields row now exists
                // for this archive and document. A count of 0 or of 2 or more is reported as
                // failure.
                oCmd.CommandText = "Select count(docid) from ssFields where ArchiveId=@ArchiveId and DocId=@DocId";
                ret = (int)oCmd.ExecuteScalar();
                if (ret == 1) return 0;
                ErrorInfo += "Insert into Fields table did not complete successfully.\r\n";
                return -1;
            } catch (Exception ex) {
                ErrorInfo += ex.Message + "\r\n";
                return -2;
            } finally {
                if (oCmd != null) {
                    oCmd.Dispose();
                }
            }
        }
        #endregion DATABASEINSERTS

        #region NEWFILE
        /// <summary>
        /// Method to create a new entry in the archive database, including copying the original document to the archive location.
        /// </summary>
        /// <param name="ArchiveId">ID# of the archive to add the document to</param>
        /// <param name="FilePath">The full path of the file to be archived.</param>
        /// <param name="bMove">Boolean: when true, no record is added to the fields table.</param>
        /// <returns>Integer: Any negative number is failure, positive number indicates success, value will be the document's new ID#</returns>
        public int NewFile(int ArchiveId, string FilePath, bool bMove = false) {
            // Only NewFile clears ErrorInfo. The other public methods append to whatever text is
            // already there.
            ErrorInfo = string.Empty;
            try {
                int newId = NewId(ArchiveId);
                // NewId reports failure as -1, and a counter value of 0 or below is also treated
                // as failure here. In that case no file is copied and no rows are written.
                if (newId > 0) {
                    // The file is copied before any row is inserted. If a later step fails, the
                    // copied file and any earlier rows are left in place.
                    string basePath = NewFileItem(ArchiveId, newId, FilePath); // Copy file
                    if (basePath == null) {
                        return -1;
                    }
                    int iret = NewArchiveItem(ArchiveId, newId, basePath, Path.GetExtension(FilePath));
                    if (iret != 0) {
                        return -2;
                    }
                    // When bMove is true, iret still holds the 0 from NewArchiveItem, so the check
                    // below passes and no ssFields row is written.
                    if (!bMove) {
                        iret = NewFieldsItem(ArchiveId, newId);
                    }
                    if (iret != 0) return -3;
                    return newId;
                }
                return -4;
            } catch (Exception ex) {
                ErrorInfo += ex.Message + "\r\n";
                return -5;
            }
        }

        /// <summary>
        /// Method to convert a document ID# into its 8-character hex file name.
        /// </summary>
        /// <param name="Id">Document ID</param>
        /// <returns> Hex value of the Id</returns>
        private string fileIdToName(int Id) {
            try {
                string ret = Id.ToString("X");
                // Pads the hex form of the ID on the left to 8 characters, so 255 becomes "FF" and
                // then "000000FF". A negative ID already gives 8 hex digits (for example -1 gives
                // "FFFFFFFF"), so no padding is added.
                for (int i = 8 - ret.Length, j = 1; j <= i; j++) {
                    ret = "0" + ret;
                }
                return ret;
            } catch (Exception ex) {
                ErrorInfo += ex.Message + "\r\n";
                return null;
            }
        }

        /// <summary>
        /// Method to turn a string representing an 8-character hex value into a path reference.
        /// This string represents the filename that the archive file will be stored under.
        /// </summary>
        /// <param name="HexFileName">The file name in 8-character hex.</param>
        /// <returns>The sub-path the file will be stored under; NOT the base path.</returns>
        private string getPartitionPath(string HexFileName) {
            try {
                if (HexFileName.Length == 8) {
                    // Splits the first six hex characters into three nested folders, so "000000FF"
                    // becomes "00\00\00\". The last two characters stay in the file name, so each
                    // leaf folder holds at most 256 documents. The result always ends with a
                    // backslash, and callers append the file name directly after it.
                    string str = HexFileName.Substring(0, 2) + "\\" + HexFileName.Substring(2, 2) + "\\" + HexFileName.Substring(4, 2) + "\\";
                    return str;
                }
                ErrorInfo += "Unable to parse archive document partition path.\r\n";
                return null;
            } catch (Exception ex) {
                ErrorInfo += ex.Message;
                return null;
            }
        }

        /// <summary>
        /// Method to copy a file from the user's original device to a location that is broken up into the general folder's base path, a series of sub-paths in the incrmental format XX.XX.XX, and the idex number stored in sscounter, appended with the original document extension.
        /// </summary>
        /// <param name="ArchiveId">Archive ID# the document is being added to.</param>
        /// <param name="DocId">Document ID# of the doucment being added.</param>
        /// <param name="FilePath">The original path of the document being added.</param>
        /// <returns>The base path of the archive being added to.</returns>
        private string NewFileItem(int ArchiveId, int DocId, string FilePath) {
            try {
                SqlCommand oCmd = new SqlCommand();
                oCmd.CommandText = "Select [BasePath] from ssArchives where IID = @ArchiveID";
                oCmd.Parameters.AddWithValue("@ArchiveId", ArchiveId);
                oCmd.Connection = oConn;
                string newFileName = fileIdToName(DocId);
                string basePath = (string)oCmd.ExecuteScalar();
                oCmd.Dispose();
                if (Directory.Exists(basePath)) {
                    string str = getPartitionPath(newFileName);
                    string str2 = Path.Combine(basePath, str);
                    if (!Directory.Exists(str2)) Directory.CreateDirectory(str2);
                    // The destination is the partition folder plus the hex name plus the source
                    // extension, with its dot. For example, "C:\Arc\00\00\00\000000FF.pdf".
                    // File.Copy throws if that file already exists, and the catch then returns
                    // null.
                    File.Copy(FilePath, str2 + newFileName + Path.GetExtension(FilePath));
                    return basePath;
                }
                ErrorInfo += "Archive Base Path does not exist or can not be addressed.\r\n";
                return null;
            } catch (Exception ex) {
                ErrorInfo += ex.Message + "\r\n";
                return null;
            }
        }
        #endregion NEWFILE

        #region UPDATE_FIELDS
        /// <summary>
        /// Method to update the document fields after they have been added to the db originally or when updating. Does not update any other fields.
        /// </summary>
        /// <param name="ArchiveId">ID# of the archive being updated.</param>
        /// <param name="DocId">ID# of the document being updated.</param>
        /// <param name="Fields">NameValueCollection of the fields that are to be updated (fields with empty values are skipped)</param>
        /// <returns>Integer: 0 is success, any other value means failure.</returns>
        public int UpdateFieldsItem(int ArchiveId, int DocId, NameValueCollection Fields) {
            try {
                string fieldsStr = string.Empty;
                SqlCommand oCmd = new SqlCommand();
                oCmd.Connection = oConn;
                oCmd.Parameters.AddWithValue("@ArchiveId", ArchiveId);
                oCmd.Parameters.AddWithValue("@DocId", DocId);
                string letsBreakUp = "";
                for (int i = 0; i < Fields.Count; i++) {
                    if (Fields[i] != "") {
                        // Column names come from the collection keys. They are bracket-quoted with
                        // any "]" doubled, and each value is bound as @p plus its index. Entries
                        // with an empty value are skipped, so those columns are left unchanged.
                        fieldsStr += letsBreakUp + "[" + Fields.Keys[i].Replace("]", "]]") + "]=@p" + i;
                        letsBreakUp = ",";
                        oCmd.Parameters.AddWithValue("@p" + i, Fields[i]);
                    }
                }
                oCmd.CommandText = "update ssFields set " + fieldsStr + " where ArchiveId=@ArchiveId and DocId=@DocId";
                int ret = oCmd.ExecuteNonQuery();
                oCmd.Dispose();
                // Success requires exactly one matching ssFields row to be updated.
                if (ret == 1) {
                    return 0;
                }
                ErrorInfo += "Update did not execute correctly.\r\n";
                return -1;

            } catch (Exception ex) {
                ErrorInfo += ex.Message + "\r\n";
                return -2;
            }
        }
        #endregion UPDATE_FIELDS

        #region DELETE_DOCUMENT
        /// <summary>
        /// Method to delete a document through the ssDocuments_Delete stored procedure on a separate connection.
        /// </summary>
        /// <param name="iFolder">ID# of the archive.</param>
        /// <param name="iDoc">ID# of the document.</param>
        /// <returns>The document's file path on success, an empty string on failure.</returns>
        public string DeleteDocument(int iFolder, int iDoc) {
            // GetTableFieldID returns -1 when no matching field exists. That value is sent to the
            // stored procedure as 0.
            int fieldId = GetTableFieldID(iFolder);
            if (fieldId < 0) {
                fieldId = 0;
            }
            // The path is read before the procedure runs, while the ssArchive row still exists.
            // DocFilePath only works when the shared connection is already open; otherwise it
            // returns null.
            string filePath = DocFilePath(iFolder, iDoc);
            // The procedure runs on its own short-lived connection, opened from
            // DbConnectionString, and not on the shared oConn.
            SqlConnection conn = new SqlConnection(DbConnectionString);
            conn.Open();
            SqlCommand oCmd = new SqlCommand();
            oCmd.Connection = conn;
            oCmd.CommandText = "ssDocuments_Delete";
            oCmd.CommandType = CommandType.StoredProcedure;
            SqlParameter typeParam = null;
            SqlParameter pathParam = null;
            // The @Type and @Path output parameters get a size of 256, as varchar output
            // parameters need a size. Their values are not read afterwards.
            typeParam = oCmd.Parameters.Add("@Type", SqlDbType.VarChar);
            pathParam = oCmd.Parameters.Add("@Path", SqlDbType.VarChar);
            oCmd.Parameters.Add("@DocID", SqlDbType.VarChar).Value = iDoc;
            oCmd.Parameters.Add("@FolderID", SqlDbType.VarChar).Value = iFolder;
            oCmd.Parameters.Add("@FieldID", SqlDbType.VarChar).Value = fieldId;
            typeParam.Size = 256;
            pathParam.Size = 256;
            typeParam.Direction = ParameterDirection.Output;
            pathParam.Direction = ParameterDirection.Output;
            try {
                oCmd.ExecuteNonQuery();
            } catch (Exception) {
                oCmd.Dispose();
                conn.Close();
                return "";
            }
            oCmd.Dispose();
            conn.Close();
            return filePath;
        }

        /// <summary>
        /// Method to delete record from ssArchive# table, including such support capacities such as document tags, rotation, news, comments, audit trail, etc.
        /// </summary>
        /// <param name="ArchiveId">ID# of the archive.</param>
        /// <param name="DocId">ID# of the document.</param>
        /// <returns>Integer: 0 is success, any other value means failure at this point.</returns>
        private int DeleteArchiveItem(int ArchiveId, int DocId) {
            try {
                //Delete the physical file first
                string filePath = DocFilePath(ArchiveId, DocId);
                // The physical file is removed before the row, because the path can only be built
                // while the row still exists.
                if (File.Exists(filePath)) File.Delete(filePath);
                SqlCommand oCmd = new SqlCommand();
                oCmd.Connection = oConn;
                oCmd.CommandText = "Delete from ssArchive" + ArchiveId + " where DocId=@DocId";
                oCmd.Parameters.AddWithValue("@DocId", DocId);
                int ret = oCmd.ExecuteNonQuery();
                oCmd.Dispose();
                //We don't check for ret > 0 because There may not be a value here - just return.
                if (ret == 1) return 0;
                // Returns 1 when no row, or more than one row, was deleted. DeleteFile treats any
                // value other than 0 as failure and returns -1 without touching ssFields.
                return 1;
            } catch {
                return -2;
            }
        }

        /// <summary>
        /// Method to delete the record in the ssFields table that is associated with the archive and file IDs.
        /// </summary>
        /// <param name="ArchiveId">ID# of the archive.</param>
        /// <param name="DocId">ID# of the document.</param>
        /// <returns>Integer: 0 is success, any other value means failure at this point.</returns>
        private int DeleteFieldsItem(int ArchiveId, int DocId) {
            try {
                SqlCommand oCmd = new SqlCommand();
                oCmd.Connection = oConn;
                oCmd.CommandText = "Delete from ssFields where DocId=@DocId and ArchiveId=@ArchiveId";
                oCmd.Parameters.AddWithValue("@ArchiveId", ArchiveId);
                oCmd.Parameters.AddWithValue("@DocId", DocId);
                int ret = oCmd.ExecuteNonQuery();
                // Only one deleted row counts as success. No row gives -1.
                if (ret == 1) return 0;
                return -1;
            } catch {
                return -2;
            }
        }

        /// <summary>
        /// Method to delete a document from a given archive including the physical file, all meta-data, audit trail, annotations, comments, etc.
        /// </summary>
        /// <param name="ArchiveId">ID# of the archive the file shall be deleted from.</param>
        /// <param name="DocId">ID# of the document that is to be deleted.</param>
        /// <returns>Integer: 0 is success, any other value means failure at this point.</returns>
        public int DeleteFile(int ArchiveId, int DocId) {
            try {
                // The archive row and file are deleted first. The ssFields row is deleted only if
                // that step returned 0.
                int retVal = DeleteArchiveItem(ArchiveId, DocId);
                if (retVal == 0)
                    retVal = DeleteFieldsItem(ArchiveId, DocId);
                else return -1;
                if (retVal == 0)
                    return 0;
                return -2;
            } catch {
                return -3;
            }
        }
        #endregion DELETE_DOCUMENT

        #region GETARCHIVE
        /// <summary>
        /// Function to determine the archive properties meta-data.
        /// </summary>
        /// <param name="archiveID">ID# of the archive.</param>
        /// <returns>Integer: properties for the given archive, -1 for failure.</returns>
        public int GetArchiveProperties(int archiveID) {
            int retVal = 0;
            try {
                SqlCommand cmd = new SqlCommand();
                cmd.CommandText = "select properties from ssArchives where IID = @archiveid";
                cmd.Parameters.AddWithValue("@archiveid", archiveID);
                cmd.Connection = oConn;
                // A missing archive row makes ExecuteScalar return null, so the cast throws and
                // the method returns -1.
                retVal = (int)cmd.ExecuteScalar();
                cmd.Dispose();
            } catch (Exception ex) {
                ErrorInfo += ex.Message + "\r\n";
                return -1;
            }
            return retVal;
        }

        /// <summary>
        /// Function to determine if this archive has a SQL column that accepts active documents.
        /// </summary>
        /// <param name="iFolder">ID# of the archive</param>
        /// <returns>Integer: ID of the table (if exists) -1 for failure.</returns>
        private int GetTableFieldID(int iFolder) {
            // This local connection hides the oConn field, so the lookup does not depend on
            // OpenConnection having been called.
            SqlConnection oConn = new SqlConnection(DbConnectionString);
            oConn.Open();
            SqlCommand oCmd = new SqlCommand();
            oCmd.Connection = oConn;
            oCmd.CommandText = "select af.FieldID from ssArchiveFields af join ssCatalog c "
                + " on af.FieldID=c.IID where (c.Properties & 512) = 512 and af.ArchiveID =" + iFolder;
            oCmd.CommandType = CommandType.Text;
            SqlDataReader odr = oCmd.ExecuteReader();
            try {
                // Only the first row's FieldID is returned. No rows gives -1.
                while (odr.Read()) {
                    return Convert.ToInt32(odr.GetValue(0));
                }
            } catch {
                return -1;
            } finally {
                // Closing the connection in finally runs on every path out of the try, including
                // the early return from inside the loop.
                oConn.Close();
            }
            return -1;
        }
        #endregion GETARCHIVE

        #region FILEPATHS
        /// <summary>
        /// Method to return the fully-qualified path of the document
        /// </summary>
        /// <param name="ArchiveId">ID# of the archive</param>
        /// <param name="DocumentId">Document's ID#</param>
        /// <returns>The document's full path, or null on failure.</returns>
        public string DocFilePath(int ArchiveId, int DocumentId) {
            //Return a composite of the stored path + partition path + hex file name + extension
            //Validate DB Connection
            try {
                // The shared connection must already be open through OpenConnection. Otherwise the
                // method returns null and appends an error.
                if (oConn.State == ConnectionState.Open) {
                    //Create the initial query
                    SqlCommand oCmd = new SqlCommand();
                    // We need the file path and type from ssArchive#
                    oCmd.CommandText = "Select FilePath, FileType from ssArchive" + ArchiveId + " where docid=@docid";
                    oCmd.Parameters.Add(new SqlParameter("@docid", DocumentId));
                    oCmd.Connection = oConn;
                    string FilePath = string.Empty;
                    string FileType = string.Empty;
                    SqlDataReader r = oCmd.ExecuteReader();
                    // If more than one row matches, the last row's values win. If no row matches,
                    // FilePath stays empty, Directory.Exists fails, and the method returns null.
                    while (r.Read()) {
                        FilePath = r.GetString(0);
                        FileType = r.GetString(1);
                    }
                    r.Close();
                    oCmd.Dispose();
                    //Validate that we have a valid path information
                    if (Directory.Exists(FilePath))
                    {
                        //Create the Base Filename
                        //The file name is now saved as an 8 digit hex
                        string oFileName = fileIdToName(DocumentId);
                        //Verify the file id created.
                        if (oFileName != null)
                        {
                            // A leading backslash is added because the stored base path is
                            // concatenated directly, not joined with Path.Combine.
                            string partitionPath = @"\" + getPartitionPath(oFileName);
                            // Rebuilds the same path that NewFileItem copied to. The stored
                            // FilePath holds only the archive base path, and FileType holds the
                            // extension with its leading dot, as returned by Path.GetExtension.
                            FilePath = FilePath + partitionPath + oFileName + FileType;
                            return FilePath;
                        }
                        else
                            ErrorInfo += "Converted file id is null.\r\n";
                    }
                    else
                        ErrorInfo += "Unable to validate document's base path.\r\n";
                }
                else
                    
                    ErrorInfo += "Database connection is not opened.\r\n";
            } catch (Exception ex) {
                ErrorInfo += ex.Message + "\r\n";
            }
            return null;
        }
        #endregion FILEPATHS
    }
}

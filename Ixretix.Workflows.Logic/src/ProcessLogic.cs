/*
 * Applies user actions to workflow processes and answers lookups about them, checking queue access
 * against user and group names. Processes are loaded through DataAccess.Processes, by id or by a
 * database, archive and document triple, then changed and written back with UpdateProcess. Firing
 * an action sets the current node, marks the process Processing and clears its wait. The
 * permission-checked methods use the instance's authentication-server prefix in
 * QueueSecurityCheck. The static helpers report a document's status or queue, renumber pages after
 * a reorder, copy a process's pages and OCR data into a TemplateDB folder for validation, and copy
 * index values into properties.
 */
using Ixretix.Objects;
using Ixretix.Workflows.Objects;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using Ixretix.Workflows.Objects.Properties;
using Document = Ixretix.Workflows.Objects.Document;

namespace Ixretix.Workflows.Logic
{
	public class ProcessLogic
	{
		/// <summary>
		/// Stored upper-cased with a trailing backslash: "corp" becomes "CORP\". QueueSecurityCheck
		/// reads it, so the permission-checked methods depend on the constructor that sets it.
		/// </summary>
		string AuthServer;
		public ProcessLogic(string AuthServer)
		{
			this.AuthServer = AuthServer.ToUpper() + "\\";
		}
		public ProcessLogic()
		{
		}
		public Queued GetActionsWithPermissions(int ProcessID, IPrincipal UserName)
		{
			DataAccess.Processes dataprocess = new DataAccess.Processes();
			Process process = dataprocess.GetProcessById(ProcessID, false, false);
			return GetActionsWithPermissions(process, UserName);
        }

		public Queued GetActionsWithPermissions(int DatabaseID, int ArchiveID, int DocumentID, IPrincipal UserName)
		{
			var dataprocess = new DataAccess.Processes();
			var process = dataprocess.GetProcessBySsDocument(new Document(DatabaseID, ArchiveID, DocumentID), false);
			return GetActionsWithPermissions(process, UserName);
		}

        /// <summary>
        /// Returns null when there is no queue, when the process is Locked or when the user fails
        /// the check. Otherwise the queue is returned with its UsersAndGroups cleared and its
        /// ProcessID set; nothing is written back here.
        /// </summary>
        private Queued GetActionsWithPermissions(Process process, IPrincipal UserName)
        {
            if (process.Queue != null && process.Status != ProcessStatus.Locked)
            {
                if (QueueSecurityCheck(process.Queue.UsersAndGroups, UserName))
                {
                    process.Queue.UsersAndGroups = null;
                    process.Queue.ProcessID = process.ID;
                    return process.Queue;
                }
            }
            return null;
        }

        public void FireActionWithPermissions(string ActionID, IPrincipal UserName, int Database, int Archive, int DocumentID)
        {
            var dataprocess = new DataAccess.Processes();
            var process = dataprocess.GetProcessBySsDocument(new Document(Database, Archive, DocumentID), false);
            FireActionWithPermissions(ActionID, UserName, process.ID);
        }
        /// <summary>
        /// Unlike GetActionsWithPermissions, a Locked status does not block this call. Both
        /// failures throw a plain Exception, so callers can tell them apart only by message.
        /// </summary>
        public void FireActionWithPermissions(string ActionID, IPrincipal UserName, int ProcessID)
		{
			DataAccess.Processes dataprocess = new DataAccess.Processes();
			Process process = dataprocess.GetProcessById(ProcessID, false, false);

			if (process.Queue != null)
			{
				if (QueueSecurityCheck(process.Queue.UsersAndGroups, UserName))
				{
					process.CurrentNode = ActionID;
					process.Status = ProcessStatus.Processing;
					process.LastActionUser = UserName.Identity.Name;
                    // A Wait of 0 and a WaitStart of default(DateTime), which is
                    // DateTime.MinValue, clear any pending wait before the save.
                    process.Wait = 0;
                    process.WaitStart = new DateTime();
					dataprocess.UpdateProcess(process);
				}
				else
					throw new Exception("Permissions");
			}
			else
				throw new Exception("Document not in Queue");

		}
		/// <summary>
		/// Updates the Current Node and sets the doc in the Queue to Processing
		/// </summary>
		/// <param name="ProcessID"></param>
		/// <param name="Action"></param>
		/// <returns></returns>
		public string FireAction(int ProcessID, string Action)
		{
			// Performs no queue or permission check. It records the thread's current principal as
			// the acting user and returns Action, the node it just set.
			DataAccess.Processes dataprocess = new DataAccess.Processes();
			Process process = dataprocess.GetProcessById(ProcessID, false, false);
			process.CurrentNode = Action;
			process.Status = ProcessStatus.Processing;
			process.Wait = 0;
			process.WaitStart = new DateTime();
			process.LastActionUser = System.Threading.Thread.CurrentPrincipal.Identity.Name;
			dataprocess.UpdateProcess(process);
			return process.CurrentNode;
		}

		/// <summary>
		/// Stops at the first entry that matches. With prefix "CORP\" and entry "Clerks", the user
		/// passes if in role "CORP\Clerks" or if their name equals "corp\clerks" ignoring case. An
		/// empty list always fails.
		/// </summary>
		private bool QueueSecurityCheck(List<string> UsersAndGroups, IPrincipal UserName)
		{
			foreach (string user in UsersAndGroups)
			{
				if (UserName.IsInRole(AuthServer + user) || UserName.Identity.Name.ToLower() == (AuthServer.ToLower() + user.ToLower()))
					return true;
			}
			return false;
		}

		public List<Process> GetSecuredQueuedProcesses(IPrincipal userName, string workflowId = "", string queueKey ="")
		{
			var securedProcesses = new List<Process>();
			var dataprocess = new DataAccess.Processes();
			// With a queue key, the null-conditional filter also drops processes that have no
			// queue; without one, the loop below skips them.
			var queueProcesses = dataprocess.GetProcessByStatus(ProcessStatus.Queued, workflowId);
			if (!string.IsNullOrEmpty(queueKey))
			{
				queueProcesses = queueProcesses.Where(p=> p.Queue?.Key == queueKey).ToList();
			}
			foreach (var process in queueProcesses)
			{
				if (process.Queue != null)
				{
					if (QueueSecurityCheck(process.Queue.UsersAndGroups, userName))
					{
						securedProcesses.Add(process);
					}
				}
			}
			return securedProcesses;

		}

		/// <summary>
		/// Function to check a SSDocument in Workflow 
		/// </summary>
		/// <param name="DatabaseId"></param>
		/// <param name="ArchiveId"></param>
		/// <param name="DocumentId"></param>
		/// <returns></returns>
		public static int CheckSSDocumentInWorkflow(int DatabaseId, int ArchiveId, int DocumentId)
		{

			DataAccess.Processes dataprocess = new DataAccess.Processes();
			Document SSDocument = new Document();
			SSDocument.SSDBID = DatabaseId;
			SSDocument.SSArchiveID = ArchiveId;
			SSDocument.SSDocumentID = DocumentId;
			// Returns the process status, or 0 when no process is found for the document.
			Process processInfo = dataprocess.GetProcessBySsDocument(SSDocument, false);
			if (processInfo != null)
			{
				return processInfo.Status;
			}
			else
			{
				return 0;
			}
		}

		/// <summary>
		/// Function to Get Queue information for a SSDocument 
		/// </summary>
		/// <param name="DatabaseId"></param>
		/// <param name="ArchiveId"></param>
		/// <param name="DocumentId"></param>
		/// <returns></returns>
		public static Queued GetQueueForDocument(int DatabaseId, int ArchiveId, int DocumentId)
		{
			DataAccess.Processes dataprocess = new DataAccess.Processes();
			Document SSDocument = new Document();
			SSDocument.SSDBID = DatabaseId;
			SSDocument.SSArchiveID = ArchiveId;
			SSDocument.SSDocumentID = DocumentId;
			Process processInfo = dataprocess.GetProcessBySsDocument(SSDocument, false);
			if (processInfo != null && processInfo.Queue != null)
			{
				return processInfo.Queue;
			}
			else
			{
				// An empty Queued is returned rather than null when there is no process or queue.
				return new Queued();
			}
		}

        public static Process GetProcessForID(int ProcessID)
        {
            var dataprocess = new DataAccess.Processes();
            return dataprocess.GetProcessById(ProcessID, false, false);
        }
        /// <summary>
        /// Returns the workflow process for a document
        /// </summary>
        /// <param name="DatabaseId"></param>
        /// <param name="ArchiveId"></param>
        /// <param name="DocumentId"></param>
        /// <returns></returns>
        public static Process GetProcessForDocument(int DatabaseId, int ArchiveId, int DocumentId)
        {
			var dataprocess = new DataAccess.Processes();
            return dataprocess.GetProcessBySsDocument(new Document(DatabaseId, ArchiveId, DocumentId), false);
        }

        public static void ReorderPages(Process process)
        {
            // FilePages is already in its new order, but each Index still holds the page's old
            // number. For indexes [3,1,2], values on old page 3 move to page 1 and values on old
            // page 1 move to page 2.
            var idxOrder = process.FilePages.Select(p => p.Index).ToArray();
            foreach(var prop in process.Properties)
            {
                // Values whose page no longer exists lose their coordinates first. The remap below
                // then sets their page to 0, because IndexOf returns -1.
                if (!idxOrder.Contains(prop.Page))
                    FieldLogic.ClearCoordinates(prop, true);

                prop.MValue?.Where(mv => !idxOrder.Contains(mv.Page)).ToList().ForEach(mv => mv.ClearCoordinates());
                foreach (var table in prop.TableFields ?? new Dictionary<int, List<FieldValue>>())
                    table.Value.Where(row => !idxOrder.Contains(row.Page)).ToList().ForEach(row => row.ClearCoordinates());
            }
            // Each page number is mapped once through the old order, so a value moved to a page
            // is not moved again when that page's old number comes up (e.g. order [3,1,2]).
            foreach(var prop in process.Properties)
            {
                prop.Page = Array.IndexOf(idxOrder, prop.Page) + 1;
                prop.MValue?.ForEach(mv => mv.Page = Array.IndexOf(idxOrder, mv.Page) + 1);
                foreach (var table in prop.TableFields ?? new Dictionary<int, List<FieldValue>>())
                    table.Value.ForEach(row => row.Page = Array.IndexOf(idxOrder, row.Page) + 1);
            }
            // Pages are renumbered 1..n last, so the pages agree with the remapped values.
            for(int i = 0; i < process.FilePages.Count; i++)
                process.FilePages[i].Index = i + 1;
        }

		/// <summary>
		/// Inserts process into a validation table for site
		/// </summary>
		/// <param name="updatedProcess"></param>
		public void InsertValidationProcess(Process updatedProcess)
		{
			DataAccess.ValidationResults dvr = new DataAccess.ValidationResults();
			string id = Guid.NewGuid().ToString();
			// Each call copies into a new GUID-named folder under <basePath>/TemplateDB; a missing
			// basePath setting throws at TrimEnd.
			string basePath = System.IO.Path.Combine(System.Configuration.ConfigurationManager.AppSettings["basePath"].TrimEnd(System.IO.Path.DirectorySeparatorChar), "TemplateDB");
			bool success = true;

			var dp = new DataAccess.Processes();
			// Pages come from the stored process, while the properties written below come from
			// updatedProcess.
			var process = dp.GetProcessById(updatedProcess.ID, false, false);
			foreach (Page page in process.FilePages)
			{
				bool moveBackOcr = false;
				// OCR data kept in a .tvocr file is renamed to .ocr so the copy below finds it,
				// and that .ocr is deleted once it has been copied.
				if (System.IO.File.Exists(System.IO.Path.ChangeExtension(page.Path, "tvocr")))
				{
					System.IO.File.Move(System.IO.Path.ChangeExtension(page.Path, "tvocr"), System.IO.Path.ChangeExtension(page.Path, "ocr"));
					moveBackOcr = true;
				}
				if (System.IO.File.Exists(System.IO.Path.ChangeExtension(page.Path, "ocr")))
				{
					if (!System.IO.Directory.Exists(basePath + "\\" + id + "\\thumb\\"))
						System.IO.Directory.CreateDirectory(basePath + "\\" + id + "\\thumb\\");
					System.IO.FileInfo fi = new System.IO.FileInfo(page.Path);
					// The image and its OCR file are copied as <Index><ext>. page.Path is then
					// pointed at the copy, so a new thumbnail is built from the copy, and
					// ValidResult gets the new paths.
					fi.CopyTo(basePath + "\\" + id + "\\" + page.Index + fi.Extension);
					string temppath = basePath + "\\" + id + "\\" + page.Index + fi.Extension;
					fi = new System.IO.FileInfo(System.IO.Path.ChangeExtension(page.Path, "ocr"));
					string orgpath = page.Path;
					page.Path = temppath;
					fi.CopyTo(basePath + "\\" + id + "\\" + page.Index + fi.Extension);

					if (!System.IO.File.Exists(page.Thumbnail))
					{
						System.Drawing.Bitmap bit = new System.Drawing.Bitmap(new Imaging.ATK.TiffDoc().GetThumbnailJpg(page.Path, 0));
					    bit.Save(System.IO.Path.Combine(basePath, id, "thumb", page.Index + ".png"));
					}
					else
					{
						fi = new System.IO.FileInfo(page.Thumbnail);
						fi.CopyTo(basePath + "\\" + id + "\\thumb\\" + page.Index + ".png");
					}
					page.Thumbnail = basePath + "\\" + id + "\\thumb\\" + page.Index + ".png";
					if (moveBackOcr)
						System.IO.File.Delete(System.IO.Path.ChangeExtension(orgpath, "ocr"));
				}
				else
					success = false;
			}
			// First throws when updatedProcess has no Filename property. The multi-values of
			// property -10 and every property with a positive ID go into the result.
			if (success)
				dvr.InsertResult(new ValidResult(updatedProcess.Properties.First(p => p.ID == (int)PropertyEditType.Filename).Value,
					updatedProcess.Properties.FirstOrDefault(p => p.ID == -10)?.MValue?.Select(f => f.Value).ToList(), process.FilePages,
					updatedProcess.Properties.Where(p=> p.ID > 
						0).ToList()));
        }

        /// <summary>
        /// Keys are compared with upper-cased property names, so only upper-case keys can match,
        /// and the first match wins. The list passed in is changed in place and returned.
        /// </summary>
        public static List<Property> ExtractPropsFromIndexes(Dictionary<string, string> indexes, List<Property> properties)
        {
            foreach (KeyValuePair<string, string> index in indexes)
            {
                var prop = properties.Find(p => p.Name.ToUpper() == index.Key);
                if (prop != null)
                    prop.Value = index.Value;
            }
            return properties;
        }
    }
}

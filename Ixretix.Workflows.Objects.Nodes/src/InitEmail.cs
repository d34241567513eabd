/*
 * Sends a notification email built from the node's To, From, CC, Subject and Body, with every
 * placeholder replaced from the process first. Address lists go through ReplaceEmailValues, which
 * can resolve user names to addresses. Subject and body tokens go through ReplaceBracketedValue.
 * SMTP settings come from LoadConfigValues, which tries the portal's settings before the
 * application config. For global scan processes the document is downloaded as a PDF and an audit
 * entry is written. For other processes the captured pages are merged into one file. Temporary
 * files are deleted in a finally block, and base.Execute decides the returned edge.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Ixretix.ApiConnector;
using Ixretix.CaptureConnector;
using Ixretix.Mail;
using Ixretix.Objects;
using Ixretix.Workflows.Logic;
using Ixretix.Workflows.Objects.Graph;
using Ixretix.Workflows.Objects.Properties;
using Ixretix.IO;
using Ixretix.Imaging.ATK;

namespace Ixretix.Workflows.Objects.Nodes
{
	public class InitEmail : Email
	{
		public InitEmail(string Key)
			: base(Key)
		{
		}

		#region Methods

		/// <summary>
		/// Any failure marks the process failed, or license-invalid for an expired license, and is
		/// rethrown. Only a mailer status of zero counts as sent.
		/// </summary>
		public override string Execute(ref ProcessContainer Processor)
		{
			//Load message info
			string recipients = To;
			string sender = From;
			string subject = Subject;
			string recipientCCs = CC;
			string body = Body;

			//Process replacement values
			recipients = ReplaceEmailValues(recipients, ref Processor);
			sender = ReplaceEmailValues(sender, ref Processor);
			// ReplaceEmailValues calls Split on its input, so a null CC list would throw there. An
			// empty CC list is skipped and adds no CC entry.
			if (!string.IsNullOrEmpty(recipientCCs)) //Only replace the CC's if they aren't empty
			{
				recipientCCs = ReplaceEmailValues(recipientCCs, ref Processor);
			}

			//Parse the subject for curly braces, since those wont be processed as replacement values above
			MatchCollection m = Regex.Matches(subject, @"(\{.*?\})");
			foreach (Match M in m)
			{
				subject = subject.Replace(M.Value, ReplaceBracketedValue(M.Value, ref Processor));
			}

			//Parse the body for curly braces like above
			m = Regex.Matches(body, @"(\{.*?\})");
			foreach (Match M in m)
			{
				body = body.Replace(M.Value, ReplaceBracketedValue(M.Value, ref Processor));
			}
			
			OnLogHistory(new AuditArgs(this.Title, Category, "Notifying To: " + recipients + "...", Processor.Process.Status, Processor.Process.ID, Processor.Process.Queue != null ? Processor.Process.Queue.Name : "", false));

			// SMTP settings are loaded before any attachment work, so a missing mail server fails
			// the node before the document is downloaded or merged.
			AsposeMailSetup mailSetup = LoadConfigValues(ref Processor);

			AsposeMailMessage mailMessage = new AsposeMailMessage
			{
				Subject = subject,
				MessageBody = body,
				SenderAddress = sender,
				SenderDisplay = sender
			};

			TEMPFILES tempFiles = new TEMPFILES("WorkflowEngine");
			string tempFile = string.Empty;

			// The whole "; "-joined recipient string is added as a single entry.
			mailMessage.RecipientList.Add(recipients);
			// The mailer returns 0 on success. Any other value is turned into an exception after
			// sending.
			int status = 0;
			if (!string.IsNullOrEmpty(recipientCCs))
			{
				mailMessage.RecipientCCList.Add(recipientCCs);
			}

			try
			{
				#region Attach File(s)
				if (Processor.Process.ProcessType == EngineConstants.TYPE_GLOBAL_SCAN)
				{
					CaptureApi batchApi = new CaptureApi(ConfigurationManager.AppSettings["CaptureApi"], Processor.Process.Username, Processor.Process.Password);
					BatchConnection batchConnection = batchApi.Requests.Portals.GetPortalConnectionInformation(Processor.GSPortalID);
					IxretixApi api = new IxretixApi(batchConnection);
					var token = Processor.Process.LicenseToken;
					string secureID = api.Requests.Documents.GetDocumentSecureID(Processor.Process.SSDocument.SSDBID, Processor.Process.SSDocument.SSArchiveID, Processor.Process.SSDocument.SSDocumentID, token);
					if (attachDocLink)
					{
						// The temporary PDF name combines the portal, database, archive and
						// document IDs.
						tempFile = Convert.ToString(Processor.GSPortalID) + "_" + Convert.ToString(Processor.Process.SSDocument.SSDBID) + "_" + Convert.ToString(Processor.Process.SSDocument.SSArchiveID) + "_" +
							Convert.ToString(Processor.Process.SSDocument.SSDocumentID) + ".pdf";
						// If TempFileName returns false, the node fails instead of overwriting an
						// existing file.
						if (tempFiles.TempFileName(ref tempFile))
						{
							try
							{
								api.Requests.Documents.GetDocumentFile(Processor.Process.SSDocument.SSDBID, Processor.Process.SSDocument.SSArchiveID, Processor.Process.SSDocument.SSDocumentID, Ixretix.ApiConnector.Documents.GetDocumentType.DownloadPDF, tempFile, withAnnotations, convertToBW, token, secureID);
								mailMessage.AddAttachments(tempFile);
							}
							catch (LicenseExpiredException)
							{
								// An expired license is rethrown so the outer handler can mark it.
								// Any other download failure still sends the email, with a link in
								// the body instead of the attachment.
								throw;
							}
							catch (Exception)
							{
								//Full pdf retrieve failed, attach link instead
								string link = ReplaceBracketedValue("{DOCUMENTLINK}", ref Processor);
								body = body + "<br><br> Unable to attach document. A link to it has been provided below. <br>" + link;
								mailMessage.MessageBody = body;
							}
						}
						else
						{
							throw new System.Exception("Unable to create temporary file: A file with that name already exists");
						}
					}
					// The audit entry is written before sending, and only on the global scan path,
					// under the current thread principal's name.
					LogEntry LogAction = new LogEntry
					{
						DatabaseID = Processor.Process.SSDocument.SSDBID,
						ArchiveID = Processor.Process.SSDocument.SSArchiveID,
						DocumentID = Processor.Process.SSDocument.SSDocumentID,
						Message = "Email Processed: " + Title,
						Time = DateTime.Now,
						UserName = System.Threading.Thread.CurrentPrincipal.Identity.Name
					};
					api.Requests.Documents.WriteDocumentAuditLogEntry(Processor.Process.SSDocument.SSDBID, Processor.Process.SSDocument.SSArchiveID,
						Processor.Process.SSDocument.SSDocumentID, LogAction, token, secureID);
					AsposeMail aposeMail = new AsposeMail();
					status = aposeMail.SendMail(mailSetup, mailMessage, true);
				}
				else
				{
					if (attachDocLink)
					{
						Merge mergeTool = new Merge();
						// Page files are merged in their Index order.
						var pages = Processor.Process.FilePages.OrderBy(o => o.Index).Select(o => o.Path).ToList();
						// Starts as the full document path property. If there are no pages, that
						// file is attached as it is.
						tempFile = Processor.Process.Properties.Find(p => p.ID == (int)PropertyEditType.FullDocumentPath).Value;
						if (pages.Count > 0)
						{
							var finalFilename = Processor.Process.Properties.FirstOrDefault(p => p.ID == (int)PropertyEditType.Filename)?.Value;
							if (string.IsNullOrEmpty(finalFilename))
								finalFilename = $"GlobalCaptureProcess{Processor.Process.ID}";

							// PDF output is used only when every page ends in "pdf", compared
							// without case. A single image page makes the whole document a TIFF.
							if (pages.All(p => p.EndsWith("pdf", StringComparison.CurrentCultureIgnoreCase)))
							{
								// The merged file is written next to the first page. It uses the
								// Filename property, or GlobalCaptureProcess followed by the
								// process ID when that property is empty.
								tempFile = $"{Path.GetDirectoryName(pages[0])}\\{finalFilename}.pdf";
								mergeTool.ImageEncoder = Encoders.PDF;
								if (!mergeTool.MergeAsPdfs(pages, tempFile))
									throw new Exception(mergeTool.ErrorMessage);
							}
							else
							{
								tempFile = $"{Path.GetDirectoryName(pages[0])}\\{finalFilename}.tiff";
								mergeTool.ImageEncoder = Encoders.Tiff;
								if (!mergeTool.MergeImages(pages, tempFile))
									throw new Exception(mergeTool.ErrorMessage);
							}
						}
						mailMessage.AddAttachments(tempFile);
					}
					AsposeMail aposeMail = new AsposeMail();
					status = aposeMail.SendMail(mailSetup, mailMessage, true);
				}
				#endregion
				if (status == 0)
				{
					OnLogHistory(new AuditArgs(Title, Category, "Message sent to mail server", Processor.Process.Status, Processor.Process.ID, Processor.Process.Queue != null ? Processor.Process.Queue.Name : "", false));
				}
				else
				{
					throw new Exception($"Failed to send notification, mailer failed with a status of {status}");
				}
			}
			catch (Exception e)
			{

				// A single catch separates an expired license from every other failure and sets
				// the matching status before rethrowing.
				if (e is LicenseExpiredException)
				{
					Processor.Process.Status = EngineConstants.STATUS_LICENSE_INVALID;
					throw;
				}
				else
				{
					Processor.Process.Status = EngineConstants.STATUS_FAILED;
					throw e;
				}
			}
			finally
			{
				// The message is disposed before the attachment file is deleted.
				mailMessage.dispose();
				if (Processor.Process.ProcessType == EngineConstants.TYPE_GLOBAL_SCAN)
				{
					if (!string.IsNullOrEmpty(tempFile))
					{
						tempFiles.DeleteTempFiles(tempFile);
					}
				}
				else
				{
					// Outside global scan, the file is deleted only when the full document path
					// property is empty. A file taken from that property, and any merged file when
					// the property is set, is left on disk.
					if(!string.IsNullOrEmpty(tempFile) && string.IsNullOrEmpty(Processor.Process.Properties.Find(p => p.ID == (int)PropertyEditType.FullDocumentPath).Value) && File.Exists(tempFile))
						File.Delete(tempFile);
				}
			}
			return base.Execute(ref Processor);
		}

		#region Helpers

		private string ReplaceEmailValues(string Value, ref ProcessContainer Processor)
		{
			List<string> addresses = Value.Split(';').ToList();

			for (int i = 0; i < addresses.Count; i++)
			{
				addresses[i] = ReplaceBracketedValue(addresses[i], ref Processor).Trim();
				if (!string.IsNullOrEmpty(addresses[i]))
				{
					//Add additional logic to determine if user exists in SS
					if (!Regex.IsMatch(addresses[i], @"^[a-zA-Z0-9][\w\.-]*[a-zA-Z0-9]@[a-zA-Z0-9][\w\.-]*[a-zA-Z0-9]\.[a-zA-Z][a-zA-Z\.]*[a-zA-Z0-9]$") && ConfigurationManager.AppSettings["EngineMode"] != "GCW")
					{
						string token = string.Empty;
						try
						{
							token = Processor.Process.LicenseToken;
							string Users = "";
							// The user lookup only happens for global scan. On other processes
							// Users stays empty, so a non-address entry is removed.
							if (Processor.Process.ProcessType == EngineConstants.TYPE_GLOBAL_SCAN)
							{
								CaptureApi batchApi = new CaptureApi(ConfigurationManager.AppSettings["CaptureApi"], Processor.Process.Username, Processor.Process.Password);
								BatchConnection batchConnection = batchApi.Requests.Portals.GetPortalConnectionInformation(Processor.GSPortalID);
								IxretixApi api = new IxretixApi(batchConnection);
								Users = api.Requests.UserAdmin.GetUserRecipient(Processor.Process.SSDocument.SSDBID, addresses[i], token);
							}
							if (string.IsNullOrEmpty(Users))
							{
								addresses.RemoveAt(i);
								i--;
							}
							else
							{
								addresses[i] = Users;
							}
						}
						catch (Exception e)
						{
							if (e is LicenseExpiredException)
							{
								Processor.Process.Status = EngineConstants.STATUS_LICENSE_INVALID;
								throw;
							}
							else if (e is ApiException)
							{
								// An API error only logs the problem, and the entry is kept as
								// typed. An expired license or any other error stops the node.
								OnLogHistory(new AuditArgs(Title, Category, "Unable to load email address: " + e.Message, Processor.Process.Status, Processor.Process.ID, Processor.Process.Queue != null ? Processor.Process.Queue.Name : "", false));
							}
							else
							{
								Processor.Process.Status = EngineConstants.STATUS_FAILED;
								throw e;
							}
						}
					}
				}
				else
				{
					addresses.RemoveAt(i);
					i--;
				}
			}

			// The result is joined with "; " and can be empty when every entry was dropped.
			return string.Join("; ", addresses.ToArray());
		}

		/// <summary>
		/// Any braced text that contains no backtick is passed to ReplacementLogic.Parse. If the
		/// parsed result matches one of ReplacementLogic.Formats exactly, it is reformatted with
		/// the default DateTime.ToString in the current culture. Any other result is returned
		/// unchanged.
		/// </summary>
		private string ReplaceBracketedValue(string Value, ref ProcessContainer Processor)
		{
			if (Regex.IsMatch(Value, @"(\{[^`]+\})")) //Checking for bracketed stuff that isn't our globals timestamp
			{
				Value = ReplacementLogic.Parse(Value, Processor);

				//Attempt to see if our result returned a date, otherwise just send back the result
				try
				{
					Value = DateTime.ParseExact(Value, ReplacementLogic.Formats, CultureInfo.CurrentCulture, DateTimeStyles.None).ToString();
				}
				catch (Exception)
				{ }
			}
			

			return Value;
		}

		/// <summary>
		/// For global scan processes, the portal's SMTP settings are tried first. Any error other
		/// than an expired license is only remembered, so the application config can still be used.
		/// </summary>
		private AsposeMailSetup LoadConfigValues(ref ProcessContainer Processor)
		{
			AsposeMailSetup ret = new AsposeMailSetup();
			string smtpServer = string.Empty;
			int smtpPort = 0;
			string smtpUser = string.Empty;
			string smtpPassword = string.Empty;

			EmailServer SMTPDetails = null;
			string error = string.Empty;
			string token = string.Empty;

			try
			{
				if (Processor.Process.ProcessType == EngineConstants.TYPE_GLOBAL_SCAN)
				{
					CaptureApi batchApi = new CaptureApi(ConfigurationManager.AppSettings["CaptureApi"], Processor.Process.Username, Processor.Process.Password);
					BatchConnection batchConnection = batchApi.Requests.Portals.GetPortalConnectionInformation(Processor.GSPortalID);
					IxretixApi api = new IxretixApi(batchConnection);
					token = Processor.Process.LicenseToken;
					SMTPDetails = api.Requests.Admin.GetSMTPSettings(Processor.Process.SSDocument.SSDBID, token);
				}
			}
			catch (LicenseExpiredException)
			{
				Processor.Process.Status = EngineConstants.STATUS_LICENSE_INVALID;
				throw;
			}
			catch (Exception e)
			{
				error = e.Message;
			}

			// Portal settings are used as a whole only when they name a server. Otherwise
			// SMTPHost, SMTPPort, SMTPUser and SMTPPassword come from the app settings.
			if(SMTPDetails == null || string.IsNullOrEmpty(SMTPDetails.Server))
			{
				smtpServer = ConfigurationManager.AppSettings["SMTPHost"];
				if (string.IsNullOrEmpty(smtpServer))
				{
					// The error message says whether the portal lookup failed or whether only the
					// config file was checked.
					if(string.IsNullOrEmpty(error))
						throw new Exception("Unable to load or no SMTP server set in the WorkflowEngine.config file. Verify your SMTP settings.");
					else
						throw new Exception("Unable to load or no SMTP server set for SS DatabaseID " + Processor.Process.SSDocument.SSDBID + ", IxretixApi returned: " + error + ". Verify your SMTP settings or add them to the WorkflowEngine.config file.");
				}

				if (!int.TryParse(ConfigurationManager.AppSettings["SMTPPort"], out smtpPort))
				{
					// A missing or non-numeric SMTPPort falls back to 25.
					smtpPort = 25;
				}

				if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["SMTPUser"]))
				{
					smtpUser = ConfigurationManager.AppSettings["SMTPUser"];
				}

				if (!string.IsNullOrEmpty(ConfigurationManager.AppSettings["SMTPPassword"]))
				{
					smtpPassword = ConfigurationManager.AppSettings["SMTPPassword"];
				}
			}
			else
			{
				smtpServer = SMTPDetails.Server;
				smtpPort = SMTPDetails.Port;
				smtpUser = SMTPDetails.Auth.User;
				smtpPassword = SMTPDetails.Auth.Password;
			}

			ret.MailHost = smtpServer;
			ret.Port = smtpPort;

			// User and password are set only when they are non-empty, so an empty value leaves the
			// setup's own default in place.
			if (!string.IsNullOrEmpty(smtpUser))
			{
				ret.User = smtpUser;
			}

			if (!string.IsNullOrEmpty(smtpPassword))
			{
				ret.Password = smtpPassword;
			}

			return ret;
		}

		#endregion

		#endregion
	}
}

/*
 * Copies single messages out of an mbox source file into EML files and turns each one into a Mail
 * object for the reader's callbacks. A worker method drains a shared queue of MboxMailInfo
 * records, which hold start and end offsets and a size. For each record it writes the message
 * bytes to an EML file, normalises the file through MailBee, maps its headers into a Mail and
 * records it in m_objAllMails. It then hands the Mail to mailFoundHandler and deletes the EML.
 * Progress goes to percentageHandler, scaled across all listed source files, while SaveEML is a
 * byte-copy helper that reads a message in one piece or, from 5 MiB up, in 1 MiB chunks.
 */
using System;
using System.IO;
using TORTEZA.MailExaminerCommon;
using TORTEZA.MboxHelper;
using TORTEZA.MemoryMappedFiles;
using TORTEZA.MessagingHelper;
using TORTEZA.Reader;
using TORTEZA.Reader.Reader2;
using TORTEZA.SysMessagingItems;
using log4net;
using MailBee.Mime;

namespace TORTEZA.MboxEngine
{
	public partial class MailAnalyser : IReader2, IReader
	{
		/// <summary>
		/// Copies one message's raw bytes from the mailbox file into an EML file. Returns false on
		/// null or empty arguments, a failed read of the last part, or a logged exception.
		/// </summary>
		private bool SaveEML(CFile p_objCFile, string f_strEMLFileName, MboxMailInfo f_objMboxMailInfo)
		{
			// All three arguments must be present, or nothing is read or created and the method
			// returns false.
			if (p_objCFile != null && !string.IsNullOrEmpty(f_strEMLFileName) && f_objMboxMailInfo != null)
			{
				// Messages of 5 MiB (5,242,880 bytes) or more are streamed in 1 MiB pieces rather
				// than read into one buffer.
				if (f_objMboxMailInfo.m_lSize >= 5242880)
				{
					byte[] data = null;
					int iBytesPlanned = 1048576;
					long lReadOffset = f_objMboxMailInfo.m_lStartMailOffset;
					long lBytesWritten = 0;
					FileStream fileStream = null;
					try
					{
						// FileMode.Create truncates any existing file of the same name, and others
						// may open it for reading while it is being written.
						fileStream = new FileStream(f_strEMLFileName, FileMode.Create, FileAccess.ReadWrite, FileShare.Read);
						// iBytesPlanned counts bytes planned after each chunk, so the loop stops one
						// chunk early. For example, a 5.5 MB message writes five full chunks here,
						// and the tail handles the last 0.5 MB.
						while (iBytesPlanned < f_objMboxMailInfo.m_lSize)
						{
							// A failed read skips writing and leaves lReadOffset and lBytesWritten
							// unchanged, but iBytesPlanned still advances. The next read then retries
							// the same offset, so the output can come out shorter than m_lSize.
							if (p_objCFile.ReadData(out data, (ulong)lReadOffset, 1048576))
							{
								fileStream.Write(data, 0, 1048576);
								lBytesWritten += 1048576;
								lReadOffset += 1048576;
							}
							iBytesPlanned += 1048576;
						}
						if (lBytesWritten < f_objMboxMailInfo.m_lSize)
						{
							// The remainder is always under m_lSize minus lBytesWritten, so the cast to
							// int cannot overflow here.
							iBytesPlanned = (int)(f_objMboxMailInfo.m_lSize - lBytesWritten);
							// If the tail read fails, the method returns false, but the finally
							// block still closes the stream, so the file keeps any full chunks
							// already written.
							if (p_objCFile.ReadData(out data, (ulong)lReadOffset, (uint)iBytesPlanned))
							{
								fileStream.Write(data, 0, iBytesPlanned);
								lBytesWritten += iBytesPlanned;
							}
							else
								return false;
						}
					}
					catch (Exception ex)
					{
						m_objHelperClass.m_objLogFile.Error("MailAnalyser : SaveEML() ->" + ex.Message + "\n" + ex.StackTrace);
						return false;
					}
					finally
					{
						fileStream?.Close();
						fileStream = null;
					}
				}
				else
				{
					try
					{
						// Below the threshold the whole message is read in one call, so its size
						// fits the uint length.
						if (!p_objCFile.ReadData(out byte[] data, (ulong)f_objMboxMailInfo.m_lStartMailOffset, (uint)f_objMboxMailInfo.m_lSize))
						{
							return false;
						}
						File.WriteAllBytes(f_strEMLFileName, data);
					}
					catch (Exception ex)
					{
						m_objHelperClass.m_objLogFile.Error("MailAnalyser : SaveEML() ->" + ex.Message + "\n" + ex.StackTrace);
						return false;
					}
				}
				return true;
			}
			return false;
		}

		/// <summary>
		/// Runs as a thread worker until m_objQMailObjToWrite is empty or m_bStopProcess is set. It
		/// resets m_uiSuccessMailCnt first, so the count covers only this run.
		/// </summary>
		private void WriteAllMailsInQForFldr(object p_objThreadParam)
		{
			m_uiSuccessMailCnt = 0;
			MboxMailInfo mboxMailInfo = null;
			short iGCCollect = 0;
			long fileSize = m_objHelperClass.GetFileSize();
			string strFileName = string.Empty;
			ThreadParams threadParams = (ThreadParams)p_objThreadParam;
			int ipercnt = -1;
			CFile cFile = new CFile(m_objHelperClass.GetSourceFilePath());
			MailManipulator mailManipulator = new MailManipulator();
			mailManipulator.eGetAttachment += m_objMailManipulator_eGetAttachment;
			try
			{
				// If the source can't be opened, the method returns at once, and the finally block
				// still unsubscribes the handler and disposes cFile.
				if (cFile == null || !cFile.OpenFile())
				{
					return;
				}
				while (m_objQMailObjToWrite.Count > 0)
				{
					if (m_bStopProcess)
					{
						break;
					}
					mailManipulator.m_objMail = null;
					mboxMailInfo = null;
					if (m_objQMailObjToWrite.Count <= 0)
					{
						m_objQOptimizationEvent.WaitOne();
						m_objQOptimizationEvent.Reset();
						continue;
					}
					// The counter only advances for mails that get through the whole processing
					// block, so skipped or failed mails don't bring the next GC.Collect closer.
					if (iGCCollect > 100)
					{
						iGCCollect = 0;
						GC.Collect();
					}
					mboxMailInfo = (MboxMailInfo)m_objQMailObjToWrite.Dequeue();
					if (mboxMailInfo == null)
					{
						continue;
					}
					if (mboxMailInfo.m_lStartMailOffset >= mboxMailInfo.m_lEndMailOffset)
					{
						m_objHelperClass.m_objLogFile.Info("Mail Start and End Finding Error!!!");
						continue;
					}
					// Names the EML by reader GUID and start offset, so offset 4096 gives
					// "<destination><guid>_4096.eml" and each message of one source gets its own
					// file.
					strFileName = m_objHelperClass.m_strDestinationPath + m_ReaderGuid.ToString() + "_" + mboxMailInfo.m_lStartMailOffset.ToString() + ".eml";
					if (!writeDataToFile(cFile, mboxMailInfo.m_lStartMailOffset, mboxMailInfo.m_lSize, strFileName))
					{
						m_objHelperClass.m_objLogFile.Info("Read Error !!!");
						continue;
					}
					try
					{
						mailManipulator.m_objMail = new Mail();
						mailManipulator.m_objMail.m_objMailID = new MailID();
						// With a file list, the ID adds the source path, "*" and a fresh GUID, so
						// it differs on every run. For a single source it is the reader GUID plus
						// the offset.
						if (LstFiles != null && LstFiles.Count > 0)
						{
							mailManipulator.m_objMail.m_objMailID.m_strMailID = mailManipulator.m_objMail.m_objMailID.m_strGenericID = m_objHelperClass.m_strSourceFilePath + "*" + m_ReaderGuid.ToString() + Guid.NewGuid().ToString() + mboxMailInfo.m_lStartMailOffset.ToString();
						}
						else
						{
							mailManipulator.m_objMail.m_objMailID.m_strMailID = mailManipulator.m_objMail.m_objMailID.m_strGenericID = m_ReaderGuid.ToString() + mboxMailInfo.m_lStartMailOffset.ToString();
						}
						mailManipulator.m_objMail.m_objMailID.m_objFolderID = m_objFolder.m_objFolderID;
						MailMessage mailMessage = null;
						// Loads the EML with MailBee and saves it back to the same path. Any
						// exception is swallowed after disposing, and header mapping goes on with
						// whatever file is on disk.
						try
						{
							mailMessage = new MailMessage();
							mailMessage.LoadMessage(strFileName);
							mailMessage.SaveMessage(strFileName);
							mailMessage.Dispose();
							mailMessage = null;
						}
						catch (Exception)
						{
							if (mailMessage != null)
							{
								mailMessage.Dispose();
								mailMessage = null;
							}
						}
						mailManipulator.MailHeaderPropertiesMapping(strFileName, m_objFolder.m_folderPath, m_objHelperClass.GetDestinationPath(), m_oAttachFilter);
						mailManipulator.m_objMail.m_strEMLFilePath = strFileName;
						// The stored size is recomputed as end minus start offset, not taken from
						// m_lSize.
						mboxMailInfo.SetProperties(mailManipulator.m_objMail.m_objMailID, mboxMailInfo.m_lStartMailOffset, mboxMailInfo.m_lEndMailOffset, mboxMailInfo.m_lEndMailOffset - mboxMailInfo.m_lStartMailOffset, strFileName);
						// An exception from here on, including from this Add or the handler, is
						// logged by the per-mail catch, and the loop moves on without updating
						// progress.
						m_objAllMails.Add(mailManipulator.m_objMail.m_objMailID.m_strMailID, mboxMailInfo);
						if (mailFoundHandler != null)
						{
							// In COMPACT mode the EML is deleted before the handler runs, so the
							// Mail passed on names a path that no longer exists.
							if (m_Mode == Mode.COMPACT && !string.IsNullOrEmpty(mailManipulator.m_objMail.m_strEMLFilePath) && File.Exists(mailManipulator.m_objMail.m_strEMLFilePath))
							{
								try
								{
									File.Delete(mailManipulator.m_objMail.m_strEMLFilePath);
								}
								catch (Exception ex)
								{
									m_objHelperClass.m_objLogFile.Error(ex.Message + "\n" + ex.StackTrace);
								}
							}
							mailManipulator.m_objMail.m_objIPMClassType = IPMClassType.MESSAGE_RTF;
							// Each missing date is filled from the other, and if both are MinValue
							// they stay that way.
							if (mailManipulator.m_objMail.SentOn == DateTime.MinValue)
							{
								mailManipulator.m_objMail.SentOn = mailManipulator.m_objMail.ReceivedDateTime;
							}
							if (mailManipulator.m_objMail.ReceivedDateTime == DateTime.MinValue)
							{
								mailManipulator.m_objMail.ReceivedDateTime = mailManipulator.m_objMail.SentOn;
							}
							mailFoundHandler(mailManipulator.m_objMail);
							// A mail counts as a success only when a handler is attached.
							m_uiSuccessMailCnt++;
							// In other modes the handler can still read the EML, which is removed
							// after the callback returns.
							if (!string.IsNullOrEmpty(mailManipulator.m_objMail.m_strEMLFilePath) && File.Exists(mailManipulator.m_objMail.m_strEMLFilePath))
							{
								try
								{
									File.Delete(mailManipulator.m_objMail.m_strEMLFilePath);
								}
								catch (Exception ex)
								{
									m_objHelperClass.m_objLogFile.Error(ex.Message + "\n" + ex.StackTrace);
								}
							}
						}
						// Progress comes from the mail's end offset, with negatives clamped to 0
						// and the result divided by the number of listed files. For example, 60%
						// through one of three files gives 20.
						ipercnt = m_objHelperClass.CalculatePercentage(ref mboxMailInfo.m_lEndMailOffset);
						if (ipercnt < 0)
						{
							ipercnt = 0;
						}
						if (LstFiles != null && LstFiles.Count > 0)
						{
							ipercnt /= LstFiles.Count;
						}
						// Zero and values over 100 are ignored and leave m_iPrevPercentage
						// unchanged.
						if (ipercnt <= 100 && ipercnt > 0)
						{
							if (LstFiles != null && LstFiles.Count > 0)
							{
								// For the first listed file the share is reported directly. For
								// later files only the rise since the previous report is added, so
								// going from 10 to 25 adds 15 to m_iPercentage.
								if (m_objHelperClass.m_strSourceFilePath.Equals((string)LstFiles[0], StringComparison.OrdinalIgnoreCase))
								{
									m_iPercentage = ipercnt;
									percentageHandler?.Invoke(m_iPercentage);
								}
								else if (!m_objHelperClass.m_strSourceFilePath.Equals((string)LstFiles[0], StringComparison.OrdinalIgnoreCase) && ipercnt > 0 && m_iPrevPercentage < ipercnt)
								{
									m_iPercentage += ipercnt - m_iPrevPercentage;
									percentageHandler?.Invoke(m_iPercentage);
								}
							}
							else if (m_iPercentage < ipercnt)
							{
								// With a single source, progress is only ever raised here.
								m_iPercentage = ipercnt;
								percentageHandler?.Invoke(m_iPercentage);
							}
							m_iPrevPercentage = ipercnt;
						}
						iGCCollect++;
					}
					catch (Exception ex)
					{
						m_objHelperClass.m_objLogFile.Error(ex.Message + "\n" + ex.StackTrace);
					}
				}
			}
			catch (Exception ex)
			{
				m_objHelperClass.m_objLogFile.Error(ex.Message + "\n" + ex.StackTrace);
			}
			finally
			{
				// This cleanup runs on every exit, including the early return, a stop request and
				// outer exceptions.
				mailManipulator.eGetAttachment -= m_objMailManipulator_eGetAttachment;
				mailManipulator.m_objMail = null;
				mboxMailInfo = null;
				mailManipulator = null;
				cFile?.Dispose();
				cFile = null;
				GC.Collect();
			}
		}
	}
}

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
			if (p_objCFile != null && !string.IsNullOrEmpty(f_strEMLFileName) && f_objMboxMailInfo != null)
			{
				// Messages of 5 MB or more are streamed in 1 MB chunks, so the whole message never
				// sits in one buffer. Smaller ones are read in a single call.
				if (f_objMboxMailInfo.m_lSize >= 5242880L)
				{
					byte[] data = null;
					int int_0 = 1048576;
					long num = f_objMboxMailInfo.m_lStartMailOffset;
					long num2 = 0L;
					FileStream fileStream = null;
					try
					{
						fileStream = new FileStream(f_strEMLFileName, FileMode.Create, FileAccess.ReadWrite, FileShare.Read);
						// int_0 counts bytes planned after each chunk, so the loop stops one chunk
						// early. For example, a 5.5 MB message writes five full chunks here, and
						// the tail handles the last 0.5 MB.
						while (int_0 < f_objMboxMailInfo.m_lSize)
						{
							// A failed read skips writing and leaves num and num2 unchanged, but
							// int_0 still advances. The next read then retries the same offset, so
							// the output can come out shorter than m_lSize.
							if (p_objCFile.ReadData(out data, (ulong)num, 1048576u))
							{
								fileStream.Write(data, 0, 1048576);
								num2 += 1048576L;
								num += 1048576L;
							}
							int_0 += 1048576;
						}
						if (num2 < f_objMboxMailInfo.m_lSize)
						{
							// The remainder is always under m_lSize minus num2, so the cast to int
							// cannot overflow here.
							int_0 = (int)(f_objMboxMailInfo.m_lSize - num2);
							if (p_objCFile.ReadData(out data, (ulong)num, (uint)int_0))
							{
								fileStream.Write(data, 0, int_0);
								num2 += int_0;
							}
							else
								return false;
						}
					}
					catch (Exception ex)
					{
						m_objHelperClass.m_objLogFile.Error(("MailAnalyser : SaveEML() ->" + ex.Message) + "\n" + ex.StackTrace);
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
						if (!p_objCFile.ReadData(out byte[] data, (ulong)f_objMboxMailInfo.m_lStartMailOffset, (uint)f_objMboxMailInfo.m_lSize))
						{
							return false;
						}
						File.WriteAllBytes(f_strEMLFileName, data);
					}
					catch (Exception ex2)
					{
						m_objHelperClass.m_objLogFile.Error(("MailAnalyser : SaveEML() ->" + ex2.Message) + "\n" + ex2.StackTrace);
						return false;
					}
				}
				return true;
			}
			return false;
		}

		/// <summary>
		/// Worker thread body. It drains the queue of located messages, writes each to a temporary
		/// EML file, maps it into a Mail and passes it to mailFoundHandler. It also reports
		/// progress.
		/// </summary>
		private void WriteAllMailsInQForFldr(object p_objThreadParam)
		{
			m_uiSuccessMailCnt = 0u;
			MboxMailInfo mboxMailInfo = null;
			short num = 0;
			long fileSize = m_objHelperClass.GetFileSize();
			string text = string.Empty;
			ThreadParams threadParams = (ThreadParams)p_objThreadParam;
			int num2 = -1;
			CFile cFile = new CFile(m_objHelperClass.GetSourceFilePath());
			MailManipulator mailManipulator = new MailManipulator();
			mailManipulator.eGetAttachment += m_objMailManipulator_eGetAttachment;
			try
			{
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
						// Reached only if another thread emptied the queue after the loop check.
						// The thread waits for the queue event before it looks again.
						m_objQOptimizationEvent.WaitOne();
						m_objQOptimizationEvent.Reset();
						continue;
					}
					// Forces a collection every 101 successfully mapped mails to bound memory
					// during long mailbox scans.
					if (num > 100)
					{
						num = 0;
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
					// The reader GUID plus the start offset gives each temporary file a unique
					// name within this reader.
					text = m_objHelperClass.m_strDestinationPath + m_ReaderGuid.ToString() + "_" + mboxMailInfo.m_lStartMailOffset.ToString() + ".eml";
					if (!writeDataToFile(cFile, mboxMailInfo.m_lStartMailOffset, mboxMailInfo.m_lSize, text))
					{
						m_objHelperClass.m_objLogFile.Info("Read Error !!!");
						continue;
					}
					try
					{
						mailManipulator.m_objMail = new Mail();
						mailManipulator.m_objMail.m_objMailID = new MailID();
						// With several source files, the ID adds the source path and a fresh GUID.
						// Offsets alone could then repeat across files.
						if (LstFiles != null && LstFiles.Count > 0)
						{
							MailID objMailID = mailManipulator.m_objMail.m_objMailID;
							string strMailID;
							((GenericItemID)mailManipulator.m_objMail.m_objMailID).m_strGenericID = (strMailID = $"{m_objHelperClass.m_strSourceFilePath}*{m_ReaderGuid.ToString()}{Guid.NewGuid().ToString()}{mboxMailInfo.m_lStartMailOffset.ToString()}");
							objMailID.m_strMailID = strMailID;
						}
						else
						{
							MailID objMailID2 = mailManipulator.m_objMail.m_objMailID;
							string strMailID;
							((GenericItemID)mailManipulator.m_objMail.m_objMailID).m_strGenericID = (strMailID = m_ReaderGuid.ToString() + mboxMailInfo.m_lStartMailOffset.ToString());
							objMailID2.m_strMailID = strMailID;
						}
						((GenericItemID)mailManipulator.m_objMail.m_objMailID).m_objFolderID = m_objFolder.m_objFolderID;
						MailMessage mailMessage = null;
						try
						{
							// Loading and saving through MailBee rewrites the file in normalised
							// form before header mapping. If parsing fails, the raw copy is kept.
							mailMessage = new MailMessage();
							mailMessage.LoadMessage(text);
							mailMessage.SaveMessage(text);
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
						mailManipulator.MailHeaderPropertiesMapping(text, m_objFolder.m_folderPath, m_objHelperClass.GetDestinationPath(), m_oAttachFilter);
						mailManipulator.m_objMail.m_strEMLFilePath = text;
						mboxMailInfo.SetProperties(mailManipulator.m_objMail.m_objMailID, mboxMailInfo.m_lStartMailOffset, mboxMailInfo.m_lEndMailOffset, mboxMailInfo.m_lEndMailOffset - mboxMailInfo.m_lStartMailOffset, text);
						// Add throws on a duplicate mail ID. The inner catch then logs it and
						// skips the handler call for that mail.
						m_objAllMails.Add(mailManipulator.m_objMail.m_objMailID.m_strMailID, mboxMailInfo);
						if (mailFoundHandler != null)
						{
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
							// Each missing date is filled from the other one, so the handler
							// always sees a date unless both are missing.
							if (mailManipulator.m_objMail.SentOn == DateTime.MinValue)
							{
								mailManipulator.m_objMail.SentOn = mailManipulator.m_objMail.ReceivedDateTime;
							}
							if (mailManipulator.m_objMail.ReceivedDateTime == DateTime.MinValue)
							{
								mailManipulator.m_objMail.ReceivedDateTime = mailManipulator.m_objMail.SentOn;
							}
							mailFoundHandler(mailManipulator.m_objMail);
							m_uiSuccessMailCnt = m_uiSuccessMailCnt + 1;
							if (!string.IsNullOrEmpty(mailManipulator.m_objMail.m_strEMLFilePath) && File.Exists(mailManipulator.m_objMail.m_strEMLFilePath))
							{
								try
								{
									File.Delete(mailManipulator.m_objMail.m_strEMLFilePath);
								}
								catch (Exception ex2)
								{
									m_objHelperClass.m_objLogFile.Error(ex2.Message + "\n" + ex2.StackTrace);
								}
							}
						}
						// The percentage is taken from this mail's end offset within the current
						// source file.
						num2 = m_objHelperClass.CalculatePercentage(ref mboxMailInfo.m_lEndMailOffset);
						if (num2 < 0)
						{
							num2 = 0;
						}
						if (LstFiles != null && LstFiles.Count > 0)
						{
							// With several files, each file contributes its share. For example,
							// with 4 files, 60% of one file counts as 15%.
							num2 /= LstFiles.Count;
						}
						if (num2 <= 100 && num2 > 0)
						{
							if (LstFiles != null && LstFiles.Count > 0)
							{
								if (m_objHelperClass.m_strSourceFilePath.Equals((string)LstFiles[0], StringComparison.OrdinalIgnoreCase))
								{
									m_iPercentage = num2;
									percentageHandler?.Invoke(m_iPercentage);
								}
								else if (!m_objHelperClass.m_strSourceFilePath.Equals((string)LstFiles[0], StringComparison.OrdinalIgnoreCase) && num2 > 0 && m_iPrevPercentage < num2)
								{
									// For files after the first, only the gain since the last
									// report is added to the running total.
									m_iPercentage += num2 - m_iPrevPercentage;
									percentageHandler?.Invoke(m_iPercentage);
								}
							}
							else if (m_iPercentage < num2)
							{
								m_iPercentage = num2;
								percentageHandler?.Invoke(m_iPercentage);
							}
							m_iPrevPercentage = num2;
						}
						num = (short)(num + 1);
					}
					catch (Exception ex3)
					{
						m_objHelperClass.m_objLogFile.Error(ex3.Message + "\n" + ex3.StackTrace);
					}
				}
			}
			catch (Exception ex4)
			{
				m_objHelperClass.m_objLogFile.Error(ex4.Message + "\n" + ex4.StackTrace);
			}
			finally
			{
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

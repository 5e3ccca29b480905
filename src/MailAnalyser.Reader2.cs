/*
 * Implements the IReader2 reader for one mail source; only mail retrieval works, and every other
 * item kind throws NotSupportedException. GetMailList and GetMail build each mail through
 * ProcessMail and then run the object filter. GetFolderItems drives DisplaySelectedFolderMails,
 * which looks up a folder's list of offset pairs and copies each byte range of the source file
 * into a temporary EML file. It maps that file to a Mail, raises mailFoundHandler and reports
 * progress through percentageHandler. Calls share the CFileReadobj cache, m_uiSuccessMailCnt,
 * m_iPercentage, m_iPrevPercentage, CurrentFilePath and ClikcedFolderParent. The remaining helpers
 * clean folder names, decode text and read a date from fixed byte positions.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

using TORTEZA.MailExaminerCommon;
using TORTEZA.MemoryMappedFiles;
using TORTEZA.MessagingHelper;
using TORTEZA.Reader;
using TORTEZA.Reader.Reader2;
using TORTEZA.SysMessagingItems;
using TORTEZA.SysReader2Helper;

using MimeKit;
using MimeKit.Tnef;
namespace TORTEZA.MboxEngine
{
    public partial class MailAnalyser : IReader2
    {
        /// <summary>
        /// Each event accessor forwards subscriptions to a private delegate field, so code inside
        /// the class can raise the handler by calling that field after checking it for null.
        /// </summary>
        public event ContactFound eventContactFound
        {
            add { contactFoundHandler += value; }
            remove { contactFoundHandler -= value; }
        }

        public event TaskFound eventTaskFound
        {
            add { taskFoundHandler += value; }
            remove { taskFoundHandler -= value; }
        }

        public event NoteFound eventNoteFound
        {
            add { noteFoundHandler += value; }
            remove { noteFoundHandler -= value; }
        }

        public event JournalFound eventJournalFound
        {
            add { journalFoundHandler += value; }
            remove { journalFoundHandler -= value; }
        }

        public event DistributionListFound eventDistListFound
        {
            add { distributionListFoundHandler += value; }
            remove { distributionListFoundHandler -= value; }
        }

        #region IReader2 Members

        /// <summary>
        /// Only mail is supported, so this list method and the other non-mail ones below throw
        /// NotSupportedException rather than returning a count.
        /// </summary>
        public uint GetContactList(GetParams p_objGetParams, ContactID[] p_objContactIDs)
        {
            throw new NotSupportedException();
        }

        public uint GetDistributionItemsList(GetParams p_objGetParams, DistributionListID[] p_objMailId)
        {
            throw new NotSupportedException();
        }

        public uint GetCalendarList(GetParams p_objGetParams, AppointmentID[] p_objCalendarIDs)
        {
            throw new NotSupportedException();
        }

        public uint GetNoteList(GetParams p_objGetParams, NoteID[] p_objNotesIDs)
        {
            throw new NotSupportedException();
        }

        public uint GetTaskList(GetParams p_objGetParams, TaskID[] p_objTaskIDs)
        {
            throw new NotSupportedException();
        }

        public uint GetJournalList(GetParams p_objGetParams, JournalID[] p_objJournalIDs)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Fetches each id through GetMail, so filtering and acquisition-mode deletion apply per
        /// item. It returns how many mails survived, and raises mailFoundHandler once for each of
        /// those mails. An empty array returns 0.
        /// </summary>
        public uint GetMailList(GetParams p_objGetParams, MailID[] p_objMailId)
        {
            uint l_iSecAppliedMail = 0;
            foreach (MailID l_objMailID in p_objMailId)
            {
                Mail objMail = GetMail(p_objGetParams, l_objMailID);

                // A null result means the filter rejected the mail or ProcessMail produced
                // nothing; such ids are neither counted nor raised.
                if (objMail != null)
                {
                    l_iSecAppliedMail++;
                    if (mailFoundHandler != null)
                        mailFoundHandler(objMail);
                }
            }

            return l_iSecAppliedMail;
        }

        /// <summary>
        /// The events raised inside DisplaySelectedFolderMails deliver the results. The return
        /// value is whatever m_uiSuccessMailCnt holds afterwards, and DisplaySelectedFolderMails
        /// resets that field only when the folder has an offset list.
        /// </summary>
        public uint GetFolderItems(GetParams p_objGetParams, FolderID p_objFolderIds)
        {
            DisplaySelectedFolderMails(p_objFolderIds);
            return m_uiSuccessMailCnt;
        }

        /// <summary>
        /// Single-item retrieval for journals, notes, tasks, contacts, appointments and
        /// distribution lists is not supported here; each of these throws.
        /// </summary>
        public JournalItem GetJournal(GetParams p_objGetParams, JournalID p_objJournalID)
        {
            throw new NotSupportedException();
        }

        public NoteItem GetNote(GetParams p_objGetParams, NoteID p_objNoteID)
        {
            throw new NotSupportedException();
        }

        public TaskItem GetTask(GetParams p_objGetParams, TaskID p_objTaskID)
        {
            throw new NotSupportedException();
        }

        public ContactItem GetContact(GetParams p_objGetParams, ContactID p_objContactID)
        {
            throw new NotSupportedException();
        }

        public AppointmentItem GetCalendar(GetParams p_objGetParams, AppointmentID p_objCalendarID)
        {
            throw new NotSupportedException();
        }

        public DistListItem GetDistributionList(GetParams p_objGetParams, DistributionListID p_objDistributionListID)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Builds the mail with ProcessMail, then applies the object filter only when the params
        /// and their ObjectFilter are both present. Without a filter, the mail is returned as
        /// built.
        /// </summary>
        public Mail GetMail(GetParams p_objGetParams, MailID p_objMailId)
        {
            SysReader2CommanMethods l_objSysReader2CommanMethods = null;
            Mail objMail = ProcessMail(p_objMailId, p_objGetParams);
            if (objMail != null && p_objGetParams != null && p_objGetParams.ObjectFilter != null)
            {
                try
                {
                    // In acquisition mode, the mail's temporary EML file is deleted before
                    // filtering, so the filter sees only the already mapped Mail fields.
                    if ((p_objGetParams.EnumMode.Equals(Mode.ACQUISITION)))
                    {
                        if (File.Exists(objMail.m_strEMLFilePath))
                            File.Delete(objMail.m_strEMLFilePath);

                    }
                    l_objSysReader2CommanMethods = new SysReader2CommanMethods();
                    bool l_bIsFilterApply = true;
                    // applyFilter reports through the ref flag; false means the mail does not
                    // match and the caller gets null.
                    l_objSysReader2CommanMethods.applyFilter(ref l_bIsFilterApply, p_objGetParams, objMail, MailItemType.MAIL);
                    if (!l_bIsFilterApply)
                        return null;
                }
                catch (Exception) { }
            }
            return objMail;
        }

        /// <summary>
        /// Resolves the source file and the list of offset pairs for one folder. For each pair it
        /// opens the source through a cached CFile, copies the range to a temp EML, fills a Mail
        /// and raises mailFoundHandler. When the folder has no offset list, the work goes to
        /// processFolderParams instead. Any exception ends the whole folder and is only logged.
        /// </summary>
        public void DisplaySelectedFolderMails(FolderID p_objFolderId)
        {
            try
            {
                CFile objCFileRead = null;
                int i = 0;

                // A file chosen for this mailbox takes precedence. Otherwise the path is the
                // Path of the folder entry whose Id matches, or null if none matches.
                if (SelectedFile.ContainsKey(p_objFolderId.m_objMailboxId.m_strMailboxID))
                    CurrentFilePath = SelectedFile[p_objFolderId.m_objMailboxId.m_strMailboxID];
                else
                {
                    var lstFolderInfo = LstFolders.OfType<FolderInfo>().ToList();
                    var targetFolderId = p_objFolderId.m_strFolderID.ToString();
                    CurrentFilePath = lstFolderInfo.Where(f => f.Id == targetFolderId)
                                    .Select(f => f.Path)
                                    .FirstOrDefault();
                    // ClikcedFolderParent is set here only on the folder-list path. On the
                    // SelectedFile path it keeps its earlier value unless the folder-mode lookup
                    // below replaces it.
                    ClikcedFolderParent = CurrentFilePath;
                }

                List<string> lstMailOffsets = null;
                MailManipulator objItem = new MailManipulator();
                #region newclassload

                // In folder mode, the outer key of the first FolderMapping entry whose inner
                // dictionary holds this folder id becomes the parent file path. Later lookups use
                // that path.
                if (Usingfoldermode)
                {
                    foreach (var outerKeyValuePair in FolderMapping)
                    {
                        var checkfolder = outerKeyValuePair.Value; // Inner dictionary
                        if (checkfolder.ContainsKey(p_objFolderId.m_strFolderID))
                        {
                            ClikcedFolderParent = outerKeyValuePair.Key; // Outer dictionary key
                            break; // Exit the loop once the condition is met
                        }
                    }
                }
                // Folders listed in NonTakeOutFile are never read from the offset map, even when
                // it has an entry for them, so they fall through to processFolderParams.
                if (MailMappedFolderDict.ContainsKey(p_objFolderId.m_strFolderID) && !NonTakeOutFile.Contains(p_objFolderId.m_strFolderID))
                {
                    lstMailOffsets = MailMappedFolderDict[p_objFolderId.m_strFolderID];
                }

                if (lstMailOffsets != null)
                {
                    m_objHelperClass.m_objLogFile.Error("Selected folder count ==>" + lstMailOffsets.Count.ToString());
                    if (p_objFolderId.m_strFolderID != null)
                        m_objHelperClass.m_objLogFile.Error("Selected folder ID ==>" + p_objFolderId.m_strFolderID);
                }

                #endregion



                if (lstMailOffsets != null)
                {
                    // The success counter restarts for each folder that has offsets. It is
                    // incremented for every entry reached, including entries whose range could not
                    // be written.
                    m_uiSuccessMailCnt = 0;

                    foreach (var key in lstMailOffsets)
                    { 
                    // Each entry is a comma-separated pair; both parts are parsed as long for
                    // writeDataToFile, and the first part also goes into the temp name and the
                    // mail id. A non-numeric part throws FormatException, which ends the folder in
                    // the outer catch.
                    string[] subStrings = key.Split(',');
                    // The temp name joins the destination path, the reader GUID, a fresh GUID, an
                    // underscore and the first number. A fresh GUID per entry keeps names unique
                    // when the same offset repeats.
                    string TempFile = m_objHelperClass.m_strDestinationPath + m_ReaderGuid.ToString() + Guid.NewGuid().ToString() + "_" + subStrings[0] + ".eml";
                       if (!Usingfoldermode)
                       {
                            // CFileReadobj caches one CFile under two keys, the mailbox id and the
                            // source path, so later entries and calls reuse the same object. This
                            // first branch opens the helper's source file only when the mailbox id
                            // is not yet cached.
                            if (CFileReadobj != null && !CFileReadobj.ContainsKey(m_objMailbox.m_objMailboxID.m_strMailboxID))
                            {
                                var path = m_objHelperClass.GetSourceFilePath();
                                objCFileRead = new CFile(path);
                                if (!CFileReadobj.ContainsKey(m_objMailbox.m_objMailboxID.m_strMailboxID))
                                    CFileReadobj.Add(m_objMailbox.m_objMailboxID.m_strMailboxID, objCFileRead);
                                if (!CFileReadobj.ContainsKey(m_objHelperClass.GetSourceFilePath()))
                                    CFileReadobj.Add(m_objHelperClass.GetSourceFilePath(), objCFileRead);
                            }
                            else if (CurrentFilePath != null && CFileReadobj.ContainsKey(CurrentFilePath))
                            {
                                objCFileRead = CFileReadobj[CurrentFilePath];
                                m_objHelperClass.m_strSourceFilePath = CurrentFilePath;
                            }
                            else
                            {
                                // Otherwise a CFile is opened for the parent path and cached under
                                // both keys. objCFileRead is then taken from the cache by
                                // ClikcedFolderParent; if that key is absent, objCFileRead keeps
                                // its value from the previous entry, or null on the first.
                                m_objHelperClass.m_strSourceFilePath = ClikcedFolderParent;
                                CFile objCFile = new CFile(m_objHelperClass.GetSourceFilePath());
                                if (!CFileReadobj.ContainsKey(m_objMailbox.m_objMailboxID.m_strMailboxID))
                                    CFileReadobj.Add(m_objMailbox.m_objMailboxID.m_strMailboxID, objCFile);
                                if (!CFileReadobj.ContainsKey(m_objHelperClass.GetSourceFilePath()))
                                    CFileReadobj.Add(m_objHelperClass.GetSourceFilePath(), objCFile);
                                if (CFileReadobj.ContainsKey(ClikcedFolderParent))
                                {
                                    objCFileRead = CFileReadobj[ClikcedFolderParent];
                                }
                            }
                       }
                        else
                        {
                            // Folder mode always reads through the parent file path, opening and
                            // caching a CFile for it the first time.
                            if (CFileReadobj.ContainsKey(ClikcedFolderParent))
                            {
                                objCFileRead = CFileReadobj[ClikcedFolderParent];
                                m_objHelperClass.m_strSourceFilePath = ClikcedFolderParent;
                            }
                            else
                            {
                                m_objHelperClass.m_strSourceFilePath = ClikcedFolderParent;
                                CFile objCFile = new CFile(m_objHelperClass.GetSourceFilePath());
                                if (!CFileReadobj.ContainsKey(m_objMailbox.m_objMailboxID.m_strMailboxID))
                                    CFileReadobj.Add(m_objMailbox.m_objMailboxID.m_strMailboxID, objCFile);
                                if (!CFileReadobj.ContainsKey(m_objHelperClass.GetSourceFilePath()))
                                    CFileReadobj.Add(m_objHelperClass.GetSourceFilePath(), objCFile);
                                if (CFileReadobj.ContainsKey(ClikcedFolderParent))
                                {
                                    objCFileRead = CFileReadobj[ClikcedFolderParent];
                                }
                            }
                        }
                        // OpenFile is called for every entry before the range is copied.
                        // objCFileRead must be non-null here; otherwise a NullReferenceException
                        // ends the folder.
                        objCFileRead.OpenFile();
                        // Clearing the mail first means that, when writeDataToFile fails, the
                        // raise step below sees null and skips this entry.
                        objItem.m_objMail = null;
                        if (writeDataToFile(objCFileRead, long.Parse(subStrings[0]), long.Parse(subStrings[1]), TempFile))
                        {
                            #region mapping
                            objItem.m_objMail = new Mail();
                            objItem.m_objMail.m_objMailID = new MailID();
                            // Id format depends on the scan. For a full scan over a file list,
                            // source path "a.mbox", reader GUID g and offset "1024", the id is
                            // "a.mbox*g_1024". For any other scan over a file list, a fresh GUID
                            // is appended directly after g and before the offset. Without a file
                            // list, the id is "g_1024".
                            if (LstFiles != null && LstFiles.Count > 0)
                            {
                                if (m_objScanType == ScanType.FULL)
                                {
                                    objItem.m_objMail.m_objMailID.m_strGenericID = objItem.m_objMail.m_objMailID.m_strMailID = m_objHelperClass.m_strSourceFilePath + "*" + m_ReaderGuid.ToString() + "_" + subStrings[0];
                                }
                                else
                                {
                                    objItem.m_objMail.m_objMailID.m_strGenericID = objItem.m_objMail.m_objMailID.m_strMailID = m_objHelperClass.m_strSourceFilePath + "*" + m_ReaderGuid.ToString() + Guid.NewGuid().ToString() + subStrings[0];
                                }
                            }
                            else
                            {
                                objItem.m_objMail.m_objMailID.m_strGenericID = objItem.m_objMail.m_objMailID.m_strMailID = m_ReaderGuid.ToString() + "_" + subStrings[0];
                            }
                            // The folder id is stored now and set again just before the mail is
                            // raised.
                            objItem.m_objMail.m_objMailID.m_objFolderID = p_objFolderId;
                            MailBee.Mime.MailMessage message = null;
                            DateTime messageTime = DateTime.MinValue;
                            #region mailBeeDateCollection
                            // The message is loaded and saved back to the same temp file, and its
                            // DateReceived is kept. On any failure the message is disposed, and
                            // the date stays DateTime.MinValue for the fallbacks below.
                            try
                            {
                                message = new MailBee.Mime.MailMessage();
                                message.LoadMessage(TempFile);
                                message.SaveMessage(TempFile);
                                messageTime = message.DateReceived;
                                message.Dispose();
                                message = null;

                            }
                            catch (System.Exception Ex)
                            {
                                if (message != null)
                                {
                                    message.Dispose();
                                    message = null;
                                }
                            }
                            #endregion
                            #region MailParserMana
                            // Header properties of m_objMail are filled from the temp file. The
                            // folder path and the destination path are passed along.
                            objItem.MailHeaderPropertiesMappingUsingChilkat(TempFile, m_objFolder.m_folderPath, m_objHelperClass.GetDestinationPath());

                            #endregion
                            objItem.m_objMail.m_strEMLFilePath = TempFile;
                            // The MailBee received date overwrites whatever received date the
                            // header mapping set.
                            objItem.m_objMail.ReceivedDateTime=messageTime;

                            #endregion

                            if (mailFoundHandler != null)
                            {
                                // The class type and the sent/received date fallbacks are set only
                                // when a listener exists, because without one the mail is never
                                // raised.
                                objItem.m_objMail.m_objIPMClassType = IPMClassType.MAIL;

                                //IF "DATE SENT" IS NOT FOUND, ASSIGN "DATE RECEIVED"
                                if (objItem.m_objMail.SentOn == DateTime.MinValue)
                                {
                                    objItem.m_objMail.SentOn = objItem.m_objMail.ReceivedDateTime;
                                }
                                //IF "DATE RECEIVED" IS NOT FOUND, ASSIGN "DATE SENT"
                                if (objItem.m_objMail.ReceivedDateTime == DateTime.MinValue)
                                {
                                    objItem.m_objMail.ReceivedDateTime = objItem.m_objMail.SentOn;
                                }

                                // A stop request is honoured only in a full scan. The current mail
                                // is then neither raised nor counted, and the loop ends.
                                if (m_bStopProcess && m_objScanType == ScanType.FULL)
                                {
                                    break;
                                }
                                SysReader2CommanMethods l_objSysReader2CommanMethods = null;

                                // Filtering uses the params stored for folder retrieval
                                // (m_objGetFolderItemsParams), not a per-call argument.
                                // Acquisition mode deletes the temp file first, and the filter
                                // runs only when the email filter flag is set.
                                if (m_objGetFolderItemsParams != null)
                                {
                                    try
                                    {
                                        if ((m_objGetFolderItemsParams.EnumMode.Equals(Mode.ACQUISITION)))
                                        {
                                            if (File.Exists(objItem.m_objMail.m_strEMLFilePath))
                                                File.Delete(objItem.m_objMail.m_strEMLFilePath);
                                        }

                                        if (m_objGetFolderItemsParams != null && m_objGetFolderItemsParams.ObjectFilter != null && m_objGetFolderItemsParams.ObjectFilter.bIsEmailFilter)
                                        {
                                            l_objSysReader2CommanMethods = new SysReader2CommanMethods();
                                            bool l_bIsFilterApply = true;
                                            l_objSysReader2CommanMethods.applyFilter(ref l_bIsFilterApply, m_objGetFolderItemsParams, objItem.m_objMail, MailItemType.MAIL);
                                            // A rejected mail is nulled so the raise step below
                                            // skips it. It is still counted in m_uiSuccessMailCnt.
                                            if (!l_bIsFilterApply)
                                                objItem.m_objMail = null;
                                        }
                                    }
                                    catch (Exception) { }
                                }
                            }
                        }
                        // Every mail that survives is raised here with its folder id. Entries that
                        // failed to write or were filtered out reach this point as null.
                        if (objItem.m_objMail != null && mailFoundHandler != null)
                        {
                            objItem.m_objMail.m_objMailID.m_objFolderID = p_objFolderId;
                            mailFoundHandler(objItem.m_objMail);
                        }

                        m_uiSuccessMailCnt++;
                        i++;

                        //for progress of complete scan - not using scan value 
                        int iOffsetCount = lstMailOffsets.Count;

                        // Progress is entries done over total entries. Math.Round uses banker's
                        // rounding, so 1 of 8 (12.5) gives 12 and 3 of 8 (37.5) gives 38.
                        double Percentage = ((double)i / (double)iOffsetCount) * 100;

                        int calcPercent = Convert.ToInt32(Math.Round(Percentage, 0));

                        if (calcPercent < 0)
                            calcPercent = 0;

                        // A full scan reports the per-folder percentage as is, so it restarts for
                        // each folder.
                        if (m_objScanType == ScanType.FULL)
                        {
                            if (percentageHandler != null)
                                percentageHandler(calcPercent);
                        }
                        else
                        {
                            // With a file list, integer division gives each file an equal share;
                            // 50 percent with 4 files becomes 12. Results of 0 are not reported.
                            if (LstFiles != null && LstFiles.Count > 0)
                                calcPercent = calcPercent / LstFiles.Count;

                            if (calcPercent <= 100 && calcPercent > 0)
                            {
                                if (LstFiles != null && LstFiles.Count > 0)
                                {
                                    // For the first file in LstFiles, the share is the total
                                    // progress. For later files, only the rise since
                                    // m_iPrevPercentage is added to m_iPercentage, so the reported
                                    // total keeps growing across files.
                                    if (m_objHelperClass.m_strSourceFilePath.Equals((string)LstFiles[0], StringComparison.OrdinalIgnoreCase))
                                    {
                                        m_iPercentage = calcPercent;

                                        if (percentageHandler != null)
                                            percentageHandler(m_iPercentage);
                                    }
                                    else if (!m_objHelperClass.m_strSourceFilePath.Equals((string)LstFiles[0], StringComparison.OrdinalIgnoreCase))
                                    {
                                        if (calcPercent > 0 && m_iPrevPercentage < calcPercent)
                                        {
                                            m_iPercentage = m_iPercentage + (calcPercent - m_iPrevPercentage);
                                            if (percentageHandler != null)
                                                percentageHandler(m_iPercentage);
                                        }
                                    }
                                }
                                else
                                {
                                    // Without a file list, progress is reported only when it
                                    // exceeds the last value, so it never goes backwards within a
                                    // run.
                                    if (m_iPercentage < calcPercent)
                                    {
                                        m_iPercentage = calcPercent;
                                        if (percentageHandler != null)
                                            percentageHandler(m_iPercentage);
                                    }
                                }
                                // m_iPrevPercentage keeps its value between entries and between
                                // calls; later files compare against it.
                                m_iPrevPercentage = calcPercent;
                            }
                        }
                    }
                }

                // Both branches hand the folder to processFolderParams with null params; the
                // NonTakeOutFile case only adds a log line first.
                if (lstMailOffsets == null && NonTakeOutFile.Contains(p_objFolderId.m_strFolderID))
                {
                    m_objHelperClass.m_objLogFile.Error("Hi -------> Inside ProcesswithNon-Takeoutfile");
                    processFolderParams(null, p_objFolderId);
                }
                else if (lstMailOffsets == null)
                {
                    processFolderParams(null, p_objFolderId);
                }
            }
            catch (Exception ex)
            {
                // The exception is logged, and the caller gets no signal beyond the events already
                // raised.
                m_objHelperClass.m_objLogFile.Error(ex.Message + "\n" + ex.StackTrace);
            }
        }

        /// <summary>
        /// Normalises a folder name by deleting encoded-word markers, line breaks, tabs, spaces and
        /// question marks in a fixed order, then trimming one surrounding quote. For example,
        /// "\"Inbox Archive\"" becomes "InboxArchive". A null name throws inside the try and is
        /// logged, and null is returned.
        /// </summary>
        public string CheckFolderName(string p_strFolderName)
        {
            try
            {
                p_strFolderName = p_strFolderName.Replace("\r\n", "");

                p_strFolderName = p_strFolderName.Replace("=?utf-8?Q", "");
                p_strFolderName = p_strFolderName.Replace("=?utf-8?B?", "");
                // "?=" is turned into "=" before "?" characters are deleted, so an encoded-word
                // end leaves a trailing "=" in the result.
                p_strFolderName = p_strFolderName.Replace("?=", "=");
                p_strFolderName = p_strFolderName.Replace("=?utf-8?Q?", "");
                // These patterns contain a literal backslash before each question mark, so they
                // match only text that really holds backslashes.
                p_strFolderName = p_strFolderName.Replace("=\\?utf-8\\?B\\?", "");
                p_strFolderName = p_strFolderName.Replace("=\\?utf-8\\?Q\\?", "");
                p_strFolderName = p_strFolderName.Replace("\\?", "");
                p_strFolderName = p_strFolderName.Replace("\r", "");
                p_strFolderName = p_strFolderName.Replace("\t", "");
                p_strFolderName = p_strFolderName.Replace(" =//?utf-8//?Q//?", "");
                p_strFolderName = p_strFolderName.Replace("\\?", "");
                p_strFolderName = p_strFolderName.Replace("utf-8Q", "");
                p_strFolderName = p_strFolderName.Replace("�", "");
                p_strFolderName = p_strFolderName.Replace(" =//?utf-8//?Q//?", "");
                p_strFolderName = p_strFolderName.Replace("\\?", "");
                p_strFolderName = p_strFolderName.Replace("utf-8Q", "");
                // Removing every space and question mark last catches leftovers of the
                // encoded-word patterns that the earlier replacements did not match exactly.
                p_strFolderName = p_strFolderName.Replace(" ", "");
                p_strFolderName = p_strFolderName.Replace("?", "");

                // At most one trailing double quote and one leading double quote are removed; a
                // leading single quote is checked after the double quote.
                if (p_strFolderName.EndsWith("\""))
                {
                    p_strFolderName = p_strFolderName.Substring(0, p_strFolderName.Length - 1);
                }
                if (p_strFolderName.StartsWith("\""))
                {
                    p_strFolderName = p_strFolderName.Substring(1, p_strFolderName.Length - 1);
                }
                if (p_strFolderName.StartsWith("'"))
                {
                    p_strFolderName = p_strFolderName.Substring(1, p_strFolderName.Length - 1);
                }
                return p_strFolderName;
            }
            catch (Exception ex)
            {
                m_objHelperClass.m_objLogFile.Error(ex.Message + "\n" + ex.StackTrace);
                return p_strFolderName;
            }
        }

        /// <summary>
        /// Decodes header or body text. Text containing "+" or ending in "==" is treated as base64
        /// via Base64UrlDecode and read as UTF-8. All other text is treated as quoted-printable,
        /// collected into bytes and decoded with bodycharset, or UTF-8 when none is given.
        /// </summary>
        private string Decode(string input, string bodycharset)
        {
            int i = 0;
            List<byte> bytes = new List<byte>();
            if (input.Contains("+") || input.EndsWith("=="))
            {
                try
                {
                    // Trailing padding is cut before decoding: a final "==" is removed, and then
                    // one more "=" if it is still present.
                    if (input.EndsWith("=="))
                        input = input.Substring(0, input.Length - 2);
                    if (input.EndsWith("="))
                        input = input.Substring(0, input.Length - 1);

                     byte[] encbuff = Base64UrlDecode(input);

                    string plainText = Encoding.UTF8.GetString(encbuff);

                    // When the decoded text has a comma, only the part after the last comma is
                    // returned; "a,b" becomes "b".
                    if (plainText.Contains(","))
                    {
                        plainText = plainText.Substring(plainText.LastIndexOf(","), (plainText.Length - plainText.LastIndexOf(",")));
                        plainText = plainText.Replace(",", "");
                    }
                    return plainText;
                }
                catch (Exception ex)
                {
                    m_objHelperClass.m_objLogFile.Error(ex.Message + "\n" + ex.StackTrace);
                    m_objHelperClass.m_objLogFile.Error(ex.Message + "\n" + ex.StackTrace + "\n" + input);
                    // If base64 decoding fails, the undecoded input is returned as is.
                    return input;
                }
            }

            else
            {
                try
                {
                    // Example: "=C3=A9" becomes the bytes C3 and A9, which UTF-8 reads as "é"; a
                    // plain character is cast straight to one byte, keeping only its low 8 bits.
                    while (i < input.Length)
                    {
                        // ignore soft line breaks, also "=" before a bare LF or at the end
                        if (input[i] == '=' && (i + 1 == input.Length || input[i + 1] == '\n'))
                        {
                            // Skipping two positions at an "=" that is last in the input moves
                            // past the end, which ends the loop.
                            i = i + 2;
                        }
                        else if (input[i] == '=' && input[i + 1] == '\r' && input[i + 2] == '\n')
                        {
                            i = i + 3;
                        }
                        else if (input[i] == '=')
                        {
                            // get hex code
                            // "=XX" becomes the single byte with hex value XX.
                            string hexstr = input.Substring(i + 1, 2);
                            // A truncated escape such as "=4" at the end makes Substring throw,
                            // and non-hex digits make Convert throw; both land in the catch below
                            // with the bytes gathered so far.
                            int num = Convert.ToInt32(hexstr, 16);
                            byte character = Convert.ToByte(num);
                            bytes.Add(character);
                            i = i + 3;
                        }
                        else
                        {
                            bytes.Add((byte)input[i]);
                            i++;
                        }
                    }
                }
                catch (Exception ex)
                {
                    m_objHelperClass.m_objLogFile.Error(ex.Message + "\n" + ex.StackTrace);
                    m_objHelperClass.m_objLogFile.Error(ex.Message + "\n" + ex.StackTrace + "\n" + input);
                    if (input.Contains("+") || input.EndsWith("=="))
                    {
                        try
                        {
                            if (input.EndsWith("=="))
                                input = input.Substring(0, input.Length - 2);

                            byte[] encbuff = Base64UrlDecode(input);

                            string plainText = Encoding.UTF8.GetString(encbuff);
                            return plainText;
                        }
                        catch (Exception Ex)
                        {
                            m_objHelperClass.m_objLogFile.Error(ex.Message + "\n" + ex.StackTrace + "\n" + input);
                            return input;
                        }
                    }
                    // With no charset, the bytes decoded before the failure are returned as UTF-8.
                    // With a charset, execution continues to the decoding below with the same
                    // partial bytes.
                    if (string.IsNullOrEmpty(bodycharset))
                        return Encoding.UTF8.GetString(bytes.ToArray());
                }
            }

            // Encoding.GetEncoding throws for a charset name it does not know, and this method
            // does not catch that.
            if (string.IsNullOrEmpty(bodycharset))
                return Encoding.UTF8.GetString(bytes.ToArray());
            else
            {
                // Text labelled ISO-2022-JP is decoded with ISO-2022-JP.
                if (string.Compare(bodycharset, "ISO-2022-JP", true) == 0)
                    return Encoding.GetEncoding("ISO-2022-JP").GetString(bytes.ToArray());
                else
                    return Encoding.GetEncoding(bodycharset).GetString(bytes.ToArray());
            }
        }

        /// <summary>
        /// Cuts a folder value where a mail header name follows it, and records the cut in
        /// FolderDelemeterFound. Each header test runs in turn on the already shortened value, for
        /// example "Work\r\nDate" becomes "Work". This method only ever sets FolderDelemeterFound
        /// to true, never back to false. A null value throws inside the try, is logged, and comes
        /// back unchanged.
        /// </summary>
        public string CheckValidEPofFolder(string finalValue)
        {
            try
            {
                if (finalValue.EndsWith("\r\nReceived"))
                {
                    // IndexOf finds the first occurrence, so if the same header text also appears
                    // earlier, the cut is made there rather than at the end.
                    finalValue = finalValue.Substring(0, finalValue.IndexOf("\r\nReceived"));
                    FolderDelemeterFound = true;
                }
                if (finalValue.EndsWith("\r\nDelivered-To"))
                {
                    finalValue = finalValue.Substring(0, finalValue.IndexOf("\r\nDelivered-To"));
                    FolderDelemeterFound = true;
                }
                if (finalValue.EndsWith("\r\nMIME-Version"))
                {
                    finalValue = finalValue.Substring(0, finalValue.IndexOf("\r\nMIME-Version"));
                    FolderDelemeterFound = true;
                }
                if (finalValue.EndsWith("\r\nReturn-Path"))
                {
                    finalValue = finalValue.Substring(0, finalValue.IndexOf("\r\nReturn-Path"));
                    FolderDelemeterFound = true;
                }
                if (finalValue.EndsWith("\r\nDate"))
                {
                    finalValue = finalValue.Substring(0, finalValue.IndexOf("\r\nDate"));
                    FolderDelemeterFound = true;
                }
                if (finalValue.EndsWith("\r\nFrom"))
                {
                    finalValue = finalValue.Substring(0, finalValue.IndexOf("\r\nFrom"));
                    FolderDelemeterFound = true;
                }
                if (finalValue.EndsWith("\r\nX-Gmail-Snooze-Due-Date"))
                {
                    finalValue = finalValue.Substring(0, finalValue.IndexOf("\r\nX-Gmail-Snooze-Due-Date"));
                    FolderDelemeterFound = true;
                }
                if (finalValue.EndsWith("\r\nX-Google-Smtp-Source"))
                {
                    finalValue = finalValue.Substring(0, finalValue.IndexOf("\r\nX-Google-Smtp-Source"));
                    FolderDelemeterFound = true;
                }
                // Unlike the tests above, this one cuts at the first "-From" anywhere in the
                // value, not only at the end; "Inbox-From x" becomes "Inbox".
                if (finalValue.Contains("-From"))
                {
                    finalValue = finalValue.Substring(0, finalValue.IndexOf("-From"));
                    FolderDelemeterFound = true;
                }
                return finalValue;
            }
            catch (Exception ex)
            {
                m_objHelperClass.m_objLogFile.Error(ex.Message + "\n" + ex.StackTrace);
                m_objHelperClass.m_objLogFile.Error(ex.Message + "\n" + ex.StackTrace + "\n" + finalValue);
                return finalValue;
            }
        }

        #endregion IReader2 Members

        #region binder

        /// <summary>
        /// The body is empty, so calling this has no effect.
        /// </summary>
        internal static void ValidateChilkatLicense()
        {
        }

        #endregion binder

        /// <summary>
        /// Reads the whole file and compares fixed byte values at positions 1 to 11. When all
        /// match, it parses a date from the 25 bytes that follow, and otherwise returns
        /// default(DateTime), which equals DateTime.MinValue. A file shorter than 12 bytes throws
        /// IndexOutOfRangeException, and the exception is not caught here.
        /// </summary>
        public DateTime UpdateDatetimeofMail(string f_strEMLFileName)
        {
            DateTime l_datetime = new DateTime();

            byte[] l_bytes = System.IO.File.ReadAllBytes(f_strEMLFileName);
            if (l_bytes[1] == 0x72
                && l_bytes[2] == 0x6F
                && l_bytes[3] == 0x6D
                && l_bytes[4] == 0x20
                && l_bytes[5] == 63
                && l_bytes[6] == 63
                && l_bytes[7] == 63
                && l_bytes[8] == 0x40
                && l_bytes[9] == 63
                && l_bytes[10] == 63
                && l_bytes[11] == 63)
            {
                //get next 25 bytes from file to know date of mail i. e date of mail exists from 13th byte to 37 byte
                byte[] l_bytes_temp = new byte[25];
                System.Buffer.BlockCopy(l_bytes, 12, l_bytes_temp, 0, 25);

                string strDateTemp = System.Text.Encoding.UTF8.GetString(l_bytes_temp, 0, l_bytes_temp.Length);

                // The month and day come from characters 5 to 10 of the date text, the time from
                // characters 12 to 19, and the year from the last four characters.
                string strMonthDay = strDateTemp.Substring(5, 6);
                string strYear = strDateTemp.Substring(strDateTemp.Length - 4, 4);
                string strTime = strDateTemp.Substring(12, 8);

                // The pieces are joined as "monthday,year,time" and parsed with the current
                // culture; text that does not parse throws FormatException to the caller.
                return System.DateTime.Parse(strMonthDay + "," + strYear + "," + strTime);
            }
            return l_datetime;
        }
    }
}

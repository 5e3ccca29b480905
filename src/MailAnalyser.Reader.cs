/*
 * Scans an mbox-style mail source, file or folder, then hands out mailboxes, folders, mails and
 * attachments by ID and saves or restores the parsed state. A quick scan only registers folders;
 * each folder's file is read later by one search worker and one writer worker on the thread pool.
 * A full scan splits the file into byte ranges, one search worker each, plus a writer worker.
 * Single mail and attachment requests look up the parsed entry in m_objAllMails, regenerate its
 * EML file and map it into result objects. Serialize and the public DeSerialize must write and
 * read the same object sequence, and m_bStopProcess, the success counters and the current folder
 * are shared by all these calls.
 */
#region Namespace Inclusions
using TORTEZA.MemoryMappedFiles;
using TORTEZA.MailExaminerCommon;
using TORTEZA.MessagingHelper;
using TORTEZA.Reader;
using TORTEZA.Reader.Reader2;
using TORTEZA.SysMessagingItems;
using log4net;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Runtime.Serialization.Formatters.Binary;
using TORTEZA.MboxHelper;
using MimeKit;
#endregion Namespace Inclusions

#region Classes

namespace TORTEZA.MboxEngine
{
    public partial class MailAnalyser : IReader2
    {
        #region Public Functions

        /// <summary>
        /// Registers what the source holds without parsing mails, and returns false when a raised
        /// event refuses to continue or an exception is logged. A plain source file becomes one
        /// folder named "Mails", while a directory source is walked by IterateFolder. Mails are
        /// read later, folder by folder, through QuickScanGetFolderItems.
        /// </summary>
        public bool QuickScan(ScanParams P_objScanParams)
        {
            try
            {
                // Folder-mode flags and the scanned folder table are rebuilt on every call, so a
                // repeated quick scan does not keep folders from an earlier source.
                Usingfoldermode = false;
                HasFolder = false;
                ScannedFolderList = new Dictionary<string, FolderObject>();
                //Create reset event       
                m_objQOptimizationEvent = new ManualResetEvent(false);
                // Only in hierarchy mode is a mailbox announced first, and a false answer from the
                // mailbox event stops the scan.
                if (P_objScanParams.m_bMaintainFolderHiearchy == true)
                {
                    if (RaiseMailBoxFoundEvent() == false)
                        return false;
                }

                // HasFolder was cleared above, so this branch runs unless the mailbox event set it
                // again.
                if (HasFolder == false)
                {
                    IsFolderContainData = true;
                    if (File.Exists(m_strSrcFilePath) == true)
                    {
                        // A refused "Mails" folder stops the scan only in hierarchy mode;
                        // otherwise the refusal is ignored and scanning continues.
                        if (RaiseFolderFoundEvent("Mails") == false && P_objScanParams.m_bMaintainFolderHiearchy == true)
                            return false;
                    }

                    try
                    {
                        // For a file source, the mailbox ID, the folder ID and the folder path are
                        // recorded in the non-takeout collections, and duplicates are skipped. Any
                        // exception from the attribute lookup, such as a missing path, is
                        // swallowed here so the directory check below still runs.
                        FileAttributes attr = File.GetAttributes(m_strSrcFilePath);
                        // detect whether its a directory or not
                        if ((attr & FileAttributes.Directory) != FileAttributes.Directory)
                        {
                            if (NonTakeOutFile != null && m_objMailbox != null)
                            {
                                if (NonTakeOutFile.Contains(m_objMailbox.m_objMailboxID.m_strMailboxID) == false)
                                    NonTakeOutFile.Add(m_objMailbox.m_objMailboxID.m_strMailboxID);

                                if (NonTakeOutFile.Contains(m_objFolder.m_objFolderID.m_strFolderID) == false)
                                    NonTakeOutFile.Add(m_objFolder.m_objFolderID.m_strFolderID);
                                if (!NonTakeoutfilesname.ContainsKey(m_objFolder.m_objFolderID.m_strFolderID))
                                    NonTakeoutfilesname.Add(m_objFolder.m_objFolderID.m_strFolderID, m_objFolder.m_folderPath);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                    }
                }

                if (!String.IsNullOrEmpty(m_strSrcFilePath))
                {
                    // A directory source is walked only when IsValidFolder accepts it and LstFiles
                    // holds at least one entry. An empty file list ends the scan with true and no
                    // folders.
                    if (!File.Exists(m_strSrcFilePath) && Directory.Exists(m_strSrcFilePath))
                    {
                        if (IsValidFolder(m_strSrcFilePath) && LstFiles != null && LstFiles.Count > 0)
                        {
                            if (P_objScanParams.m_bMaintainFolderHiearchy)
                            {
                                // Hierarchy mode passes the root path and the mailbox ID so that
                                // folders can be attached under that mailbox, while the overload
                                // without arguments flattens them.
                                if (IterateFolder(m_strSrcFilePath, m_objMailbox.m_objMailboxID.m_strMailboxID) == false)
                                    return false;
                            }
                            else
                            {
                                if (IterateFolder() == false)
                                    return false;
                            }
                        }
                    }

                }
                return true;
            }
            catch (Exception ex)
            {
                m_objHelperClass.m_objLogFile.Error(ex.Message + "\n" + ex.StackTrace);
            }
            // Reached only after an exception has been logged.
            return false;
        }
                
        /// <summary>
        /// Empties the parsed mail table and the write queue before another folder is read, so
        /// entries from the last folder cannot be found under the new one. A collection that is
        /// still null is skipped.
        /// </summary>
        private void ResetMailList()
        {
            try
            {
                if (m_objAllMails != null)
                {
                    m_objAllMails.Clear();
                }
                if (m_objQMailObjToWrite != null)
                {
                    m_objQMailObjToWrite.Clear();
                }
            }
            catch (Exception ex)
            {
                m_objHelperClass.m_objLogFile.Error(ex.Message + "\n" + ex.StackTrace);
            }
        }

        /// <summary>
        /// Reads the mails of one folder found by QuickScan and raises the folder-completed event
        /// with the success count. A folder ID that is not in ScannedFolderList does nothing and
        /// raises no event.
        /// </summary>
        private void QuickScanGetFolderItems(GetParams p_oGetParams, FolderID p_objFolderId)
        {
            try
            {
                // The selected folder is set even when the ID is unknown.
                SelectedFolder = p_objFolderId;
                if (ScannedFolderList != null && ScannedFolderList.ContainsKey(p_objFolderId.m_strFolderID))
                {
                    ResetMailList();
                    // The helper is pointed at this folder's own file, and m_objFolder is switched
                    // to it, so the workers below and later GetMail calls work on this folder.
                    m_objHelperClass.m_strSourceFilePath = ScannedFolderList[p_objFolderId.m_strFolderID].objFolder.m_folderPath;
                    m_objFolder = ScannedFolderList[p_objFolderId.m_strFolderID].objFolder;
                    long totalFileSize = m_objHelperClass.GetFileSize();
                    // A size of -1 from the helper is treated as a path that has a replacement
                    // file in SbdFolderMapping. The size of that mapped file is then used; a path
                    // with no mapping keeps -1 and takes the empty branch.
                    if (totalFileSize == -1)
                    {
                        if (SbdFolderMapping.ContainsKey(m_objHelperClass.m_strSourceFilePath))
                        {

                            m_objHelperClass.m_strSourceFilePath = SbdFolderMapping[m_objHelperClass.m_strSourceFilePath];
                            totalFileSize = new FileInfo(m_objHelperClass.m_strSourceFilePath).Length;
                        }
                    }
                    long startChunk = 0;
                    // The whole file, from 0 to totalFileSize, is given to a single search worker,
                    // because a quick scan reads one folder file in one pass. For a 5,000-byte
                    // file the one range is 0 to 5,000.
                    if (totalFileSize > 0)
                    {
                        // create local tracker object
                        m_objThreadParams = new ThreadParams[1];
                        m_objThreadParams[0] = new ThreadParams();
                        m_objThreadParams[0].m_iThreadContext = 0;
                        m_objThreadParams[0].m_lTotalFileSize = totalFileSize;
                        m_objThreadParams[0].m_lStartChunk = startChunk;
                        m_objThreadParams[0].m_lEndChunk = totalFileSize;
                        m_objThreadParams[0].m_doneEvent = new ManualResetEvent(false);

                        //Do operation on thread pool
                        ThreadPool.QueueUserWorkItem(
                        new WaitCallback(ThreadProcSearchMails), m_objThreadParams[0]);
                        // The writer worker has its own done event, and the wait below checks it
                        // after every search event, so the count is read only when both workers
                        // are finished.
                        ThreadParams objWriteThreadParam = new ThreadParams();
                        objWriteThreadParam.m_doneEvent = new ManualResetEvent(false);
                        // thread for Write Mails In Q and convert to EML
                        ThreadPool.QueueUserWorkItem(
                        new WaitCallback(ThreadProcWriteAllMailsInQ), objWriteThreadParam);
                        // wait for all threads in pool.
                        foreach (ThreadParams objThreadParam in m_objThreadParams)
                        {
                            objThreadParam.m_doneEvent.WaitOne();
                        }
                        objWriteThreadParam.m_doneEvent.WaitOne();

                        if (folderItemsCompletedHandler != null)
                        {
                            // No completion event is raised once a stop has been requested.
                            if (!m_bStopProcess)
                            {
                                ClsFolderCompletion objCls = new ClsFolderCompletion();
                                objCls.m_objFolderID = p_objFolderId;
                                objCls.m_uiFolderItemsCnt = m_uiSuccessMailCnt;
                                folderItemsCompletedHandler(objCls);
                            }
                        }
                    }
                    else
                    {
                        // An empty or unresolved folder still reports completion, with the counter
                        // that processFolderParams reset.
                        if (folderItemsCompletedHandler != null)
                        {
                            if (!m_bStopProcess)
                            {
                                ClsFolderCompletion objCls = new ClsFolderCompletion();
                                objCls.m_objFolderID = p_objFolderId;
                                objCls.m_uiFolderItemsCnt = m_uiSuccessMailCnt;
                                folderItemsCompletedHandler(objCls);
                            }
                        }
                    }
                }
                return;
            }
            catch (Exception ex)
            {
                m_objHelperClass.m_objLogFile.Error(ex.Message + "\n" + ex.StackTrace);
            }
        }
        /// <summary>
        /// Full Scan File
        /// </summary>
        /// <param name="p_sourceFilePath"></param>
        /// <param name="p_objScanParams"></param>
        /// <returns></returns>
        private bool ScanFile(string p_sourceFilePath,
                              ScanParams p_objScanParams)
        {
            //
            m_objHelperClass.SetSourceFilePath(ref p_sourceFilePath);
            // SetSourceFilePath above points the helper at the file, and this size drives the
            // chunk split. A size of zero or less ends the full scan with false before any worker
            // starts.
            long totalFileSize = m_objHelperClass.GetFileSize();
            //File is Empty
            if (totalFileSize <= 0)
                return false;
            #region Adjust Thread Count
            // At least one worker is forced, and files up to 1,048,576 bytes are always read by a
            // single worker.
            if (p_objScanParams.m_iNumOfThreadsInPool <= 0)
                p_objScanParams.m_iNumOfThreadsInPool = 1;
            if (1048576 >= totalFileSize)
                p_objScanParams.m_iNumOfThreadsInPool = 1;
            #endregion
            //Create reset event            
            m_objQOptimizationEvent = new ManualResetEvent(false);
            try
            {
                // Each worker gets an equal byte range laid end to end. With 4,000,000 bytes and 4
                // workers, lChunkSize is 1,000,000, so worker 0 reads 0 to 1,000,000 and worker 3
                // reads 3,000,000 to 4,000,000.
                long lChunkSize = totalFileSize / p_objScanParams.m_iNumOfThreadsInPool;
                long startChunk = 0;
                //
                m_objThreadParams = new ThreadParams[p_objScanParams.m_iNumOfThreadsInPool];
                for (int iThread = 0;
                     iThread < p_objScanParams.m_iNumOfThreadsInPool;
                     iThread++)
                {
                    // create local tracker object
                    m_objThreadParams[iThread] = new ThreadParams();
                    m_objThreadParams[iThread].m_iThreadContext = iThread;
                    m_objThreadParams[iThread].m_lTotalFileSize = totalFileSize;
                    m_objThreadParams[iThread].m_lStartChunk = startChunk;
                    m_objThreadParams[iThread].m_lEndChunk = startChunk + lChunkSize;
                    m_objThreadParams[iThread].m_doneEvent = new ManualResetEvent(false);

                    //Do operation on thread pool
                    ThreadPool.QueueUserWorkItem(
                    new WaitCallback(ThreadProcSearchMails), m_objThreadParams[iThread]);
                    // startChunk advances by one chunk, so the next worker begins where this one
                    // ends.
                    startChunk = startChunk + lChunkSize;
                }
                ThreadParams objWriteThreadParam = new ThreadParams();
                objWriteThreadParam.m_doneEvent = new ManualResetEvent(false);
                // thread for Write Mails In Q
                ThreadPool.QueueUserWorkItem(
                new WaitCallback(ThreadProcWriteAllMailsInQ), objWriteThreadParam);
                // wait for all threads in pool.
                foreach (ThreadParams objThreadParam in m_objThreadParams)
                {
                    objThreadParam.m_doneEvent.WaitOne();
                }
                // The writer worker is awaited last; the 100 percent report follows only after
                // every worker has signalled.
                objWriteThreadParam.m_doneEvent.WaitOne();

                if (percentageHandler != null)
                    percentageHandler(100);
            }
            catch (Exception ex)
            {
                // Any failure while the workers are queued or awaited ends the full scan with
                // false.
                return false;
            }
            //
            return true;
        }

        /// <summary>
        /// Returns the reader GUID, which DeSerialize restores from a saved file.
        /// </summary>
        public Guid GetReaderGuid()
        {
            return m_ReaderGuid;
        }

        //updated it to public because run two instance of it and
        //terminate it all together.         
        public void SetProcessFlag(bool p_bStopProcess)
        {
            m_objHelperClass.m_objLogFile.Info("MailAnalyser -> SetProcessFlag()");
            // Unlike StopProcess, this can set the flag back to false, so a stopped reader can run
            // again.
            m_bStopProcess = p_bStopProcess;
        }

        /// <summary>
        /// Returns false when a stop was already requested and true for the call that first sets
        /// the flag.
        /// </summary>
        public bool StopProcess()
        {
            m_objHelperClass.m_objLogFile.Info("MailAnalyser -> StopProcess()");
            if (m_bStopProcess == true)
                return false;
            m_bStopProcess = true;
            return true;
        }
        /// <summary>
        /// Builds a Mail for one ID by writing the stored message to an EML file and reading its
        /// headers back. It returns null for an empty ID, a missing destination folder, an unknown
        /// ID in a full scan, or a failure along the way.
        /// </summary>
        private Mail ProcessMail(MailID p_objMailId, GetParams p_oGetParams)
        {
            AttachFilterOptions attachFilterOptions = null;
            // The attachment-found handler is cleared, so building this mail raises no attachment
            // events to earlier subscribers.
            attachmentFoundHandler = null;
            if (p_oGetParams != null)
                attachFilterOptions = p_oGetParams.AttachFilter;
            m_objHelperClass.m_objLogFile.Info("MailAnalyser -> GetMail()");
            string strDestinationPath = m_objHelperClass.GetDestinationPath();

            if (String.IsNullOrEmpty(p_objMailId.m_strMailID))
                return null;

            if (String.IsNullOrEmpty(strDestinationPath))
            {
                m_objHelperClass.m_objLogFile.Info("input cannot be NULL !!!");
                return null;
            }
            if (Directory.Exists(strDestinationPath) == false)
            {
                m_objHelperClass.m_objLogFile.Info("Path does not exists.");
                return null;
            }
            // During a quick scan, an ID that is missing here is loaded on demand by
            // QuickScan_GetMailInfo, which must add it to m_objAllMails for the second lookup to
            // succeed. A full scan already parsed everything, so a missing entry there means the
            // mail is unknown.
            MboxMailInfo msgInfo = (MboxMailInfo)m_objAllMails[p_objMailId.m_strMailID];

            if (msgInfo == null)
            {
                if (m_objScanType == ScanType.FullScan)
                    return null;
                if (QuickScan_GetMailInfo(ref strDestinationPath, p_objMailId) == true)
                {
                    msgInfo = (MboxMailInfo)m_objAllMails[p_objMailId.m_strMailID];
                }
                else
                    return null;
            }
            try
            {

                // Any EML left from an earlier request is deleted before SaveEMLFile writes it
                // again. A failed delete is only logged.
                if (!String.IsNullOrEmpty(msgInfo.m_strEmlPath))
                {
                    if (File.Exists(msgInfo.m_strEmlPath))
                    {
                        try
                        {
                            File.Delete(msgInfo.m_strEmlPath);
                        }
                        catch (Exception ex)
                        {
                            m_objHelperClass.m_objLogFile.Error(ex.Message + "\n" + ex.StackTrace);
                        }
                    }
                }
                if (SaveEMLFile(ref strDestinationPath, ref msgInfo) == true)
                {
                    MailManipulator objMailManipulator = new MailManipulator();
                    // The attachment handler is attached only while the headers are mapped and is
                    // removed before the conversion below.
                    objMailManipulator.eGetAttachment += m_objMailManipulator_eGetAttachment;
                    objMailManipulator.m_objMail = new Mail();
                    objMailManipulator.m_objMail.m_strEMLFilePath = msgInfo.m_strEmlPath;
                    objMailManipulator.m_objMail.m_objMailID = msgInfo.m_objMail_ID;

                    objMailManipulator.m_objMail.m_strFolderPath = m_objFolder.m_folderPath;
                    // The folder ID from the caller's MailID replaces the one held in the stored
                    // mail ID.
                    objMailManipulator.m_objMail.m_objMailID.m_objFolderID = p_objMailId.m_objFolderID;
                    objMailManipulator.MailHeaderPropertiesMappingUsingChilkat(msgInfo.m_strEmlPath, m_objFolder.m_folderPath, m_objHelperClass.GetDestinationPath());
                    // A sent date whose short date string equals DateTime.MinValue's, that is, one
                    // left unset by header mapping, is read from the EML file by
                    // UpdateDatetimeofMail instead.
                    if (objMailManipulator.m_objMail.SentOn.ToShortDateString() == DateTime.MinValue.ToShortDateString())
                    {
                        objMailManipulator.m_objMail.SentOn = UpdateDatetimeofMail(msgInfo.m_strEmlPath);
                    }

                    objMailManipulator.m_objMail.m_objIPMClassType = IPMClassType.EN_EMAIL;
                    objMailManipulator.eGetAttachment -= m_objMailManipulator_eGetAttachment;
                    objMailManipulator.convertEmailItemToEml(ref objMailManipulator.m_objMail, msgInfo.m_strEmlPath, m_objFolder.m_folderPath);
                    return objMailManipulator.m_objMail;
                }
                else
                    return null;
            }
            catch (Exception ex)
            {
                m_objHelperClass.m_objLogFile.Error(ex.Message + "\n" + ex.StackTrace);
                return null;
            }
            finally
            {
                // The helper's source file is closed on every path, including the early null
                // returns inside the try.
                m_objHelperClass.CloseFile();
                GC.Collect();
            }
        }
        /// <summary>
        /// Get Mail Object for given Mail ID
        /// </summary>
        /// <param name="p_objMailId"></param>
        /// <returns></returns>
        public Mail GetMail(MailID p_objMailId)
        {
            // No GetParams are passed, so no attachment filter applies.
            return ProcessMail(p_objMailId, null);
        }
        /// <summary>
        /// Gets Attachment Object and return it to Calling Function
        /// </summary>
        /// <param name="p_objAttachmentId">Attachmentid</param>
        /// <returns>Attachment object</returns>
        public Attachment GetAttachment(AttachmentID p_objAttachmentId)
        {
            // Unlike ProcessMail, an ID that is missing from m_objAllMails is not loaded on
            // demand, so this only works for mails that are already parsed.
            attachmentFoundHandler = null;
            m_objHelperClass.m_objLogFile.Info("MailAnalyser -> GetAttachment()");
            if (String.IsNullOrEmpty(p_objAttachmentId.m_strAttachmentID) == true)
                return null;

            if (m_objAllMails.Count <= 0)
                return null;

            // The attachment's owning mail is found through the item's generic ID, which is the
            // key used for parsed mails.
            MboxMailInfo msgInfo = (MboxMailInfo)m_objAllMails[p_objAttachmentId.m_objItemID.m_strGenericID];

            if (msgInfo == null)
                return null;

            if (m_objHelperClass == null)
                return null;

            // A trailing directory separator is added when missing, so a folder path such as "out"
            // is passed on as "out" plus the separator.
            string strDestinationPath = m_strDestFolderPath;
            if (!strDestinationPath.EndsWith(Path.DirectorySeparatorChar.ToString()))
                strDestinationPath = strDestinationPath + Path.DirectorySeparatorChar;

            try
            {
                // As in ProcessMail, the EML file is rebuilt before the attachment is read, so the
                // attachment always comes from a freshly written file.
                if (!String.IsNullOrEmpty(msgInfo.m_strEmlPath))
                {
                    if (File.Exists(msgInfo.m_strEmlPath))
                    {
                        try
                        {
                            File.Delete(msgInfo.m_strEmlPath);
                        }
                        catch (Exception ex)
                        {
                            m_objHelperClass.m_objLogFile.Error(ex.Message + "\n" + ex.StackTrace);
                        }
                    }
                }
                if (SaveEMLFile(ref strDestinationPath, ref msgInfo) == true)
                {
                    MailManipulator objMailManipulator = new MailManipulator();

                    objMailManipulator.eGetAttachment += m_objMailManipulator_eGetAttachment;
                    Attachment att = objMailManipulator.GetAttachmentUsingChilkat(msgInfo.m_strEmlPath, p_objAttachmentId, m_objFolder.m_folderPath, m_objHelperClass.GetDestinationPath());
                    objMailManipulator.eGetAttachment -= m_objMailManipulator_eGetAttachment;
                    return att;
                }
                else
                    return null;

            }
            catch (Exception ex)
            {
                m_objHelperClass.m_objLogFile.Error(ex.Message + "\n" + ex.StackTrace);
                return null;
            }
        }

        /// <summary>
        /// Get Mail Items From Mail Ids in Parallel
        /// </summary>
        /// <param name="p_objMailIds"></param>
        /// <returns></returns>
        public uint GetMailList(MailID[] p_objMailIds)
        {
            // reset Count variables 
            ResetCountVariables();
            // The IDs are copied into the worker's own array, so the worker reads a copy if the
            // caller reuses its array.
            GetMailListParams objGetMailListParms = new GetMailListParams();
            ThreadParams objThreadParam = new ThreadParams();
            objThreadParam.m_doneEvent = new ManualResetEvent(false);
            objGetMailListParms.m_objThreadParam = objThreadParam;
            objGetMailListParms.m_objMailIds = new MailID[p_objMailIds.Length];
            p_objMailIds.CopyTo(objGetMailListParms.m_objMailIds, 0);

            // avoid thread pool due to issues related to resetevent.
            Thread objGetMails = new Thread(ThreadProcGetMailList);
            objGetMails.Start(objGetMailListParms);

            // Blocks until ThreadProcGetMailList signals, so the success count it returns is final
            // for this batch.
            objThreadParam.m_doneEvent.WaitOne();
            return m_uiSuccessMailCnt;
        }
        /// <summary>
        /// Runs under m_objLock, so requests for different folders are handled one at a time and do
        /// not reset each other's counters. A quick scan reads the folder inline, while a full scan
        /// uses a dedicated worker that reads mails which are already parsed.
        /// </summary>
        private void processFolderParams(GetParams p_oGetParams, FolderID p_objFolderId)
        {
            lock (m_objLock)
            {
                // reset Count variables 
                ResetCountVariables();
                if (m_objScanType.Equals(ScanType.QuickScan))
                {
                    // The event is created here when no QuickScan call on this instance created
                    // it, as after a reader restored by DeSerialize.
                    if (m_objQOptimizationEvent == null)
                        m_objQOptimizationEvent = new ManualResetEvent(false);
                    QuickScanGetFolderItems(p_oGetParams, p_objFolderId);
                }
                else
                {
                    GetFolderItemsParams objGetFolderItemsParam = new GetFolderItemsParams();
                    ThreadParams objThreadParam = new ThreadParams();
                    objThreadParam.m_doneEvent = new ManualResetEvent(false);
                    objGetFolderItemsParam.m_oGetParams = p_oGetParams;
                    objGetFolderItemsParam.m_objThreadParam = objThreadParam;
                    objGetFolderItemsParam.m_objFolderId = p_objFolderId;

                    // avoid thread pool due to issues related to resetevent.
                    Thread objGetFolderItems = new Thread(ThreadProcGetFolderItems);
                    objGetFolderItems.Start(objGetFolderItemsParam);
                    objThreadParam.m_doneEvent.WaitOne();

                    // Unlike the quick-scan path, completion is raised here even when a stop was
                    // requested.
                    if (folderItemsCompletedHandler != null)
                    {
                        ClsFolderCompletion objCls = new ClsFolderCompletion();
                        objCls.m_objFolderID = p_objFolderId;
                        objCls.m_uiFolderItemsCnt = m_uiSuccessMailCnt;
                        folderItemsCompletedHandler(objCls);
                    }
                }
            }
        }
        /// <summary>
        /// Get all items in the Folder
        /// </summary>
        /// <param name="p_objFolderId"></param>
        /// <returns></returns>
        public uint GetFolderItems(FolderID p_objFolderId)
        {
            // The record of folders already raised is cleared, so each request starts without it.
            RaisedFolderInfo.Clear();
            processFolderParams(null, p_objFolderId);
            return m_uiSuccessMailCnt;
        }

        /// <summary>
        /// Works like GetMailList, but for attachments, and returns the attachment success count
        /// after the worker signals.
        /// </summary>
        public uint GetAttachmentsFromAttachmentIds(AttachmentID[] p_objAttachmentIds)
        {
            // reset Count variables 
            ResetCountVariables();
            // Each field is assigned right after this default value, so the worker receives the
            // done event and its own copy of the IDs.
            GetAttachmentsFromIdsParams objGetAttchmtFromIndx = default(GetAttachmentsFromIdsParams);
            ThreadParams objThreadParam = new ThreadParams();
            objThreadParam.m_doneEvent = new ManualResetEvent(false);
            objGetAttchmtFromIndx.m_objThreadParam = objThreadParam;
            objGetAttchmtFromIndx.m_objAttachmentIds = new AttachmentID[p_objAttachmentIds.Length];
            p_objAttachmentIds.CopyTo(objGetAttchmtFromIndx.m_objAttachmentIds, 0);

            // avoid thread pool due to issues related to resetevent.
            Thread objGetAttachments = new Thread(ThreadProcGetAttachmentsFromAttachmentIds);
            objGetAttachments.Start(objGetAttchmtFromIndx);

            objThreadParam.m_doneEvent.WaitOne();
            return m_uiSuccessAttachmentCnt;
        }
    
        /// <summary>
        /// Returns 1 only when a mailbox is loaded and someone listens for it; otherwise no event
        /// is raised and 0 is returned.
        /// </summary>
        public uint GetAllMailBoxes()
        {
            if (m_objMailbox != null)
            {
                if (mailboxFoundHandler != null)
                {
                    mailboxFoundHandler(m_objMailbox);
                    return 1;
                }
            }
            return 0;
        }

        /// <summary>
        /// Raises folderFound for each folder in LstFolders, or for the single m_objFolder when no
        /// list exists and that folder belongs to the given mailbox. The ID must carry both a
        /// mailbox ID and a reader ID. The return value is 0 on every path, so callers count
        /// folders through the events.
        /// </summary>
        public uint GetAllFolders(MailboxID p_objMailBoxId)
        {
            if (p_objMailBoxId == null)
                return 0;
            if (String.IsNullOrEmpty(p_objMailBoxId.m_strMailboxID))
                return 0;
            if (String.IsNullOrEmpty(p_objMailBoxId.m_strReaderID))
                return 0;
            if (LstFolders != null && LstFolders.Count > 0)
            {
                //
                foreach (object objFolders in LstFolders)
                {
                    ProcessFolderEvent(objFolders);
                }
            }
            else if (m_objFolder != null)
            {
                if (m_objFolder.m_objFolderID.m_objMailboxId.m_strMailboxID.Equals(p_objMailBoxId.m_strMailboxID))
                {
                    if (folderFound != null)
                        folderFound(m_objFolder);
                }
            }
            //
            return 0;
        }

        /// <summary>
        /// Turns one LstFolders entry, which must be a FolderInfo, into a Folder under the current
        /// mailbox and raises folderFound. A failed cast or a missing mailbox is logged and only
        /// that folder is skipped.
        /// </summary>
        private void ProcessFolderEvent(Object p_objFolder)
        {
            try
            {
                FolderInfo objFolder = (FolderInfo)p_objFolder;
                FolderID folderID = new FolderID(m_objMailbox.m_objMailboxID.m_strReaderID,
                                                 m_objMailbox.m_objMailboxID.m_strMailboxID,objFolder.Id);
                Folder folder = new Folder(folderID,
                                           m_objMailbox.m_strMailboxName,
                                           objFolder.ParentId,
                                           objFolder.Name);
                folder.m_FolderType = FolderType.EN_PST_FOLDER;
                folder.m_folderPath = objFolder.Path;
                // The item count is copied only for folders that QuickScan recorded; others keep
                // the count set by the Folder constructor.
                if (ScannedFolderList != null && ScannedFolderList.ContainsKey(folderID.m_strFolderID))
                {
                    folder.FolderItemCount = ScannedFolderList[folderID.m_strFolderID].objFolder.FolderItemCount;
                }

                //Send to Folder Event
                if (folderFound != null)
                    folderFound(folder);
                folder = null;
                folderID = null;
            }
            catch (Exception ex)
            {
                m_objHelperClass.m_objLogFile.Error(ex.Message + "\n" + ex.StackTrace);
            }
        }
        /// <summary>
        /// This reader reports no subtype and always returns an empty string.
        /// </summary>
        public string GetReaderSubType()
        {
            return string.Empty;
        }

        #endregion Public Functions
        #region Serialization / DeSerialization

        /// <summary>
        /// Deserialize parsed File
        /// </summary>
        /// <param name="p_strDeSerialiseFilePath"></param>
        /// <returns></returns>
        public bool DeSerialize(String p_strDeSerialiseFilePath)
        {
            m_objHelperClass.m_objLogFile.Info("MailAnalyser -> DeSerialize()");
            if (String.IsNullOrEmpty(p_strDeSerialiseFilePath))
                return false;
            if (m_bStopProcess == true)
                return true;
            Stream stream = null;
            try
            {
                if (!File.Exists(p_strDeSerialiseFilePath))
                    return false;
                m_objAllMails = null;
                stream = File.Open(p_strDeSerialiseFilePath, FileMode.Open);
                BinaryFormatter objBinaryFormat = new BinaryFormatter();
                m_objAllMails = (Hashtable)objBinaryFormat.Deserialize(stream);
                // Source and destination paths are first taken from the helper's current settings,
                // then compared with the stored values.
                m_ReaderGuid = (Guid)objBinaryFormat.Deserialize(stream);
                m_strSrcFilePath = m_objHelperClass.GetSourceFilePath();
                m_strDestFolderPath = m_objHelperClass.GetDestinationPath();

                //stored property
                string strSourceFilePath = (string)objBinaryFormat.Deserialize(stream);
                // A stored source path that is not empty replaces the current one. The stored
                // destination is used only when no destination is set now, so a destination chosen
                // for this run wins.
                if (!String.IsNullOrEmpty(strSourceFilePath))
                {
                    m_objHelperClass.SetSourceFilePath(ref strSourceFilePath);
                    m_strSrcFilePath = strSourceFilePath;
                }
                string strDestinationFilePath = (string)objBinaryFormat.Deserialize(stream);
                if (String.IsNullOrEmpty(m_strDestFolderPath))
                {
                    m_objHelperClass.SetDestinationFilePath(ref strDestinationFilePath);
                    m_strDestFolderPath = strDestinationFilePath;
                }
                m_objMailbox = (Mailbox)objBinaryFormat.Deserialize(stream);
                m_objFolder = (Folder)objBinaryFormat.Deserialize(stream);

                /* ++ PST Serialize and Deserialize */
                LstFiles = (ArrayList)objBinaryFormat.Deserialize(stream);
                LstFolders = (ArrayList)objBinaryFormat.Deserialize(stream);
                if (ScannedFolderList == null)
                    ScannedFolderList = new Dictionary<string, FolderObject>();
                // The empty dictionary created above is replaced at once by the stored one, which
                // Serialize always writes, empty when it was unset.
                ScannedFolderList = (Dictionary<string, FolderObject>)objBinaryFormat.Deserialize(stream);

                FoldrPathToIDMap = (Dictionary<string, Folder>)objBinaryFormat.Deserialize(stream);
                // A source with no label header is restored as a plain mbox, and its mailbox and
                // folder are recorded in the non-takeout collections. The trailing label map in
                // the file is then left unread.
                if (!IsGoogleTakeoutMbox(m_strSrcFilePath))
                {
                    m_objScanType = ScanType.QuickScan;
                    NonTakeOutFile.Add(m_objMailbox.m_objMailboxID.m_strMailboxID);
                    NonTakeOutFile.Add(m_objFolder.m_objFolderID.m_strFolderID);
                    if (!NonTakeoutfilesname.ContainsKey(m_objFolder.m_objFolderID.m_strFolderID))
                        NonTakeoutfilesname.Add(m_objFolder.m_objFolderID.m_strFolderID, m_objFolder.m_folderPath);
                }
                else
                {
                    // Gmail Label file
                    MailMappedFolderDict = (Dictionary<string, List<string>>)objBinaryFormat.Deserialize(stream);
                    m_objScanType = ScanType.QuickScan;
                    CFileReadobj = GetCFileReadobj();
                }
                return true;
            }
            catch (Exception ex)
            {
                m_objHelperClass.m_objLogFile.Error(ex.Message + "\n" + ex.StackTrace);
                return false;
            }
            finally
            {
                if (stream != null)
                    stream.Close();
            }
        }

        /// <summary>
        /// Creates one CFile over the helper's source file and registers it under both the mailbox
        /// ID and the source path, so either key finds the same reader. Nothing is added when the
        /// dictionary is null or the mailbox ID is already present, and the dictionary is returned
        /// unchanged in that case.
        /// </summary>
        private Dictionary<string, CFile> GetCFileReadobj()
        {
            try
            {
                if (CFileReadobj != null && CFileReadobj.ContainsKey(m_objMailbox.m_objMailboxID.m_strMailboxID) == false)
                {
                    CFile objCFile = new CFile(m_objHelperClass.GetSourceFilePath());
                    if (CFileReadobj.ContainsKey(m_objMailbox.m_objMailboxID.m_strMailboxID) == false)
                        CFileReadobj.Add(m_objMailbox.m_objMailboxID.m_strMailboxID, objCFile);
                    if (CFileReadobj.ContainsKey(m_objHelperClass.GetSourceFilePath()) == false)
                        CFileReadobj.Add(m_objHelperClass.GetSourceFilePath(), objCFile);
                }

            }
            catch (Exception ex)
            {
                m_objHelperClass.m_objLogFile.Error(ex.Message + "\n" + ex.StackTrace);
            }
            return CFileReadobj;
        }

        /// <summary>
        /// Returns true as soon as any line starts with "X-Gmail-Labels:" or "X-GM-THRID:". The
        /// whole file is read into memory first, and a file that cannot be read is logged and
        /// reported as false.
        /// </summary>
        public bool IsGoogleTakeoutMbox(string filePath)
        {
            try
            {
                string[] lines = File.ReadAllLines(filePath);

                // Check in each line that it starts with X-Gmail-Labels or X-GM-THRID
                foreach (string line in lines)
                {
                    if (line.StartsWith("X-Gmail-Labels:") || line.StartsWith("X-GM-THRID:"))
                        return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                m_objHelperClass.m_objLogFile.Error(ex.Message + "\n" + ex.StackTrace);
                return false;
            }
        }

        /// <summary>
        /// Serialize Parsed File
        /// </summary>
        /// <param name="p_strSerialiseFilePath"></param>
        /// <returns></returns>
        public bool Serialize(String p_strSerialiseFilePath)
        {
            m_objHelperClass.m_objLogFile.Info("MailAnalyser -> Serialize()");
            if (String.IsNullOrEmpty(p_strSerialiseFilePath))
                return false;
            Stream stream = null;
            try
            {
                stream = File.Open(p_strSerialiseFilePath, FileMode.Create);
                BinaryFormatter objBinaryFormat = new BinaryFormatter();
                objBinaryFormat.Serialize(stream, m_objAllMails);
                objBinaryFormat.Serialize(stream, m_ReaderGuid);
                objBinaryFormat.Serialize(stream, m_objHelperClass.GetSourceFilePath());
                objBinaryFormat.Serialize(stream, m_objHelperClass.GetDestinationPath());
                objBinaryFormat.Serialize(stream, m_objMailbox);
                objBinaryFormat.Serialize(stream, m_objFolder);

                /* ++ PST Serialize and Deserialize */
                // DeSerialize reads every member in this order, so a missing one is written empty.
                objBinaryFormat.Serialize(stream, LstFiles ?? new ArrayList());
                objBinaryFormat.Serialize(stream, LstFolders ?? new ArrayList());
                objBinaryFormat.Serialize(stream, ScannedFolderList ?? new Dictionary<string, FolderObject>());
                objBinaryFormat.Serialize(stream, FoldrPathToIDMap ?? new Dictionary<string, Folder>());
                objBinaryFormat.Serialize(stream, MailMappedFolderDict ?? new Dictionary<string, List<string>>());

                /* -- PST Serialize and Deserialize */

                return true;
            }
            catch (Exception ex)
            {
                m_objHelperClass.m_objLogFile.Error(ex.Message + "\n" + ex.StackTrace);
                return false;
            }
            finally
            {
                if (stream != null)
                    stream.Close();
            }
        }

        /// <summary>
        /// Restores the same leading objects as the public overload, up to LstFolders, and stops
        /// there. It differs in two ways: a pending stop returns false, and the stored source path
        /// is used only when no source is set now.
        /// </summary>
        private bool DeSerialize(DeSerialiseParams p_objDeSerialiseParams)
        {
            m_objHelperClass.m_objLogFile.Info("MailAnalyser -> DeSerialize()");
            if (String.IsNullOrEmpty(p_objDeSerialiseParams.m_strDeserialiseFilePath))
                return false;
            if (m_bStopProcess == true)
                return false;
            Stream stream = null;
            try
            {
                if (!File.Exists(p_objDeSerialiseParams.m_strDeserialiseFilePath))
                    return false;
                m_objAllMails = null;
                stream = File.Open(p_objDeSerialiseParams.m_strDeserialiseFilePath, FileMode.Open);
                BinaryFormatter objBinaryFormat = new BinaryFormatter();
                m_objAllMails = (Hashtable)objBinaryFormat.Deserialize(stream);
                m_ReaderGuid = (Guid)objBinaryFormat.Deserialize(stream);
                m_strSrcFilePath = m_objHelperClass.GetSourceFilePath();
                m_strDestFolderPath = m_objHelperClass.GetDestinationPath();

                //stored property
                String strSourceFilePath = (String)objBinaryFormat.Deserialize(stream);
                // The current source path wins here, unlike the public overload, where a stored
                // non-empty path replaces it.
                if (String.IsNullOrEmpty(m_strSrcFilePath))
                {
                    m_objHelperClass.SetSourceFilePath(ref strSourceFilePath);
                    m_strSrcFilePath = strSourceFilePath;
                }
                String strDestinationFilePath = (String)objBinaryFormat.Deserialize(stream);
                if (String.IsNullOrEmpty(m_strDestFolderPath))
                {
                    m_objHelperClass.SetDestinationFilePath(ref strDestinationFilePath);
                    m_strDestFolderPath = strDestinationFilePath;
                }
                m_objMailbox = (Mailbox)objBinaryFormat.Deserialize(stream);
                m_objFolder = (Folder)objBinaryFormat.Deserialize(stream);

                /* ++ PST Serialize and Deserialize */
                LstFiles = (ArrayList)objBinaryFormat.Deserialize(stream);
                LstFolders = (ArrayList)objBinaryFormat.Deserialize(stream);

                /* -- PST Serialize and Deserialize */
                return true;
            }
            catch (Exception ex)
            {
                m_objHelperClass.m_objLogFile.Error(ex.Message + "\n" + ex.StackTrace);
                return false;
            }
            finally
            {
                if (stream != null)
                    stream.Close();
                stream = null;
            }
        }
        #endregion Serialization / DeSerialization
        #region Events
        //Legacy Event
        public event CalendarFound eventCalendarFound
        {
            // Forwards subscriptions straight to calendarFoundHandler, so subscribers of this
            // event and of the handler field share one invocation list.
            add { calendarFoundHandler += value; }
            remove { calendarFoundHandler -= value; }
        }
        #endregion Events
    }
}

#endregion Classes

/*
 * Background workers of the mbox analyser: Scan cuts the source file into byte ranges, starts one
 * ThreadProcSearchMails worker per range plus a single ThreadProcWriteAllMailsInQ writer, and
 * waits on each worker's ThreadParams done event. The writer drains the shared
 * m_objQMailObjToWrite queue of MboxMailInfo offset records, reads each mail's bytes through
 * CFile, maps its headers into a Mail, stores the record in m_objAllMails under the mail id and
 * raises mailFoundHandler and percentageHandler. The get-mail-list, get-folder-items and
 * get-attachments procedures later look records up in m_objAllMails, save the EML through
 * SaveEMLFile and rebuild a Mail or Attachment to raise. Every procedure signals its done event
 * before it exits, so callers waiting on it are released. m_bStopProcess cancels the loops and
 * Reset clears it for the next run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using TORTEZA.MailExaminerCommon;
using TORTEZA.MboxHelper;
using TORTEZA.MemoryMappedFiles;
using TORTEZA.MessagingHelper;
using TORTEZA.Reader;
using TORTEZA.SysMessagingItems;
using TORTEZA.SysReader2Helper;
using System.Text;

namespace TORTEZA.MboxEngine
{
    public partial class MailAnalyser : TORTEZA.Reader.Reader2.IReader2, TORTEZA.Reader.IReader
    {
        /// <summary>
        /// Writer half of the scan: consumes offset records queued by the search workers until they
        /// have all finished and the queue is empty, turns each into a Mail, registers it, reports
        /// progress, and finally keeps the opened CFile for later reads. Runs on a thread-pool
        /// thread queued by Scan, which waits on objThreadParam.m_doneEvent.
        /// </summary>
        private void ThreadProcWriteAllMailsInQ(Object p_objThreadParam)
        {
            // The success count restarts at zero for each run of the writer, so the value Scan
            // puts into the folder-completion event counts only the mails handled during this run.
            m_uiSuccessMailCnt = 0;
            MboxMailInfo mailInfo = null;
            // Counts mails handed to mailFoundHandler since the last forced collection; see the
            // check inside the loop.
            short iGCCollect = 0;
            long lFileSize = m_objHelperClass.GetFileSize();
            string strFileName = string.Empty;
            ThreadParams objThreadParam = (ThreadParams)p_objThreadParam;
            int ipercnt = -1;
            // The source file is opened once here and read at each mail's start offset, so mails
            // are read from the file at their recorded offsets.
            CFile cfileObj = new CFile(m_objHelperClass.GetSourceFilePath());
            MailManipulator objMailManipulator = new MailManipulator();
            // The attachment handler is attached once for the whole run and detached in the
            // finally block.
            objMailManipulator.eGetAttachment += new AttachmentFound1(m_objMailManipulator_eGetAttachment);
            string strtotalMime = null;
            // One offset list is shared by the whole run; each entry is "start,size", e.g. a mail
            // at offset 2048 of 512 bytes adds "2048,512".
            List<string> lstMailOffsets = new List<string>();
            byte[] eml = null;
            try
            {
                if (cfileObj == null)
                    return;
                // If the file cannot be opened the method returns, but because this is inside the
                // try the finally block still sets the done event, so Scan is not left waiting.
                if (!cfileObj.OpenFile())
                    return;

                
                // Kept in a field so that the CFileReadobj registration after the loop can store
                // the same open file object.
                f_cfileobj = cfileObj;
                // Loops while any search worker is still running or records remain queued;
                // checking only the queue would end the writer early whenever it drains faster
                // than the workers fill it.
                while (!AllThreadsCompleted() || m_objQMailObjToWrite.Count > 0)
                {
                    //>> Check if the current action is required to stop the process

                    if (m_bStopProcess && m_objScanType == ScanType.QUICK)
                        break;
                    //>> Check if the current action is required to stop the process
                    if (m_bStopProcess)
                        break;

                    // Per-mail state is cleared first, so a failed read or a caught exception
                    // cannot let the previous mail's data flow into the next one.
                    objMailManipulator.m_objMail = null;
                    mailInfo = null;
                    // mimeStr is a field, not a local; it is reset to empty here so that if
                    // ReadData fails below it stays empty and the mail falls through to the "Read
                    // Error" log.
                    mimeStr = string.Empty;

                    // Nothing queued yet: wait for m_objQOptimizationEvent and then loop back to
                    // re-check the exit condition.
                    if (!(m_objQMailObjToWrite.Count > 0))
                    {
                        // The event is a ManualResetEvent created by Scan, so after WaitOne
                        // returns it must be reset; otherwise it would stay signalled and every
                        // later pass would return immediately instead of blocking.
                        m_objQOptimizationEvent.WaitOne();
                        m_objQOptimizationEvent.Reset();
                        continue;
                    }
                    // Every 101 reported mails the collector is forced to run, and the counter
                    // restarts; the counter only advances when mailFoundHandler is set.
                    if (iGCCollect > 100)
                    {
                        iGCCollect = 0;
                        GC.Collect();
                    }

                    


                    // Each record holds the start and end offsets and the size of one mail inside
                    // the source file.
                    mailInfo = (MboxMailInfo)m_objQMailObjToWrite.Dequeue();

                    if (mailInfo == null)
                        continue;

                    // A record is usable only if start is strictly below end; equal or reversed
                    // offsets are logged and skipped.
                    if (!(mailInfo.m_lStartMailOffset < mailInfo.m_lEndMailOffset))
                    {
                        m_objHelperClass.m_objLogFile.Info("Mail Start and End Finding Error!!!");
                        continue;
                    }

                    // Name of the EML file for this mail: destination path, reader guid, a fresh
                    // guid, "_", the start offset, ".eml", joined with no separator inserted, e.g.
                    // offset 4096 gives "...<guid><guid>_4096.eml".
                    strFileName = m_objHelperClass.m_strDestinationPath
                            + m_ReaderGuid.ToString() + Guid.NewGuid().ToString() + "_" + mailInfo.m_lStartMailOffset.ToString()
                            + ".eml";
                    // Reads m_lSize bytes starting at the mail's start offset; both values are
                    // cast to the unsigned types ReadData takes.
                    if (cfileObj.ReadData(out eml, (ulong)mailInfo.m_lStartMailOffset, (uint)mailInfo.m_lSize))
                    {
                        // ASCII decoding turns bytes above 127 into '?'; the string is used only
                        // for the empty check and the Gmail-label marker test, while the raw bytes
                        // go to the header mapping.
                        mimeStr = System.Text.Encoding.ASCII.GetString(eml);
                        
                    }
                    if (mimeStr != "")
                    {
                       
                        try
                        {
                            objMailManipulator.m_objMail = new Mail();
                            objMailManipulator.m_objMail.m_objMailID = new MailID();

                            // The mail id chosen here is also the generic id and is later the key
                            // into m_objAllMails, which the retrieval procedures use.
                            if (LstFiles != null && LstFiles.Count > 0)
                            {
                                // With a file list, a quick scan builds source path + "*" + reader
                                // guid + "_" + offset, e.g. "C:\a.mbox*<guid>_4096"; any other
                                // scan type inserts a fresh guid and omits the underscore.
                                if (m_objScanType == ScanType.QUICK)
                                    objMailManipulator.m_objMail.m_objMailID.m_strGenericID = objMailManipulator.m_objMail.m_objMailID.m_strMailID =
                                               m_objHelperClass.m_strSourceFilePath + "*" + m_ReaderGuid.ToString() + "_" + mailInfo.m_lStartMailOffset.ToString();
                                else
                                    objMailManipulator.m_objMail.m_objMailID.m_strGenericID = objMailManipulator.m_objMail.m_objMailID.m_strMailID =
                                                m_objHelperClass.m_strSourceFilePath + "*" + m_ReaderGuid.ToString() + Guid.NewGuid().ToString() + mailInfo.m_lStartMailOffset.ToString();
                            }
                            else
                            {
                                // Single-file case: reader guid + "_" + start offset, so ids stay
                                // distinct within one file as long as start offsets are distinct.
                                objMailManipulator.m_objMail.m_objMailID.m_strGenericID = objMailManipulator.m_objMail.m_objMailID.m_strMailID =
                                                       m_ReaderGuid.ToString() + "_" + mailInfo.m_lStartMailOffset.ToString();
                            }


                            // m_objFolder is the folder Scan selected for the current source file
                            // before starting this writer.
                            objMailManipulator.m_objMail.m_objMailID.m_objFolderID = m_objFolder.m_objFolderID;

                            // Headers are parsed straight from the bytes read above; no EML file
                            // has been written for this mail at this point.
                            objMailManipulator.MailHeaderPropertiesMappingUsingChilkat(eml, m_objFolder.m_folderPath,m_objHelperClass.GetDestinationPath());

                            // CheckValidDate and AssignDateBodytoMail return the manipulator to
                            // use from here on, so the result is reassigned each time.
                            objMailManipulator = CheckValidDate(objMailManipulator, strFileName, mailInfo.m_lStartMailOffset.ToString());

                            objMailManipulator = AssignDateBodytoMail(objMailManipulator);

                            // Stores the mail id, both offsets, the span end minus start and the
                            // EML file name into the record that goes into m_objAllMails.
                            mailInfo.SetProperties(objMailManipulator.m_objMail.m_objMailID, mailInfo.m_lStartMailOffset, mailInfo.m_lEndMailOffset, (mailInfo.m_lEndMailOffset - mailInfo.m_lStartMailOffset), strFileName);

                            objMailManipulator.m_objMail.m_strEMLFilePath = strFileName;

                            if (mailFoundHandler != null)
                            {
                                if (objMailManipulator.m_objMail != null)
                                {
                                    objMailManipulator.m_objMail.m_objIPMClassType = IPMClassType.IPM_NOTE;
                                    // Mails carrying an "X-Gmail-Labels:" header go to
                                    // TakeOutFileMailProcessing instead; they are not raised,
                                    // counted or added to the offset list in this branch.
                                    if (mimeStr.Contains("X-Gmail-Labels:"))
                                        TakeOutFileMailProcessing(mailInfo, objMailManipulator);
                                    else
                                    {
                                        mailFoundHandler(objMailManipulator.m_objMail);
                                        // The offset is appended to the shared list after the mail
                                        // has been raised.
                                        lstMailOffsets.Add(mailInfo.m_lStartMailOffset.ToString() + "," + mailInfo.m_lSize.ToString());
                                        // Only the first folder id seen gets an entry, and it
                                        // points to the same list instance, so offsets appended
                                        // afterwards are visible through that entry too.
                                        if (!MailMappedFolderDict.ContainsKey(objMailManipulator.m_objMail.m_objMailID.m_objFolderID.m_strFolderID))
                                            MailMappedFolderDict.Add(objMailManipulator.m_objMail.m_objMailID.m_objFolderID.m_strFolderID, lstMailOffsets);
                                        m_uiSuccessMailCnt++;
                                        // The folder's item count follows the success counter,
                                        // e.g. after the 37th mail it is 37.
                                        m_objFolder.FolderItemCount = (int)m_uiSuccessMailCnt;
                                    }
                                        
                                    // Both branches register the record under the mail id, which
                                    // is how later calls find the mail's offsets.
                                    m_objAllMails.Add(objMailManipulator.m_objMail.m_objMailID.m_strMailID, mailInfo);

                                    if (objMailManipulator.m_objMail != null && !string.IsNullOrEmpty(objMailManipulator.m_objMail.m_strEMLFilePath))
                                    {
                                        // Any file already present at the EML path is removed; a
                                        // failed delete is only logged and does not stop this
                                        // mail.
                                        if (File.Exists(objMailManipulator.m_objMail.m_strEMLFilePath))
                                        {
                                            try
                                            {
                                                File.Delete(objMailManipulator.m_objMail.m_strEMLFilePath);
                                            }
                                            catch (Exception exp)
                                            {
                                                m_objHelperClass.m_objLogFile.Error(exp.Message + "\n" + exp.StackTrace);
                                            }
                                        }
                                    }
                                }



                                // CalculatePercentage receives the mail's end offset by reference;
                                // a negative result is clamped to 0.
                                ipercnt = m_objHelperClass.CalculatePercentage(ref mailInfo.m_lEndMailOffset);
                                if (ipercnt < 0)
                                    ipercnt = 0;

                                // Quick scans report the raw value for every mail; other scans go
                                // through the multi-file handling below.
                                if (m_objScanType == ScanType.QUICK)
                                {
                                    if (percentageHandler != null)
                                        percentageHandler(ipercnt);
                                }
                                else
                                {
                                    // Across several files the value is divided by the file count,
                                    // e.g. 60 percent of the current file with 3 files gives 20.
                                    if (LstFiles != null && LstFiles.Count > 0)
                                        ipercnt = ipercnt / LstFiles.Count;

                                    // Only values in 1..100 are reported, so a 0 from the division
                                    // or the clamp is never raised.
                                    if (ipercnt <= 100 && ipercnt > 0)
                                    {
                                        if (LstFiles != null && LstFiles.Count > 0)
                                        {
                                            // For the first file of the list the overall
                                            // percentage is simply set to the computed value.
                                            if (m_objHelperClass.m_strSourceFilePath.Equals((string)LstFiles[0], StringComparison.OrdinalIgnoreCase))
                                            {
                                                m_iPercentage = ipercnt;
                                                if (percentageHandler != null)
                                                    percentageHandler(m_iPercentage);
                                            }
                                            else if (!m_objHelperClass.m_strSourceFilePath.Equals((string)LstFiles[0], StringComparison.OrdinalIgnoreCase))
                                            {
                                                // For later files only growth since the previous
                                                // report is added, e.g. previous 30 and now 35
                                                // raises the total by 5.
                                                if (ipercnt > 0 && m_iPrevPercentage < ipercnt)
                                                {
                                                    m_iPercentage += (ipercnt - m_iPrevPercentage);
                                                    if (percentageHandler != null)
                                                        percentageHandler(m_iPercentage);
                                                }
                                            }
                                        }
                                        else
                                        {
                                            // Without a file list the reported percentage only
                                            // moves forward; a lower value is ignored.
                                            if (m_iPercentage < ipercnt)
                                            {
                                                m_iPercentage = ipercnt;
                                                if (percentageHandler != null)
                                                    percentageHandler(m_iPercentage);
                                            }
                                        }
                                        // Remembered for the next mail, and it carries over from
                                        // one file to the next within the same analyser.
                                        m_iPrevPercentage = ipercnt;
                                    }
                                }

                                iGCCollect++;
                            }

                        }
                        catch (Exception exp)
                        {
                            // Any failure while building one mail is logged and the loop continues
                            // with the next record.
                            m_objHelperClass.m_objLogFile.Error(exp.Message + "\n" + exp.StackTrace);
                        }
                    }
                    else
                        m_objHelperClass.m_objLogFile.Info("Read Error !!!");

                } //>> End of While-loop

                // In folder mode the mapping of folder id to offset lists is saved for this source
                // file, replacing any earlier entry for the same path.
                if (Usingfoldermode == true)
                {
                   
                    // The copy gives this file its own dictionary object, while the offset lists
                    // inside are the same instances.
                    Dictionary<string, List<string>> FolderDict = new Dictionary<string, List<string>>(MailMappedFolderDict);
                    if (!FolderMapping.ContainsKey(m_objHelperClass.GetSourceFilePath()))
                    {
                        FolderMapping.Add(m_objHelperClass.GetSourceFilePath(), FolderDict);
                    }
                    else
                    {
                        FolderMapping[m_objHelperClass.GetSourceFilePath()] = FolderDict;
                    }
                }
                // The opened file is not closed here; it is kept under the mailbox id and under
                // the source path, and an existing entry under either key is left unchanged.
                if (!this.CFileReadobj.ContainsKey(this.m_objMailbox.m_objMailboxID.m_strMailboxID))
                    this.CFileReadobj.Add(this.m_objMailbox.m_objMailboxID.m_strMailboxID, f_cfileobj);
                if (!this.CFileReadobj.ContainsKey(this.m_objHelperClass.GetSourceFilePath()))
                    this.CFileReadobj.Add(this.m_objHelperClass.GetSourceFilePath(), f_cfileobj);

            }
            catch (Exception exp)
            {
                // An unexpected failure ends the loop; the finally block still releases the
                // waiter.
                m_objHelperClass.m_objLogFile.Error(exp.Message + "\n" + exp.StackTrace);
            }
            finally
            {
                mimeStr = string.Empty;
                eml = null;
                // Detaches the handler from whichever manipulator instance the variable holds now,
                // which may be one returned by the calls above.
                objMailManipulator.eGetAttachment -= new AttachmentFound1(m_objMailManipulator_eGetAttachment);
                objMailManipulator.m_objMail = null;
                mailInfo = null;
                objMailManipulator = null;
                // Setting the done event is what lets Scan's WaitOne on the writer return, so it
                // must stay in finally.
                objThreadParam.m_doneEvent.Set();
                GC.Collect();
            }
        }

        /// <summary>
        /// Reverse lookup in RaisedFolderInfo: returns the first key, in enumeration order, whose
        /// value equals valueVar, or null when none does; it walks every entry, so cost grows with
        /// the number of folders raised.
        /// </summary>
        public string KeyByValue(string valueVar)
        {
            foreach (string keyvar in RaisedFolderInfo.Keys)
            {
                if (RaisedFolderInfo[keyvar] == valueVar)
                {
                    return keyvar;
                }
            }
            return null;
        }

        /// <summary>
        /// Copies p_size bytes starting at p_startOffset of the open file into p_strEMLFileName,
        /// returning true on success and false on a failed read, an empty file name or any
        /// exception.
        /// </summary>
        private bool writeDataToFile(CFile p_objFile,
                                            long p_startOffset,
                                            long p_size, string p_strEMLFileName)
        {
            bool retVal = false;

            byte[] buffer = null;
            FileStream MyFileStream = null;
            try
            {
                long lreadOffset = p_startOffset;
                long lsizeLeft = p_size;
                // Above 4 MiB (4194304 bytes) the data is copied in 4 MiB pieces instead of one
                // buffer; with an empty name the call drops to the else branch, where the name
                // check makes it return false.
                if (p_size > 4194304 && (!string.IsNullOrEmpty(p_strEMLFileName)))
                {
                    // FileMode.Append keeps any existing content of the file and writes after it,
                    // creating the file if it is missing.
                    MyFileStream = new FileStream(p_strEMLFileName, FileMode.Append);

                    // Example: 10 MiB copies 4 MiB, 4 MiB, then the remaining 2 MiB in the
                    // last-piece branch and breaks; an exact 8 MiB copies two full pieces and ends
                    // when the remainder reaches zero.
                    while ((lsizeLeft) != 0)
                    {
                        if (lsizeLeft < (4194304))
                        {
                            p_objFile.ReadData(out buffer, (UInt64)lreadOffset, (uint)lsizeLeft);
                            MyFileStream.Write(buffer, 0, buffer.Length);
                            buffer = null; //read buffer
                            break;
                        }
                        else
                        {
                            p_objFile.ReadData(out buffer, (UInt64)lreadOffset, 4194304);
                            MyFileStream.Write(buffer, 0, buffer.Length);
                        }
                        // Offset and remainder advance by one full piece after each full-size
                        // read.
                        lsizeLeft -= 4194304;
                        lreadOffset += 4194304;
                    }

                    MyFileStream.Close();
                    MyFileStream.Dispose();
                    MyFileStream = null;
                    retVal = true;
                }
                else
                {
                    // Small mails are read in one call and written with WriteAllBytes, which
                    // replaces any existing file of that name.
                    if (p_objFile.ReadData(out buffer, (UInt64)p_startOffset, (uint)p_size)
                       && (!string.IsNullOrEmpty(p_strEMLFileName)))
                    {
                        File.WriteAllBytes(p_strEMLFileName, buffer);
                        retVal = true;
                    }
                }
            }
            catch (Exception)
            {
                retVal = false;
            }
            finally
            {
                // Closes the stream if the chunked path threw before its own close.
                if (MyFileStream != null)
                    MyFileStream.Close();

                MyFileStream = null;

                GC.Collect();
            }
            return retVal;
        }

        /// <summary>
        /// Rebuilds and raises the mails whose ids were requested: each id is looked up in
        /// m_objAllMails, its EML is saved to the destination folder, its headers are mapped from
        /// that file and mailFoundHandler is raised.
        /// </summary>
        private void ThreadProcGetMailList(Object p_objGetMailListParams)
        {
            GetMailListParams objGetMailListParams = (GetMailListParams)p_objGetMailListParams;
            m_objHelperClass.m_objLogFile.Info("MailAnalyser -> GetMailList()");

            // Every early exit sets the done event itself, because these checks sit outside the
            // try/finally that does it later.
            if (m_bStopProcess)
            {
                objGetMailListParams.m_objThreadParam.m_doneEvent.Set();
                return;
            }

            string strDestinationPath = m_objHelperClass.GetDestinationPath();

            // An empty id list or no destination path ends the call without raising anything.
            if (objGetMailListParams.m_objMailIds.Length == 0 || string.IsNullOrEmpty(strDestinationPath))
            {
                m_objHelperClass.m_objLogFile.Info("Mail IDs OR Destination Path Cannot be NULL !!!");
                objGetMailListParams.m_objThreadParam.m_doneEvent.Set();
                return;
            }

            MboxMailInfo mboxMailInfo = null;

            if (!Directory.Exists(strDestinationPath))
            {
                m_objHelperClass.m_objLogFile.Info("Path does not exists.");
                objGetMailListParams.m_objThreadParam.m_doneEvent.Set();
                return;
            }

            // An empty m_objAllMails means no scan has registered mails yet, so there is nothing
            // to look up.
            if (!(m_objAllMails.Count > 0))
            {
                m_objHelperClass.m_objLogFile.Info("Mails not Found  !!!");
                objGetMailListParams.m_objThreadParam.m_doneEvent.Set();
                return;
            }

            //Open File 
            //Read #Size of Content
            //Create and Write Eml files 

            try
            {
                for (int i = 0; i < objGetMailListParams.m_objMailIds.Length; i++)
                {
                    if (m_bStopProcess)
                        break;
                    //Fire Progress Event
                    if (percentageHandler != null)
                    {
                        try
                        {
                            // Progress is the share of ids already handled; with 4 ids the values
                            // are 0, 25, 50, 75, and since 0 and 100 are excluded only 25, 50 and
                            // 75 are raised.
                            m_iPercentage = (i * 100) / objGetMailListParams.m_objMailIds.Length;
                            if (m_iPercentage > 0 && m_iPercentage < 100)
                                percentageHandler(m_iPercentage);
                        }
                        catch (Exception exp)
                        {
                            // A failing progress handler is logged and does not stop the
                            // retrieval.
                            m_objHelperClass.m_objLogFile.Error(exp.Message + "\n" + exp.StackTrace);
                        }
                    }

                    try
                    {
                        // Key is the mail id given to the mail by ThreadProcWriteAllMailsInQ; a
                        // null record is skipped.
                        mboxMailInfo = (MboxMailInfo)m_objAllMails[objGetMailListParams.m_objMailIds[i].m_strMailID];
                        if (mboxMailInfo == null)
                            continue;
                        // SaveEMLFile receives both arguments by reference; after it succeeds the
                        // code reads the mail from mboxMailInfo.m_strEmlPath.
                        if (SaveEMLFile(ref strDestinationPath, ref mboxMailInfo))
                        {
                            //extract header properities also
                            MailManipulator objMailManipulator = new MailManipulator();
                            objMailManipulator.eGetAttachment += new AttachmentFound1(m_objMailManipulator_eGetAttachment);

                            objMailManipulator.m_objMail = new Mail();
                            objMailManipulator.m_objMail.m_strEMLFilePath = mboxMailInfo.m_strEmlPath;
                            // The Mail reuses the MailID object stored in the record rather than a
                            // copy.
                            objMailManipulator.m_objMail.m_objMailID = mboxMailInfo.m_objMail_ID;
                            objMailManipulator.MailHeaderPropertiesMapping(mboxMailInfo.m_strEmlPath, m_objFolder.m_folderPath, m_objHelperClass.GetDestinationPath(), null);

                            objMailManipulator.m_objMail.m_objIPMClassType = IPMClassType.IPM_NOTE;

                            // Counted before the event is raised, whether or not a handler is
                            // attached.
                            m_uiSuccessMailCnt++;

                            //Fire Get Mail Event
                            if (mailFoundHandler != null)
                                mailFoundHandler(objMailManipulator.m_objMail);

                            // Only the Mail's references are cleared; the MailID and path held in
                            // the record remain for later calls.
                            objMailManipulator.m_objMail.m_strEMLFilePath = null;
                            objMailManipulator.m_objMail.m_objMailID = null;

                            objMailManipulator.m_objMail = null;

                            objMailManipulator.eGetAttachment -= new AttachmentFound1(m_objMailManipulator_eGetAttachment);
                        }
                    }
                    catch (Exception exp)
                    {
                        // A failure on one id is logged and the loop moves on to the next id.
                        m_objHelperClass.m_objLogFile.Error(exp.Message + "\n" + exp.StackTrace);
                    }
                }
            }
            catch (Exception exp)
            {
                m_objHelperClass.m_objLogFile.Error(exp.Message + "\n" + exp.StackTrace);
            }
            finally
            {
                objGetMailListParams.m_objThreadParam.m_doneEvent.Set();
            }
        }

        //Loof for O(n) iterations
        private void ThreadProcGetFolderItems(Object p_objGetFolderItemsParams)
        {
            // i counts every record visited, matching or not, and drives the progress value.
            int i = 0;
            GetFolderItemsParams objGetFolderItemsParams = (GetFolderItemsParams)p_objGetFolderItemsParams;
            AttachFilterOptions attachFilterOptions = null;
            // Attachment filter options are passed to the header mapping only when get parameters
            // were supplied.
            if (objGetFolderItemsParams.m_oGetParams != null)
                attachFilterOptions = objGetFolderItemsParams.m_oGetParams.AttachFilter;
            MboxMailInfo mboxMailInfo = null;

            m_objHelperClass.m_objLogFile.Info("MailAnalyser -> GetMailList()");

            if (m_bStopProcess)
            {
                objGetFolderItemsParams.m_objThreadParam.m_doneEvent.Set();
                return;
            }

            // A null folder id or folder-id string ends the call at once, since matching needs the
            // id text.
            if (objGetFolderItemsParams.m_objFolderId == null)
            {
                objGetFolderItemsParams.m_objThreadParam.m_doneEvent.Set();
                return;
            }

            if (objGetFolderItemsParams.m_objFolderId.m_strFolderID == null)
            {
                objGetFolderItemsParams.m_objThreadParam.m_doneEvent.Set();
                return;
            }

            string strDestinationPath = m_objHelperClass.GetDestinationPath();

            // Empty store or no destination path: nothing can be saved, so the call ends.
            if (m_objAllMails.Count <= 0 || string.IsNullOrEmpty(strDestinationPath))
            {
                m_objHelperClass.m_objLogFile.Info("Mail IDs OR Destination Path Cannot be NULL !!!");
                objGetFolderItemsParams.m_objThreadParam.m_doneEvent.Set();
                return;
            }

            if (!Directory.Exists(strDestinationPath))
            {
                m_objHelperClass.m_objLogFile.Info("Path does not exists.");
                objGetFolderItemsParams.m_objThreadParam.m_doneEvent.Set();
                return;
            }

            if (!(m_objAllMails.Count > 0))
            {
                m_objHelperClass.m_objLogFile.Info("Mails not Found  !!!");
                objGetFolderItemsParams.m_objThreadParam.m_doneEvent.Set();
                return;
            }

            //Open File 
            //Read #Size of Content
            //Create and Write Eml files 

            try
            {
                // Walks all registered mails, so the time grows with the whole store, not with the
                // folder's size.
                foreach (object obj in m_objAllMails.Values)
                {
                    if (m_bStopProcess)
                        break;

                    //Fire Progress Event
                    if (percentageHandler != null)
                    {
                        try
                        {
                            // Progress is visited records over the total, e.g. 200 records gives 0
                            // at the first record (not raised) and 1 at the third; here 100 is
                            // allowed.
                            m_iPercentage = (i * 100) / m_objAllMails.Count;
                            if (m_iPercentage > 0 && m_iPercentage <= 100)
                                percentageHandler(m_iPercentage);
                        }
                        catch (Exception exp)
                        {
                            m_objHelperClass.m_objLogFile.Error(exp.Message + "\n" + exp.StackTrace);
                        }
                    }

                    try
                    {
                        mboxMailInfo = (MboxMailInfo)obj;

                        if (mboxMailInfo != null)
                        {
                            // Matching is an exact, case-sensitive comparison of folder-id
                            // strings.
                            if (mboxMailInfo.m_objMail_ID.m_objFolderID.m_strFolderID.Equals((objGetFolderItemsParams.m_objFolderId).m_strFolderID))
                            {
                                if (mboxMailInfo.m_objMail_ID != null)
                                {
                                    if (SaveEMLFile(ref strDestinationPath, ref mboxMailInfo))
                                    {
                                        //extract header properities also
                                        MailManipulator objMailManipulator = new MailManipulator();
                                        objMailManipulator.eGetAttachment += new AttachmentFound1(m_objMailManipulator_eGetAttachment);

                                        objMailManipulator.m_objMail = new Mail();
                                        objMailManipulator.m_objMail.m_strEMLFilePath = mboxMailInfo.m_strEmlPath;
                                        objMailManipulator.m_objMail.m_objMailID = mboxMailInfo.m_objMail_ID;
                                        // Unlike the mail-list path, the attachment filter options
                                        // go into the mapping here.
                                        objMailManipulator.MailHeaderPropertiesMapping(mboxMailInfo.m_strEmlPath, m_objFolder.m_folderPath, m_objHelperClass.GetDestinationPath(), attachFilterOptions);

                                        TORTEZA.SysReader2Helper.SysReader2CommanMethods objreader2methods = null;

                                        //>> DO FILTER IF SET
                                        if (objGetFolderItemsParams.m_oGetParams != null)
                                        {
                                            try
                                            {
                                                if (objGetFolderItemsParams.m_oGetParams != null &&
                                                    objGetFolderItemsParams.m_oGetParams.ObjectFilter != null && objGetFolderItemsParams.m_oGetParams.ObjectFilter.bIsEmailFilter)
                                                {
                                                    objreader2methods = new TORTEZA.SysReader2Helper.SysReader2CommanMethods();

                                                    bool bApplyFilter = true;
                                                    // applyFilter checks the saved EML against the
                                                    // object filter and writes its decision into
                                                    // bApplyFilter; false means the mail does not pass.
                                                    objreader2methods.applyFilter(ref bApplyFilter, objGetFolderItemsParams.m_oGetParams,
                                                        objMailManipulator.m_objMail.m_strEMLFilePath,
                                                                                  TORTEZA.SysReader2Helper.MailItemType.MboxMailInbox);
                                                    // A rejected mail is dropped by nulling it, which
                                                    // skips the event and the success count below.
                                                    if (!bApplyFilter)
                                                        objMailManipulator.m_objMail = null;
                                                }

                                                // In get-mail mode the saved EML file is deleted
                                                // once its headers have been mapped and filtered.
                                                if (objGetFolderItemsParams.m_oGetParams.EnumMode.Equals(Mode.EM_GET_MAIL))
                                                {
                                                    if (File.Exists(mboxMailInfo.m_strEmlPath))
                                                        File.Delete(mboxMailInfo.m_strEmlPath);
                                                }
                                            }
                                            catch (Exception)
                                            {
                                            }
                                        }
                                        //<< DO FILTER IF SET

                                        if (objMailManipulator.m_objMail != null)
                                        {

                                            objMailManipulator.m_objMail.m_objIPMClassType = IPMClassType.IPM_NOTE;

                                            // Only mails that passed the filter are counted.
                                            m_uiSuccessMailCnt++;

                                            //Fire Get Mail Event
                                            if (mailFoundHandler != null)
                                                mailFoundHandler(objMailManipulator.m_objMail);
                                        }

                                        objMailManipulator.eGetAttachment -= new AttachmentFound1(m_objMailManipulator_eGetAttachment);

                                        if (objMailManipulator.m_objMail != null)
                                        {
                                            objMailManipulator.m_objMail.m_strEMLFilePath = null;
                                            objMailManipulator.m_objMail.m_objMailID = null;
                                            objMailManipulator.m_objMail = null;
                                        }

                                        objMailManipulator = null;
                                        objreader2methods = null;
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception exp)
                    {
                        // A failure on one record is logged; i is still incremented below so
                        // progress keeps moving.
                        m_objHelperClass.m_objLogFile.Error(exp.Message + "\n" + exp.StackTrace);
                    }
                    i++;
                }

            }
            catch (Exception exp)
            {
                m_objHelperClass.m_objLogFile.Error(exp.Message + "\n" + exp.StackTrace);
            }
            finally
            {
                objGetFolderItemsParams.m_objThreadParam.m_doneEvent.Set();
            }
        }

        //Loof for O(n) iterations
        private void ThreadProcGetAttachmentsFromAttachmentIds(Object p_objGetAttachmentsFromIdsParams)
        {
            GetAttachmentsFromIdsParams objGetAttachmentsFromIdsParams = (GetAttachmentsFromIdsParams)p_objGetAttachmentsFromIdsParams;

            m_objHelperClass.m_objLogFile.Info("MailAnalyser -> GetMailsFromMailIds()");

            if (m_bStopProcess)
            {
                objGetAttachmentsFromIdsParams.m_objThreadParam.m_doneEvent.Set();
                return;
            }

            string strDestinationPath = m_objHelperClass.GetDestinationPath();

            // An empty attachment id list or no destination path ends the call.
            if (objGetAttachmentsFromIdsParams.m_objAttachmentIds.Length == 0 || string.IsNullOrEmpty(strDestinationPath))
            {
                m_objHelperClass.m_objLogFile.Info("Mail IDs OR Destination Path Cannot be NULL !!!");
                objGetAttachmentsFromIdsParams.m_objThreadParam.m_doneEvent.Set();
                return;
            }

            if (!Directory.Exists(strDestinationPath))
            {
                m_objHelperClass.m_objLogFile.Info("Path does not exists.");
                objGetAttachmentsFromIdsParams.m_objThreadParam.m_doneEvent.Set();
                return;
            }

            if (!(m_objAllMails.Count > 0))
            {
                m_objHelperClass.m_objLogFile.Info("Mails not Found  !!!");
                objGetAttachmentsFromIdsParams.m_objThreadParam.m_doneEvent.Set();
                return;
            }

            MboxMailInfo mboxMailInfo = null;
            AttachmentID objAttachmentId = null;
            Attachment objAttachment = null;

            //Open File 
            //Read #Size of Content
            //Create and Write Eml files 

            try
            {
                for (int i = 0; i < objGetAttachmentsFromIdsParams.m_objAttachmentIds.Length; i++)
                {
                    if (m_bStopProcess)
                        break;

                    //Fire Progress Event
                    if (percentageHandler != null)
                    {
                        try
                        {
                            // Progress is handled ids over requested ids, excluding 0 and 100, as
                            // in the mail-list procedure.
                            m_iPercentage = (i * 100) / objGetAttachmentsFromIdsParams.m_objAttachmentIds.Length;
                            if (m_iPercentage > 0 && m_iPercentage < 100)
                                percentageHandler(m_iPercentage);
                        }
                        catch (Exception exp)
                        {
                            m_objHelperClass.m_objLogFile.Error(exp.Message + "\n" + exp.StackTrace);
                        }
                    }

                    try
                    {
                        // The parent mail is found by the item's generic id, which equals the mail
                        // id because the writer assigns both the same value.
                        mboxMailInfo = (MboxMailInfo)m_objAllMails[objGetAttachmentsFromIdsParams.m_objAttachmentIds[i].m_objItemID.m_strGenericID];

                        objAttachmentId = objGetAttachmentsFromIdsParams.m_objAttachmentIds[i];

                        // The mail's EML must be saved first, since the attachment is read from
                        // that file.
                        if (SaveEMLFile(ref strDestinationPath, ref mboxMailInfo))
                        {
                            MailManipulator objMailManipulator = new MailManipulator();
                            objMailManipulator.eGetAttachment += new AttachmentFound1(m_objMailManipulator_eGetAttachment);

                            objAttachment = objMailManipulator.GetAttachment(mboxMailInfo.m_strEmlPath, objAttachmentId, m_objFolder.m_folderPath, m_objHelperClass.GetDestinationPath());
                            // The success count only grows when an attachment was found and a
                            // handler received it.
                            if (objAttachment != null)
                                if (attachmentFoundHandler != null)
                                {
                                    attachmentFoundHandler(objAttachment);
                                    m_uiSuccessAttachmentCnt++;
                                }

                            objMailManipulator.eGetAttachment -= new AttachmentFound1(m_objMailManipulator_eGetAttachment);
                        }
                    }
                    catch (Exception exp)
                    {
                        // One failed attachment is logged and the loop continues.
                        m_objHelperClass.m_objLogFile.Error(exp.Message + "\n" + exp.StackTrace);
                    }
                }
            }
            catch (Exception exp)
            {
                m_objHelperClass.m_objLogFile.Error(exp.Message + "\n" + exp.StackTrace);
            }
            finally
            {
                objGetAttachmentsFromIdsParams.m_objThreadParam.m_doneEvent.Set();
            }
        }


        
        /// <summary>
        /// Clears the stop flag that every loop in these procedures checks, so a later scan or
        /// retrieval is not cut short by an earlier stop request.
        /// </summary>
        public void Reset()
        {

            m_bStopProcess = false;
        }
        /// <summary>
        /// Entry point for scanning: records the scan settings, then scans either every file listed
        /// under a source folder or a single source file, each with search workers plus one writer,
        /// and returns false on a zero-size file, a stop request during the folder loop or an
        /// exception.
        /// </summary>
        public bool Scan(TORTEZA.MailExaminerCommon.ScanParams p_objScanParams)
        {
            // Per-scan state from a previous run is cleared before anything else.
            NonTakeOutFile.Clear();
            isTakeOutFile = false;
            int FolderIndex = 0;
            m_objHelperClass.m_objLogFile.Info("MailAnalyser -> Scan()");


            m_objGetFolderItemsParams = p_objScanParams.m_objGetParams;
            m_Mode = p_objScanParams.m_objMode;
            // The caller's scan type is stored in m_objScanType before the parameter object's own
            // type is overwritten below, so the writer's quick and non-quick branches follow the
            // caller's value.
            m_objScanType = p_objScanParams.m_objScanType;

            if (p_objScanParams.m_objGetParams != null)
                m_oAttachFilter = p_objScanParams.m_objGetParams.AttachFilter;

            p_objScanParams.m_objScanType = ScanType.QUICK;

            if (p_objScanParams.m_objScanType.Equals(ScanType.QUICK))
            {
                ScannedFolderList = new Dictionary<string, FolderObject>();
                // ScannedFolderList is recreated before QuickScan so that run starts with an empty
                // folder list.
                return QuickScan(p_objScanParams);
            }

            // Returns false if raising the mailbox event fails; the folder event is raised only
            // when the source path is an existing file.
            if (!RaiseMailBoxFoundEvent())
                return false;

            if (File.Exists(m_strSrcFilePath))
                if (!RaiseFolderFoundEvent())
                    return false;

            // Folder mode needs a path that is a directory rather than a file, passes
            // IsValidFolder and has a non-empty LstFiles.
            if (!string.IsNullOrEmpty(m_strSrcFilePath) &&
                !File.Exists(m_strSrcFilePath) && Directory.Exists(m_strSrcFilePath) &&
                IsValidFolder(m_strSrcFilePath) &&
                LstFiles != null && LstFiles.Count > 0)
            {
                //when scanning for parent folder , all mbox files under this folder will be considered for scanning
                IterateFolder(m_strSrcFilePath, m_objMailbox.m_objMailboxID.m_strMailboxID);

                for (int j = 0; j < LstFiles.Count; j++)
                {
                    if (m_bStopProcess)
                        return false;

                    // Each listed file becomes the source path in turn, so GetFileSize and the
                    // workers all act on that file.
                    m_objHelperClass.m_strSourceFilePath = (string)LstFiles[j];

                    long lFileSize = m_objHelperClass.GetFileSize();
                    // A zero-size file stops the whole scan with false, not only this file.
                    if (!(lFileSize > 0))
                        return false;

                    if (!(p_objScanParams.m_iNumOfThreadsInPool > 0))
                        p_objScanParams.m_iNumOfThreadsInPool = 1;

                    // Files of 1 MiB (1048576 bytes) or less are scanned by one worker regardless
                    // of the requested count, and a count of zero or less is raised to one.
                    if (!(1048576 < lFileSize))
                        p_objScanParams.m_iNumOfThreadsInPool = 1;

                    // A fresh unsignalled event per file is what the writer waits on while the
                    // queue is empty.
                    m_objQOptimizationEvent = new ManualResetEvent(false);

                    try
                    {
                        // Each worker gets an equal byte range by integer division, e.g. 8,000,000
                        // bytes and 4 workers give 0-2,000,000, 2,000,000-4,000,000 and so on.
                        long lParts = lFileSize / p_objScanParams.m_iNumOfThreadsInPool;
                        long lEnd = 0;

                        m_objThreadParams = new ThreadParams[p_objScanParams.m_iNumOfThreadsInPool];
                        for (int i = 0; i < p_objScanParams.m_iNumOfThreadsInPool; i++)
                        {
                            m_objThreadParams[i] = new ThreadParams();
                            m_objThreadParams[i].m_iThreadContext = i;
                            m_objThreadParams[i].m_lTotalFileSize = lFileSize;

                            m_objThreadParams[i].m_lStartChunk = lEnd;
                            m_objThreadParams[i].m_lEndChunk = lEnd + lParts;

                            m_objThreadParams[i].m_doneEvent = new ManualResetEvent(false);

                            // Search workers are queued on the thread pool, each with its own done
                            // event.
                            ThreadPool.QueueUserWorkItem(new WaitCallback(ThreadProcSearchMails), m_objThreadParams[i]);

                            lEnd += lParts;
                        }

                        ThreadParams objWriteThreadParam = new ThreadParams();
                        objWriteThreadParam.m_doneEvent = new ManualResetEvent(false);
                        // The folder registered for this file path is selected before the writer
                        // starts, because the writer assigns m_objFolder's id to every mail.
                        if (this.FoldrPathToIDMap.ContainsKey(m_objHelperClass.m_strSourceFilePath))
                            m_objFolder = FoldrPathToIDMap[m_objHelperClass.m_strSourceFilePath];
                        ThreadPool.QueueUserWorkItem(new WaitCallback(ThreadProcWriteAllMailsInQ), objWriteThreadParam);

                        // Waits for all search workers and then for the writer, so the file is
                        // fully processed before the next one starts.
                        foreach (ThreadParams objThreadParam in m_objThreadParams)
                        {
                            objThreadParam.m_doneEvent.WaitOne();
                        }
                        objWriteThreadParam.m_doneEvent.WaitOne();
                    }
                    catch (Exception exp)
                    {
                        m_objHelperClass.m_objLogFile.Error(exp.Message + "\n" + exp.StackTrace);
                        return false;
                    }
                    finally
                    {
                        //RaiseFolderCompleteEvent
                        if (folderItemsCompletedHandler != null)
                        {
                            // Runs even when the catch returns false, reporting the folder and the
                            // writer's success count for this file.
                            ClsFolderCompletion objClsFolderCompletion = new ClsFolderCompletion();
                            objClsFolderCompletion.m_objFolderID = m_objFolder.m_objFolderID;
                            objClsFolderCompletion.m_uiFolderItemsCnt = m_uiSuccessMailCnt;
                            folderItemsCompletedHandler(objClsFolderCompletion);
                        }
                        GC.Collect();
                    }

                }

                //Fire completed event
                if (percentageHandler != null)
                    percentageHandler(100);
            }
            else
            {
                // Single-file branch: same sizing, splitting and waiting as above, without the
                // per-file folder lookup.
                long lFileSize = m_objHelperClass.GetFileSize();
                if (!(lFileSize > 0))
                    return false;

                if (!(p_objScanParams.m_iNumOfThreadsInPool > 0))
                    p_objScanParams.m_iNumOfThreadsInPool = 1;

                if (!(1048576 < lFileSize))
                    p_objScanParams.m_iNumOfThreadsInPool = 1;

                m_objQOptimizationEvent = new ManualResetEvent(false);

                try
                {
                    // Same split as the folder branch, e.g. 3 workers on 9,000,000 bytes give
                    // 3,000,000 bytes each.
                    long lParts = lFileSize / p_objScanParams.m_iNumOfThreadsInPool;
                    long lEnd = 0;

                    m_objThreadParams = new ThreadParams[p_objScanParams.m_iNumOfThreadsInPool];
                    for (int i = 0; i < p_objScanParams.m_iNumOfThreadsInPool; i++)
                    {
                        m_objThreadParams[i] = new ThreadParams();
                        m_objThreadParams[i].m_iThreadContext = i;
                        m_objThreadParams[i].m_lTotalFileSize = lFileSize;

                        m_objThreadParams[i].m_lStartChunk = lEnd;
                        m_objThreadParams[i].m_lEndChunk = lEnd + lParts;

                        m_objThreadParams[i].m_doneEvent = new ManualResetEvent(false);

                        ThreadPool.QueueUserWorkItem(new WaitCallback(ThreadProcSearchMails), m_objThreadParams[i]);

                        lEnd += lParts;
                    }

                    ThreadParams objWriteThreadParam = new ThreadParams();
                    objWriteThreadParam.m_doneEvent = new ManualResetEvent(false);
                    // The writer is queued after the search workers and drains what they queue.
                    ThreadPool.QueueUserWorkItem(new WaitCallback(ThreadProcWriteAllMailsInQ), objWriteThreadParam);

                    foreach (ThreadParams objThreadParam in m_objThreadParams)
                    {
                        objThreadParam.m_doneEvent.WaitOne();
                    }
                    // 100 is raised only after the writer has finished, since the writer's own
                    // reports never go past 100.
                    objWriteThreadParam.m_doneEvent.WaitOne();

                    //Fire completed event
                    if (percentageHandler != null)
                        percentageHandler(100);

                }
                catch (Exception exp)
                {
                    m_objHelperClass.m_objLogFile.Error(exp.Message + "\n" + exp.StackTrace);
                    return false;
                }
                finally
                {
                    //RaiseFolderCompleteEvent
                    if (folderItemsCompletedHandler != null)
                    {
                        // Reported in finally, so the folder-completion event also fires when the
                        // scan ends with an exception.
                        ClsFolderCompletion objClsFolderCompletion = new ClsFolderCompletion();
                        objClsFolderCompletion.m_objFolderID = m_objFolder.m_objFolderID;
                        objClsFolderCompletion.m_uiFolderItemsCnt = m_uiSuccessMailCnt;
                        folderItemsCompletedHandler(objClsFolderCompletion);
                    }
                    GC.Collect();
                }
            }
            // Reached only when neither branch returned false.
            return true;
        }


        
    }
}

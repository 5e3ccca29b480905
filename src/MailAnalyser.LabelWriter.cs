/*
 * Drains a queue of mail locations found in an mbox source file on a worker thread. For each
 * entry, the mail's bytes are copied from the open CFile into a temporary .eml file and its
 * headers are mapped onto a Mail object. Its sent date is read from the Date header or rebuilt,
 * and it gets an ID built from the reader GUID and its start offset. When a mail-found handler is
 * attached, the mail goes through the optional email filter, is filed into folders built from its
 * comma-separated X-Gmail-Labels header, is reported, and its temporary file is deleted. Other
 * threads fill m_objQMailObjToWrite; the loop waits on m_objQOptimizationEvent when it is empty,
 * and ends when all producers are done and the queue is drained, or on a stop request.
 * RaisedFolderInfo maps a label path to a folder ID and MailMappedFolderDict maps a folder ID to
 * "offset,size" entries; after the loop the folder map and the open file are stored in
 * FolderMapping and CFileReadobj.
 */
#region using
using System;
using System.IO;
using System.Collections.Generic;   // used to save the mail into the list 
using TORTEZA.MboxHelper;
using TORTEZA.MemoryMappedFiles;
using TORTEZA.SysMessagingItems;
using TORTEZA.Reader;
using TORTEZA.Reader.Reader2;
using TORTEZA.MessagingHelper;
using System.Text.RegularExpressions;
using TORTEZA.MailExaminerCommon;
using System.Linq;
using TORTEZA.SysReader2Helper;
#endregion

namespace TORTEZA.MboxEngine
{
    #region Mail Analyser
    /// <summary>
    /// Implement IReader interface of Sys Reader 2
    /// </summary>
    public partial class MailAnalyser : IReader2
    {
        #region Private Methods
        /// <summary>
        /// Runs as its own thread and turns each queued MboxMailInfo into a reported Mail. The
        /// parameter must be a ThreadParams, because the finally block sets its m_doneEvent. The
        /// finally block also runs on the early returns when the file cannot be opened, so a thread
        /// waiting on that event is still released.
        /// </summary>
        private void ThreadProcWriteAllMailsInQ_(object p_objThreadParam)
        {
            // The success count restarts for each run and rises only after a mail has been passed
            // to mailFoundHandler.
            m_uiSuccessMailCnt = 0;
            MboxMailInfo objMboxMailInfo_ = null;
            // Counts processed mails so that a garbage collection is forced after about every
            // hundred. It is reset at 101, so the Int16 never nears its limit.
            Int16 iMailCounter_ = 0;
            long lFilesize = m_objHelperClass.GetFileSize();
            string strCompleteFilePathToWrite_ = string.Empty;
            ThreadParams objThreadParams = (ThreadParams)p_objThreadParam;
            // Progress value; it stays -1 until the first mail has been processed.
            int ipercnt = -1;
            // Every queued mail is read from the source through this one CFile. It is opened below
            // and, after the loop, kept in CFileReadobj rather than closed here.
            CFile objCFile = new CFile(m_objHelperClass.GetSourceFilePath());
            Console.WriteLine(m_objHelperClass.GetSourceFilePath());
            MailManipulator objMailManipulator = new MailManipulator();
            // Attachments found by the manipulator are routed to
            // m_objMailManipulator_eGetAttachment; the same handler is removed in the finally
            // block.
            objMailManipulator.eGetAttachment += new AttachmentFound1(m_objMailManipulator_eGetAttachment);
            string strMailFilepath = null;
            // Per-label counters for three label names; they are only written to the log at the
            // end.
            int count_Rsvp = 0;
            int count_Promotion = 0;
            int test13 = 0;
            try
            {
                // Catches anything thrown outside the per-mail handling, such as while storing the
                // results after the loop, and logs it.
                try
                {
                    if (objCFile == null)
                    {
                        return;
                    }
                    // When OpenFile returns false, the method ends at once; the finally block
                    // still logs the counts and sets the done event.
                    if (objCFile.OpenFile() == false)
                    {
                        return;
                    }
                    // Kept in a field so that, after the loop, the same open file can be stored in
                    // CFileReadobj.
                    f_cfileobj = objCFile;
                    // Runs while producer threads are still working or mails are left in the
                    // queue, so entries added just before the last producer finished are still
                    // written.
                    while (AllThreadsCompleted() == false || m_objQMailObjToWrite.Count > 0)
                    {
                        // A stop request ends the loop before the next mail; any mails still
                        // queued are not written.
                        if (m_bStopProcess && m_objScanType == ScanType.DeepScan)
                        {
                            break;
                        }
                        if (m_bStopProcess)
                        {
                            break;
                        }
                        // Both are cleared at the top of each pass so that a mail from the
                        // previous pass is never reused.
                        objMailManipulator.m_objMail = null;
                        objMboxMailInfo_ = null;
                        // With an empty queue the thread blocks until the event is signalled, then
                        // resets it so the next empty queue waits for a new signal. The loop
                        // condition is checked again afterwards.
                        if (m_objQMailObjToWrite.Count <= 0)
                        {
                            m_objQOptimizationEvent.WaitOne();
                            m_objQOptimizationEvent.Reset();
                        }
                        else
                        {
                            // After 101 processed mails a full collection is forced and the count
                            // starts over.
                            if (iMailCounter_ > 100)
                            {
                                iMailCounter_ = 0;
                                System.GC.Collect();
                            }
                            objMboxMailInfo_ = (MboxMailInfo)this.m_objQMailObjToWrite.Dequeue();

                            // A null entry is skipped without touching the file.
                            if (objMboxMailInfo_ == null)
                            {
                                continue;
                            }

                            // Only an entry whose start offset lies before its end offset is
                            // copied; any other entry is logged as a seek error and dropped.
                            if (objMboxMailInfo_.m_lStartMailOffset < objMboxMailInfo_.m_lEndMailOffset)
                            {
                                // The temporary name is the destination path, the reader GUID, a
                                // fresh GUID, an underscore, the start offset and ".eml"; for
                                // example, offset 4096 gives a name ending in "_4096.eml". The
                                // fresh GUID keeps names unique even for the same offset. The
                                // parts are joined without a separator, so the file lands inside
                                // the folder only when m_strDestinationPath ends with one.
                                strCompleteFilePathToWrite_ = m_objHelperClass.m_strDestinationPath + m_ReaderGuid.ToString() + Guid.NewGuid().ToString() + "_" + objMboxMailInfo_.m_lStartMailOffset.ToString() + ".eml";

                                // Copies m_lSize bytes from the start offset of the source into
                                // the temporary file. When writeDataToFile returns false, only a
                                // read error is logged and the mail is dropped.
                                if (writeDataToFile(objCFile, objMboxMailInfo_.m_lStartMailOffset, objMboxMailInfo_.m_lSize, strCompleteFilePathToWrite_))
                                {
                                    try
                                    {
                                        // A new Mail is created for every entry; the manipulator
                                        // works on whatever m_objMail holds.
                                        objMailManipulator.m_objMail = new Mail();
                                        objMailManipulator.m_objMail.m_objMailID = new MailID();
                                        // With a file list and a deep scan, the ID is the source
                                        // path, "*", the reader GUID, "_" and the offset, so the
                                        // same mail gets the same ID each time this reader runs.
                                        // With a file list and another scan type, a fresh GUID is
                                        // added, so IDs differ per run. Without a file list, it is
                                        // the reader GUID, "_" and the offset. MailID and
                                        // GenericID always get the same value.
                                        if (LstFiles != null && LstFiles.Count > 0)
                                        {
                                            if (m_objScanType == ScanType.DeepScan)
                                                objMailManipulator.m_objMail.m_objMailID.m_strMailID = objMailManipulator.m_objMail.m_objMailID.m_strGenericID = m_objHelperClass.m_strSourceFilePath + "*" + m_ReaderGuid.ToString() + "_" + objMboxMailInfo_.m_lStartMailOffset.ToString();
                                            else
                                                objMailManipulator.m_objMail.m_objMailID.m_strMailID = objMailManipulator.m_objMail.m_objMailID.m_strGenericID = m_objHelperClass.m_strSourceFilePath + "*" + m_ReaderGuid.ToString() + Guid.NewGuid().ToString() + objMboxMailInfo_.m_lStartMailOffset.ToString();
                                        }
                                        else
                                        {
                                            objMailManipulator.m_objMail.m_objMailID.m_strMailID = objMailManipulator.m_objMail.m_objMailID.m_strGenericID = m_ReaderGuid.ToString() + "_" + objMboxMailInfo_.m_lStartMailOffset.ToString();
                                        }
                                        // Each mail starts in this analyser's folder; the label
                                        // handling below may move it.
                                        objMailManipulator.m_objMail.m_objMailID.m_objFolderID = m_objFolder.m_objFolderID;
                                        // This stays DateTime.MinValue and is copied into
                                        // ReceivedDateTime below.
                                        DateTime dtReceivedDateTime = DateTime.MinValue;
                                        // The break leaves the main loop, so the current temporary
                                        // file is deleted first.
                                        if (m_bStopProcess && m_objScanType == ScanType.DeepScan)
                                        {
                                            File.Delete(strCompleteFilePathToWrite_);
                                            break;
                                        }
                                        if (objMailManipulator.m_objMail.HTMLBody == "" && objMailManipulator.m_objMail.Body != "") objMailManipulator.m_objMail.HTMLBody = objMailManipulator.m_objMail.Body;
                                        // Fills the mail's header fields from the temporary .eml
                                        // file, including TransportMessageHeader and SentOn, which
                                        // the date step reads next.
                                        objMailManipulator.MailHeaderPropertiesMappingUsingChilkat(strCompleteFilePathToWrite_, m_objFolder.m_folderPath, m_objHelperClass.GetDestinationPath());
                                        try
                                        {
                                            // Offset example: for the header "From: a\r\nDate:
                                            // X\r\n", the prefixed text has "\r\nDate: " at 9, so
                                            // index is 15. That is exactly where "X" starts in the
                                            // unprefixed header, because the two added characters
                                            // cancel out. A value that DateTime.Parse cannot read
                                            // also ends in the empty catch.
                                            if (("\r\n" + objMailManipulator.m_objMail.TransportMessageHeader).Contains("\r\nDate: "))
                                            {
                                                // The value starts right after a "Date: " that
                                                // starts a line (the CRLF put in front skips
                                                // Resent-Date) and runs to the next CRLF. If the
                                                // header is the last one and has no CRLF, idx is
                                                // -1, Substring throws, and the empty catch keeps
                                                // the date as it was.
                                                int index = ("\r\n" + objMailManipulator.m_objMail.TransportMessageHeader).IndexOf("\r\nDate: ") + "Date: ".Length;
                                                // Keeps everything from the value to the end of the
                                                // header text; the next CRLF in it marks the end of
                                                // the Date value.
                                                string result = objMailManipulator.m_objMail.TransportMessageHeader.Substring(index, objMailManipulator.m_objMail.TransportMessageHeader.Length - index);
                                                var idx = result.IndexOf("\r\n");
                                                string result1 = result.Substring(0, idx);
                                                // The parsed date is stored both on the mail and in
                                                // the Senton field.
                                                Senton = objMailManipulator.m_objMail.SentOn = DateTime.Parse(result1);

                                            }
                                            else if (objMailManipulator.m_objMail.SentOn.ToShortDateString() == DateTime.Today.ToShortDateString() || objMailManipulator.m_objMail.SentOn.ToShortDateString() == DateTime.MinValue.ToShortDateString())
                                            {
                                                // UpdateDatetimeofMail is given the temporary file
                                                // to work out a new date.
                                                Senton = UpdateDatetimeofMail(strCompleteFilePathToWrite_);
                                                //assigns the updated datetime to the sent part
                                                objMailManipulator.m_objMail.SentOn = Senton;
                                                // The mail is rewritten to a new .eml file with the
                                                // corrected date, and the later steps use that path.
                                                // The first temporary file is deleted here.
                                                string filepath = m_objHelperClass.m_strDestinationPath + m_ReaderGuid.ToString() + Guid.NewGuid().ToString() + "_" + objMboxMailInfo_.m_lStartMailOffset.ToString() + ".eml";
                                                // Writes the mail object, not the source bytes, to
                                                // the new path. If this throws, the first file and
                                                // its path stay in use, because the catch below is
                                                // empty.
                                                objMailManipulator.convertEmailItemToEml(ref objMailManipulator.m_objMail, filepath, m_objHelperClass.m_strDestinationPath);
                                                File.Delete(strCompleteFilePathToWrite_);
                                                strCompleteFilePathToWrite_ = filepath;
                                            }
                                        }
                                        catch (Exception e)
                                        {

                                        }
                                        // From here on, the mail and its info both point to
                                        // whichever .eml file survived the date step.
                                        objMailManipulator.m_objMail.m_strEMLFilePath = strCompleteFilePathToWrite_;
                                        // The size passed here is the end offset minus the start
                                        // offset, while the "offset,size" entries written for
                                        // labels below use m_lSize.
                                        objMboxMailInfo_.SetProperties(objMailManipulator.m_objMail.m_objMailID, objMboxMailInfo_.m_lStartMailOffset, objMboxMailInfo_.m_lEndMailOffset, objMboxMailInfo_.m_lEndMailOffset - objMboxMailInfo_.m_lStartMailOffset, strCompleteFilePathToWrite_);
                                        objMailManipulator.m_objMail.ReceivedDateTime = dtReceivedDateTime;
                                        // Recorded under its mail ID before the handler check, so
                                        // the mail is recorded even when no handler is attached or
                                        // the filter later rejects it.
                                        m_objAllMails.Add(objMailManipulator.m_objMail.m_objMailID.m_strMailID, objMboxMailInfo_);

                                        // Reporting, filtering, label filing and deletion of the
                                        // .eml all happen only when a handler is attached; without
                                        // one, the temporary file stays on disk.
                                        if (mailFoundHandler != null)
                                        {
                                            objMailManipulator.m_objMail.m_objIPMClassType = IPMClassType.IPM_NOTE;
                                            if (objMailManipulator.m_objMail.SentOn == DateTime.MinValue)
                                            {
                                                objMailManipulator.m_objMail.SentOn = objMailManipulator.m_objMail.ReceivedDateTime;
                                            }
                                            // Because ReceivedDateTime was just set to
                                            // DateTime.MinValue, this copies SentOn into it.
                                            if (objMailManipulator.m_objMail.ReceivedDateTime == DateTime.MinValue)
                                            {
                                                objMailManipulator.m_objMail.ReceivedDateTime = objMailManipulator.m_objMail.SentOn;
                                            }
                                            // A second stop check: the temporary file is deleted
                                            // and the whole loop ends before the mail is reported.
                                            if (m_bStopProcess && m_objScanType == ScanType.DeepScan)
                                            {
                                                File.Delete(strCompleteFilePathToWrite_);
                                                break;
                                            }
                                            SysReader2CommanMethods objectSysreader = null;
                                            if (m_objGetFolderItemsParams != null)
                                            {
                                                try
                                                {
                                                    // In CopyAndOpen mode, the .eml file is deleted at
                                                    // this point, before the filter runs and before the
                                                    // mail is reported.
                                                    if (m_objGetFolderItemsParams.EnumMode.Equals(Mode.CopyAndOpen))
                                                    {
                                                        if (File.Exists(objMailManipulator.m_objMail.m_strEMLFilePath))
                                                            File.Delete(objMailManipulator.m_objMail.m_strEMLFilePath);
                                                    }
                                                    if (m_objGetFolderItemsParams != null)
                                                    {
                                                        if (m_objGetFolderItemsParams.ObjectFilter != null)
                                                        {
                                                            // Only an email filter is applied; a filter of any
                                                            // other kind leaves the mail as it is.
                                                            if (m_objGetFolderItemsParams.ObjectFilter.bIsEmailFilter)
                                                            {
                                                                //Item is filtered using Email Filter
                                                                objectSysreader = new SysReader2CommanMethods();
                                                                // applyFilter sets this flag to false to reject the
                                                                // mail; a rejected mail is set to null, so it is
                                                                // neither reported nor counted, and its file is
                                                                // deleted here since the cleanup below skips it.
                                                                bool isEmailFiltered = true;
                                                                objectSysreader.applyFilter(ref isEmailFiltered, m_objGetFolderItemsParams, objMailManipulator.m_objMail, MailItemType.EMAIL);
                                                                if (isEmailFiltered == false)
                                                                {
                                                                    File.Delete(objMailManipulator.m_objMail.m_strEMLFilePath);
                                                                    objMailManipulator.m_objMail = null;
                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                                catch (Exception e)
                                                {

                                                }
                                            }
                                            // Reset for each mail before its labels are read.
                                            FolderDelemeterFound = false;
                                            if (objMailManipulator.m_objMail != null)
                                            {
                                                objMailManipulator.m_objMail.m_objIPMClassType = IPMClassType.IPM_NOTE;

                                                // Labels are read only when the header text contains
                                                // the X-Gmail-Labels field; other mails are reported
                                                // with the folder set above.
                                                if (objMailManipulator.m_objMail.TransportMessageHeader.Contains("X-Gmail-Labels:"))
                                                {
                                                    try
                                                    {
                                                        string strGmailLabels = string.Empty;
                                                        // MimeKit parses the header text as a message, and
                                                        // the appended CRLF ends the header block. Only the
                                                        // first X-Gmail-Labels header is used, and
                                                        // strGmailLabels stays empty when the parsed headers
                                                        // hold none.
                                                        using (var ms = new MemoryStream(System.Text.Encoding.UTF8.GetBytes((objMailManipulator.m_objMail.TransportMessageHeader) + "\r\n"), writable: false))
                                                        {
                                                            var message = MimeKit.MimeMessage.Load(ms);
                                                            foreach (MimeKit.Header item in message.Headers)
                                                            {
                                                                if (item.Field == "X-Gmail-Labels")
                                                                {
                                                                    strGmailLabels = item.Value;
                                                                    break;
                                                                }
                                                            }
                                                        }
                                                        // Input is a comma delimited string; commas inside quotes are kept.
                                                        string pattern = @",(?=(?:[^""]*""[^""]*"")*[^""]*$)";
                                                        // Now split the string
                                                        string[] result = Regex.Split(strGmailLabels, pattern);
                                                        // Iterate over the parts
                                                        foreach (string s in result)
                                                        {
                                                            // Line breaks and tabs from a folded header are
                                                            // removed from path, while s keeps them.
                                                            string path = Regex.Replace(s, @"\t|\n|\r", "");
                                                            //converts the triple slashes to double for succesfully creating the folder
                                                            path = path.Replace("///", "//");

                                                            // These checks use the raw part s and are
                                                            // case-sensitive.
                                                            if (s.Contains("promotions") || s.Contains("RSVPs") || s.Contains("test13"))
                                                            {
                                                                if (s.Contains("promotions")) count_Promotion++;
                                                                if (s.Contains("RSVPs")) count_Rsvp++;
                                                                if (s.Contains("test13")) test13++;
                                                            }
                                                            // Quotes are removed only when the raw part begins
                                                            // with one, so a part that starts with a space keeps
                                                            // its quotes. Trimming happens after this step.
                                                            if (s.StartsWith("\""))
                                                                path = path.Replace("\"", "");

                                                            path = path.TrimStart();
                                                            path = path.TrimEnd();

                                                            if (path == null)
                                                                path = s;

                                                            // Each raw label part is written to the log at Error
                                                            // level.
                                                            m_objHelperClass.m_objLogFile.Error("Folder Names ==> :" + s + "\n\n");
                                                            // Depth of the current segment within this label; it
                                                            // is reset for each label and raised after each
                                                            // non-empty segment.
                                                            nestedfoldercount = 0;

                                                            List<Mail> lstMail = new List<Mail>();
                                                            // A label that contains a slash but does not end in
                                                            // one is treated as a folder path, and each level is
                                                            // created or reused. Any other label, such as "Work"
                                                            // or "Work/", becomes one folder named by the whole
                                                            // text.
                                                            if (path.Contains("/") && !path.EndsWith("/"))
                                                            {
                                                                string[] folderarr = path.Split(new char[] { '/' });
                                                                foreach (string foldername in folderarr)
                                                                {
                                                                    try
                                                                    {
                                                                        try
                                                                        {
                                                                            // The continue skips the nestedfoldercount
                                                                            // increment, so empty segments do not count as a
                                                                            // level: "A//B" gives "A" at depth 0 and "B" at
                                                                            // depth 1.
                                                                            if (foldername == "")
                                                                            {
                                                                                continue;
                                                                            }
                                                                        }
                                                                        catch (Exception e)
                                                                        {
                                                                            m_objHelperClass.m_objLogFile.Error(e.Message + "\n" + e.StackTrace);
                                                                        }
                                                                        // Folderconcate grows by one segment per level. For
                                                                        // "Work/Projects/Alpha" it is "Work", then
                                                                        // "Work/Projects", then "Work/Projects/Alpha".
                                                                        // RaisedFolderInfo is checked for each of these
                                                                        // prefixes.
                                                                        if (nestedfoldercount == 0)
                                                                            Folderconcate = foldername;
                                                                        else
                                                                        {
                                                                            Folderconcate = Folderconcate + "/" + foldername;
                                                                        }
                                                                        if (RaisedFolderInfo.ContainsKey(Folderconcate))
                                                                        {


                                                                            // For a folder that is already known, isChildClass
                                                                            // is true only from the third level on, where the
                                                                            // depth is above 1.
                                                                            if (nestedfoldercount > 1)
                                                                                isChildClass = true;
                                                                            else
                                                                                isChildClass = false;
                                                                            RaisedFolderInfo.TryGetValue(foldername, out m_strParentFolderID);
                                                                            // lastelement is the text after the label's last
                                                                            // slash, and only a segment equal to it receives the
                                                                            // mail. The check compares names, so in "A/B/A" the
                                                                            // first segment also matches.
                                                                            int lastelementIndex = path.LastIndexOf("/") + 1;
                                                                            string lastelement = path.Substring(lastelementIndex, path.Length - lastelementIndex);
                                                                            HasFolder = true;
                                                                            if (foldername == lastelement)
                                                                            {
                                                                                string uid = RaisedFolderInfo[Folderconcate];

                                                                                if (foldername.Contains("RSVPs"))
                                                                                {
                                                                                    m_objHelperClass.m_objLogFile.Error("RSVP MailID ==> " + uid);
                                                                                }
                                                                                lstMail.Add(objMailManipulator.m_objMail);
                                                                                // An intermediate folder is stored with a null list,
                                                                                // so the first mail filed into it starts a new list.
                                                                                // Each entry is "offset,size"; for example, offset
                                                                                // 1024 and size 2048 give "1024,2048".
                                                                                List<string> valuePairs = MailMappedFolderDict[uid];
                                                                                if (valuePairs == null)
                                                                                {
                                                                                    valuePairs = new List<string>();
                                                                                    valuePairs.Add(objMboxMailInfo_.m_lStartMailOffset.ToString() + "," + objMboxMailInfo_.m_lSize.ToString());
                                                                                    MailMappedFolderDict[uid] = valuePairs;
                                                                                    HasFolder = true;
                                                                                }
                                                                                else
                                                                                {
                                                                                    valuePairs.Add(objMboxMailInfo_.m_lStartMailOffset.ToString() + "," + objMboxMailInfo_.m_lSize.ToString());
                                                                                    MailMappedFolderDict[uid] = valuePairs;
                                                                                    HasFolder = true;
                                                                                }
                                                                            }

                                                                        }
                                                                        else
                                                                        {
                                                                            try
                                                                            {
                                                                                if (foldername == "")
                                                                                {
                                                                                    continue;
                                                                                }
                                                                                if (!RaisedFolderInfo.ContainsKey(f_objFolder.m_objFolderID.m_strFolderID))
                                                                                {
                                                                                    // For a new folder, any level after the first is a
                                                                                    // child. The parent ID is looked up from the path
                                                                                    // without its last segment, for example "Work" for
                                                                                    // "Work/Projects".
                                                                                    if (nestedfoldercount != 0)
                                                                                        isChildClass = true;
                                                                                    else
                                                                                        isChildClass = false;

                                                                                    if (Folderconcate.Contains("/"))
                                                                                    {
                                                                                        if (RaisedFolderInfo.ContainsKey(Folderconcate.Substring(0, Folderconcate.LastIndexOf("/"))))
                                                                                        {
                                                                                            RaisedFolderInfo.TryGetValue(Folderconcate.Substring(0, Folderconcate.LastIndexOf("/")), out m_strParentFolderID);
                                                                                        }
                                                                                    }
                                                                                    else
                                                                                    {
                                                                                        if (RaisedFolderInfo.ContainsKey(Folderconcate))
                                                                                        {
                                                                                            RaisedFolderInfo.TryGetValue(Folderconcate, out m_strParentFolderID);
                                                                                        }
                                                                                    }


                                                                                    // isChildClass and m_strParentFolderID are set
                                                                                    // before the raise, and the new folder's ID is read
                                                                                    // from f_objFolder right after it.
                                                                                    RaiseFolderFoundEvent(foldername);
                                                                                    // The new folder becomes the parent ID recorded for
                                                                                    // the next level.
                                                                                    m_strParentFolderID = f_objFolder.m_objFolderID.m_strFolderID;
                                                                                    HasFolder = true;
                                                                                    int lastelementIndex = path.LastIndexOf("/") + 1;
                                                                                    string lastelement = path.Substring(lastelementIndex, path.Length - lastelementIndex);

                                                                                    // Records the path prefix, so later labels that
                                                                                    // share it, such as "Work/Other" after
                                                                                    // "Work/Projects", reuse the "Work" folder instead
                                                                                    // of raising it again.
                                                                                    RaisedFolderInfo.Add(Folderconcate, f_objFolder.m_objFolderID.m_strFolderID);

                                                                                    HasFolder = true;
                                                                                    // Only the last segment's folder gets the mail and a
                                                                                    // list holding its "offset,size" entry. Each
                                                                                    // intermediate folder is stored with a null list, to
                                                                                    // be filled if a later label ends there.
                                                                                    if (foldername == lastelement)
                                                                                    {
                                                                                        List<string> valuePairs = new List<string>();
                                                                                        objMailManipulator.m_objMail.m_objMailID.m_objFolderID = f_objFolder.m_objFolderID;
                                                                                        lstMail.Add(objMailManipulator.m_objMail);
                                                                                        valuePairs.Add(objMboxMailInfo_.m_lStartMailOffset.ToString() + "," + objMboxMailInfo_.m_lSize.ToString());

                                                                                        MailMappedFolderDict.Add(f_objFolder.m_objFolderID.m_strFolderID, valuePairs);
                                                                                    }
                                                                                    else
                                                                                    {
                                                                                        MailMappedFolderDict.Add(f_objFolder.m_objFolderID.m_strFolderID, null);
                                                                                    }

                                                                                }
                                                                                else
                                                                                {
                                                                                    string uid = RaisedFolderInfo[foldername];

                                                                                    objMailManipulator.m_objMail.m_objMailID.m_objFolderID.m_strFolderID = uid;
                                                                                    lstMail.Add(objMailManipulator.m_objMail);

                                                                                    List<string> valuePairs = MailMappedFolderDict[foldername];

                                                                                    valuePairs.Add(objMboxMailInfo_.m_lStartMailOffset.ToString() + "," + objMboxMailInfo_.m_lSize.ToString());
                                                                                    MailMappedFolderDict[foldername] = valuePairs;
                                                                                    HasFolder = true;
                                                                                }


                                                                            }
                                                                            catch (Exception e)
                                                                            {
                                                                                m_objHelperClass.m_objLogFile.Error(e.Message + "\n" + e.StackTrace);
                                                                            }
                                                                        }

                                                                    }
                                                                    catch (Exception e)
                                                                    {
                                                                        m_objHelperClass.m_objLogFile.Error(e.Message + "\n" + e.StackTrace);
                                                                    }
                                                                    // Raised even when the segment threw, so later
                                                                    // segments keep their depth.
                                                                    nestedfoldercount++;

                                                                }

                                                            }
                                                            else
                                                            {
                                                                try
                                                                {
                                                                    // An empty label (for example after a trailing
                                                                    // comma) is skipped, and the mail is not filed
                                                                    // under it.
                                                                    if (path == "")
                                                                    {
                                                                        continue;
                                                                    }
                                                                    // A single-level folder is raised once, as a
                                                                    // top-level folder with no parent; later mails with
                                                                    // the same label append to its list.
                                                                    if (!RaisedFolderInfo.ContainsKey(path))
                                                                    {

                                                                        List<string> valuePairs = new List<string>();
                                                                        isChildClass = false;
                                                                        m_strParentFolderID = string.Empty;
                                                                        RaiseFolderFoundEvent(path);

                                                                        objMailManipulator.m_objMail.m_objMailID.m_objFolderID = f_objFolder.m_objFolderID;
                                                                        lstMail.Add(objMailManipulator.m_objMail);
                                                                        valuePairs.Add(objMboxMailInfo_.m_lStartMailOffset.ToString() + "," + objMboxMailInfo_.m_lSize.ToString());

                                                                        // The whole label text keys RaisedFolderInfo, and
                                                                        // the new folder ID keys the mail list.
                                                                        RaisedFolderInfo.Add(path, f_objFolder.m_objFolderID.m_strFolderID);
                                                                        MailMappedFolderDict.Add(f_objFolder.m_objFolderID.m_strFolderID, valuePairs);
                                                                        HasFolder = true;

                                                                    }
                                                                    else
                                                                    {
                                                                        string uid = RaisedFolderInfo[path];

                                                                        // The list is null when this folder was first
                                                                        // created as an intermediate level of a nested
                                                                        // label, so a new list is started.
                                                                        List<string> valuePairs1 = MailMappedFolderDict[uid];
                                                                        if (valuePairs1 == null) valuePairs1 = new List<string>();
                                                                        valuePairs1.Add(objMboxMailInfo_.m_lStartMailOffset.ToString() + "," + objMboxMailInfo_.m_lSize.ToString());

                                                                        MailMappedFolderDict[uid] = valuePairs1;
                                                                    }
                                                                }
                                                                catch (Exception e)
                                                                {
                                                                    m_objHelperClass.m_objLogFile.Error(e.Message + "\n" + e.StackTrace);
                                                                }
                                                            }
                                                        }
                                                    }
                                                    catch (Exception e)
                                                    {
                                                        // Any failure while reading labels is logged, and
                                                        // the mail is still reported below.
                                                        m_objHelperClass.m_objLogFile.Error(e.Message + "\n" + e.StackTrace);
                                                    }


                                                }

                                                // The mail is reported and counted once, after its
                                                // labels were filed.
                                                mailFoundHandler.Invoke(objMailManipulator.m_objMail);
                                                m_uiSuccessMailCnt++;
                                            }
                                            // The .eml file is deleted once the handler returns,
                                            // so anything that needs the file must use it during
                                            // the handler call. A mail rejected by the filter is
                                            // null here, and its file was already deleted.
                                            if (objMailManipulator.m_objMail != null)
                                            {
                                                if (!string.IsNullOrEmpty(objMailManipulator.m_objMail.m_strEMLFilePath))
                                                {
                                                    if (File.Exists(objMailManipulator.m_objMail.m_strEMLFilePath))
                                                    {
                                                        try
                                                        {
                                                            File.Delete(objMailManipulator.m_objMail.m_strEMLFilePath);
                                                        }
                                                        catch (Exception e)
                                                        {
                                                            m_objHelperClass.m_objLogFile.Error(e.Message + "\n" + e.StackTrace);
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                        // Progress comes from how far into the source this mail
                                        // ends; CalculatePercentage takes the end offset by
                                        // reference. A negative result becomes 0.
                                        ipercnt = m_objHelperClass.CalculatePercentage(ref objMboxMailInfo_.m_lEndMailOffset);
                                        if (ipercnt < 0) ipercnt = 0;
                                        // A deep scan reports this file's own percentage after
                                        // every mail, with no scaling.
                                        if (m_objScanType == ScanType.DeepScan)
                                        {
                                            if (this.percentageHandler != null) percentageHandler(ipercnt);
                                        }
                                        else
                                        {
                                            // Otherwise the value is split across the file list
                                            // with integer division. With 3 files, 60% of the
                                            // current file gives 20, and 2% gives 0, which is not
                                            // reported.
                                            if (LstFiles != null && LstFiles.Count > 0)
                                                ipercnt = ipercnt / LstFiles.Count;

                                            if (ipercnt <= 100 && ipercnt > 0)
                                            {
                                                if (LstFiles != null && LstFiles.Count > 0)
                                                {
                                                    // For the first file in the list, the scaled value
                                                    // is the total progress.
                                                    if (m_objHelperClass.m_strSourceFilePath.Equals((string)LstFiles[0], StringComparison.OrdinalIgnoreCase))
                                                    {
                                                        m_iPercentage = ipercnt;
                                                        if (this.percentageHandler != null) percentageHandler(m_iPercentage);
                                                    }
                                                    else if (!m_objHelperClass.m_strSourceFilePath.Equals((string)LstFiles[0], StringComparison.OrdinalIgnoreCase))
                                                    {
                                                        // For later files, only the rise since the last
                                                        // value is added; for example, a previous value of
                                                        // 10 and a current value of 12 add 2 to
                                                        // m_iPercentage.
                                                        if (ipercnt > 0 && m_iPrevPercentage < ipercnt)
                                                        {
                                                            m_iPercentage += (ipercnt - m_iPrevPercentage);
                                                            if (this.percentageHandler != null) percentageHandler(m_iPercentage);
                                                        }
                                                    }
                                                }
                                                else if (m_iPercentage < ipercnt)
                                                {
                                                    m_iPercentage = ipercnt;
                                                    if (this.percentageHandler != null) percentageHandler(m_iPercentage);
                                                }

                                                // Updated for every in-range value, so the next
                                                // mail's rise is measured from here.
                                                m_iPrevPercentage = ipercnt;
                                            }
                                        }
                                        // Only mails that got this far without an exception count
                                        // toward the periodic garbage collection.
                                        iMailCounter_++;
                                    }
                                    catch (Exception e)
                                    {
                                        // A failure here drops only the current mail; the loop
                                        // goes on with the next entry.
                                        m_objHelperClass.m_objLogFile.Error(e.Message + "\n" + e.StackTrace);
                                    }
                                }
                                else
                                {
                                    //Reading Error
                                    m_objHelperClass.m_objLogFile.Info("Read Error !!!");
                                }
                            }
                            else
                            {
                                //Wrong Seek Error
                                m_objHelperClass.m_objLogFile.Info("Mail Start and End Finding Error!!!");
                            }
                        }
                    }
                    // In folder mode, MailMappedFolderDict is copied and saved under the source
                    // path, once per path. New keys added to the live dictionary later do not
                    // reach the copy, but both dictionaries share the same lists.
                    if (Usingfoldermode)
                    {
                        Dictionary<string, List<string>> FolderDict = new Dictionary<string, List<string>>(MailMappedFolderDict);
                        if (!FolderMapping.ContainsKey(m_objHelperClass.GetSourceFilePath()))
                        {
                            FolderMapping.Add(m_objHelperClass.GetSourceFilePath(), FolderDict);
                        }
                    }
                    // The still-open CFile is registered under the mailbox ID and under the source
                    // path, each only if absent, so an existing entry is never replaced.
                    if (!CFileReadobj.ContainsKey(m_objMailbox.m_objMailboxID.m_strMailboxID))
                        CFileReadobj.Add(m_objMailbox.m_objMailboxID.m_strMailboxID, f_cfileobj);
                    if (!CFileReadobj.ContainsKey(m_objHelperClass.GetSourceFilePath()))
                        CFileReadobj.Add(m_objHelperClass.GetSourceFilePath(), f_cfileobj);
                }
                catch (Exception e)
                {
                    m_objHelperClass.m_objLogFile.Error(e.Message + "\n" + e.StackTrace);
                }
            }
            finally
            {
                // A new delegate for the same method and instance compares equal, so this removes
                // the subscription added at the start.
                objMailManipulator.eGetAttachment -= new AttachmentFound1(m_objMailManipulator_eGetAttachment);
                objMailManipulator.m_objMail = null;
                objMboxMailInfo_ = null;

                objMailManipulator = null;
                // These counts are written at Error level, like the other diagnostics in this
                // method.
                m_objHelperClass.m_objLogFile.Error("Inbox====> Count" + tempcounter.ToString());

                m_objHelperClass.m_objLogFile.Error("promotion====> Count" + count_Promotion.ToString());
                m_objHelperClass.m_objLogFile.Error("RSVPs====> Count" + count_Rsvp.ToString());
                m_objHelperClass.m_objLogFile.Error("test13====> Count" + test13.ToString());
                // Signals the thread waiting on this worker. It runs on every exit once the try
                // has been entered, including early returns and stop requests.
                objThreadParams.m_doneEvent.Set();
                System.GC.Collect();
            }
        }
        #endregion
    }
    #endregion
}

/*
 * Finds the byte ranges of individual mails inside an mbox-style file and publishes the mailbox
 * and folder objects those mails belong to. The file is scanned in 1 MiB chunks for mail start
 * markers. The mailbox methods create a Mailbox with a fresh GUID and raise mailboxFoundHandler.
 * They then reach Folder creation through LoadMails or a RaiseFolderFoundEvent overload, which
 * raise folderFound and call GetFolderItems. The two chunk-scanning thread procedures push
 * MboxMailInfo offset ranges onto m_objQMailObjToWrite, and QuickScan_GetMailInfo does the same
 * boundary search for a single mail ID and stores the result in m_objAllMails. Shared fields such
 * as m_objMailbox, m_objFolder, f_objFolder, HasFolder and isChildClass carry state between calls,
 * so a mailbox has to be raised before its folders.
 */
using TORTEZA.MboxHelper;
using TORTEZA.MemoryMappedFiles;
using TORTEZA.MessagingHelper;
using TORTEZA.Reader;
using TORTEZA.Reader.Reader2;
using TORTEZA.SysMessagingItems;
using TORTEZA.MailExaminerCommon;
using MailBee.Mime;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using TORTEZA.SysReader2Helper;

namespace TORTEZA.MboxEngine
{
    public partial class MailAnalyser : IReader2, IReader
    {
        /// <summary>
        /// Works out the byte range of one mail from its ID. The part before the first '*' names
        /// the source file, and the digits after the last '_' give the offset where the mail
        /// starts. Scanning forward from that offset, the next start marker that is followed by a
        /// Message-ID or MIME marker becomes the end; if none is confirmed, the mail runs to end of
        /// file. Returns true after adding the MboxMailInfo to m_objAllMails, and false when the
        /// file cannot be opened, the offset lies outside the file or an exception is logged.
        /// </summary>
        bool QuickScan_GetMailInfo(ref string p_strDstPath, MailID p_objMailID)
        {
            MboxMailInfo objMailInfo = null;
            CFile objFile = null;
            long lStartSearchOffset = -1;
            long lStartMailOffset = -1;
            long lEndMailOffset = 0;
            long lEndSearchOffset = -1;
            byte[] arrFileBytes = null;
            // Chunk size of 1 MiB (1024 × 1024 bytes) for each ReadData call.
            int nDefaultReadDataSize = 1048576;
            long lFileSize = -1;
            int i32index = 0;
            // Stays false throughout this method, so the boundary tests below use
            // IsStartMailMarkerFound rather than IsMBOXStartMarkerFound.
            bool bStartMarkerFound = false;
            // bSearchMail and bFromPresentInStartMail form a two-phase state. While the second is
            // false the loop looks for a start marker, and once one is seen it looks for a
            // Message-ID or MIME marker that confirms it.
            bool bSearchMail = true;
            bool bFromPresentInStartMail = false;
            string strSourceFilePath = null;
            try
            {
                // With a file list in use, the mail ID selects the source file. Its folder part is
                // stored as the helper's source path before GetFileSize and GetSourceFilePath are
                // called, and m_objFolder is switched to the folder registered for that file.
                if (LstFiles != null && LstFiles.Count > 0)
                {
                    // IndexOf('*') returning -1 makes Substring throw; the exception is caught
                    // below, logged, and the method returns false. Example: for an ID
                    // "box.mbox*abc_5000" the folder part is "box.mbox".
                    var Foldername = p_objMailID.m_strMailID.Substring(0, p_objMailID.m_strMailID.IndexOf('*'));
                    m_objHelperClass.m_strSourceFilePath = Foldername;
                    // The folder is looked up by the full path, then by the file name alone.
                    if (FoldrPathToIDMap.ContainsKey(Foldername))
                        m_objFolder = FoldrPathToIDMap[Foldername];
                    else if (FoldrPathToIDMap.ContainsKey(Path.GetFileNameWithoutExtension(Foldername)))
                        m_objFolder = FoldrPathToIDMap[Path.GetFileNameWithoutExtension(Foldername)];
                }
                else
                    strSourceFilePath = m_objHelperClass.GetSourceFilePath();

                lFileSize = m_objHelperClass.GetFileSize();
                objFile = new CFile(m_objHelperClass.GetSourceFilePath());

                // The offset is the text after the last '_', so "box.mbox*abc_5000" gives 5000.
                // With no '_', LastIndexOf gives -1, so the whole ID is parsed, and non-numeric
                // text throws into the catch below.
                lStartSearchOffset = Int64.Parse(p_objMailID.m_strMailID.Substring(p_objMailID.m_strMailID.LastIndexOf('_') + 1));
                lEndMailOffset = lStartSearchOffset;

                if (!objFile.OpenFile())
                    return false;

                // Only offsets inside the file are scanned; an offset equal to or beyond lFileSize
                // falls through to return false. The remaining tests already hold from the initial
                // values.
                if (lStartSearchOffset >= 0 && lStartSearchOffset < lFileSize && lStartMailOffset == -1 && bSearchMail)
                {
                    lEndMailOffset = lStartSearchOffset;
                    bFromPresentInStartMail = false;

                    bool bMailHaveStartMarker = false;
                    // Reads chunk after chunk from the mail's offset until fewer than 11 bytes
                    // remain, a stop is requested or a mail is returned. lEndMailOffset moves with
                    // i32index as the file offset of the byte under test and is also where the
                    // next chunk is read from.
                    while (lEndMailOffset + 11 <= lFileSize && !this.m_bStopProcess && !bMailHaveStartMarker)
                    {
                        if (objFile.ReadData(out arrFileBytes, (ulong)lEndMailOffset, (uint)nDefaultReadDataSize))
                        {
                            for (i32index = 0; i32index < arrFileBytes.Length; i32index++, lEndMailOffset++)
                            {
                                // Leaves the last 12 bytes of the buffer as look-ahead for the
                                // marker tests, which read bytes past i32index. Adding 12 moves
                                // the file position past them: for a full 1048576-byte chunk the
                                // break comes at index 1048564, so the next read starts at the
                                // chunk start plus 1048576.
                                if ((i32index + 12 >= arrFileBytes.Length) || this.m_bStopProcess)
                                {
                                    lEndMailOffset += 12;
                                    break;
                                }

                                // Phase one looks for a start marker. A hit records the byte
                                // before it as lStartMailOffset, the candidate end of the
                                // requested mail, and the marker position as lEndSearchOffset,
                                // then switches to phase two.
                                if (bSearchMail && !bFromPresentInStartMail)
                                {
                                    if ((!bStartMarkerFound && IsStartMailMarkerFound(ref arrFileBytes, ref i32index))
                                        || (bStartMarkerFound && IsMBOXStartMarkerFound(ref arrFileBytes, ref i32index)))
                                    {
                                        lStartMailOffset = lEndMailOffset - 1;
                                        lEndSearchOffset = lStartMailOffset + 1;

                                        bSearchMail = true;
                                        bFromPresentInStartMail = true;
                                    }
                                }
                                else if (bSearchMail && (lEndSearchOffset >= 0)
                                    && (IsMessageIDMarkerFound(ref arrFileBytes, ref i32index) || IsMIMEMarkerFound(ref arrFileBytes, ref i32index)))
                                {
                                    bSearchMail = false;
                                    bFromPresentInStartMail = false;

                                    // A confirmed start that lies after the requested offset
                                    // closes the requested mail. Example: requested offset 5000
                                    // and next start marker at 9000 give lStartMailOffset 8999, so
                                    // the mail is stored as 5000 to 8999 with size 3999.
                                    if (lStartSearchOffset < lStartMailOffset)
                                    {
                                        objMailInfo = new MboxMailInfo();
                                        objMailInfo.m_lStartMailOffset = lStartSearchOffset;
                                        objMailInfo.m_lEndMailOffset = lStartMailOffset;
                                        objMailInfo.m_lSize = lStartMailOffset - lStartSearchOffset;
                                        objMailInfo.m_objMail_ID = p_objMailID;
                                        // The output name joins the destination path, the reader
                                        // GUID, a fresh GUID and the start offset, ending in
                                        // "_5000.eml" for offset 5000. The fresh GUID gives
                                        // repeated scans of one offset different names.
                                        objMailInfo.m_strEmlPath = m_objHelperClass.m_strDestinationPath + this.m_ReaderGuid.ToString() + System.Guid.NewGuid().ToString() + "_" + objMailInfo.m_lStartMailOffset.ToString() + ".eml";

                                        this.m_objAllMails.Add(p_objMailID.m_strMailID, objMailInfo);
                                        return true;
                                    }

                                    // A confirmed start at or before the requested offset is the
                                    // requested mail's own marker, so the search goes on from it
                                    // for the next one. Example: with offset 5000, the marker at
                                    // 5000 gives lStartMailOffset 4999, which is not after 5000,
                                    // so lStartSearchOffset becomes 5000 again and phase one
                                    // resumes.
                                    if (lEndSearchOffset >= 0)
                                    {
                                        bSearchMail = true;
                                        lStartSearchOffset = lEndSearchOffset;
                                        lStartMailOffset = -1;
                                        bFromPresentInStartMail = false;
                                    }
                                    else
                                    {
                                        lEndSearchOffset = lStartMailOffset = lStartSearchOffset = lEndSearchOffset = -1;
                                        bFromPresentInStartMail = false;
                                    }
                                }
                            }
                        }
                    }

                    // No later boundary was confirmed before the scan ended, so the mail is taken
                    // to run from its start offset to the end of the file.
                    if (lStartSearchOffset < lFileSize && !bMailHaveStartMarker)
                    {
                        objMailInfo = new MboxMailInfo();
                        objMailInfo.m_lStartMailOffset = lStartSearchOffset;
                        objMailInfo.m_lEndMailOffset = lFileSize;
                        objMailInfo.m_lSize = lFileSize - lStartSearchOffset;
                        objMailInfo.m_objMail_ID = p_objMailID;
                        objMailInfo.m_strEmlPath = m_objHelperClass.m_strDestinationPath + this.m_ReaderGuid.ToString() + System.Guid.NewGuid().ToString() + "_" + objMailInfo.m_lStartMailOffset.ToString() + ".eml";

                        this.m_objAllMails.Add(p_objMailID.m_strMailID, objMailInfo);
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors, including malformed IDs, are logged and end in a false return. The
                // finally block disposes the file on every path, including the early true returns.
                m_objHelperClass.m_objLogFile.Error(ex.Message + "\n" + ex.StackTrace);
            }
            finally
            {
                if (objFile != null)
                    objFile.Dispose();
            }
            return false;
        }

        /// <summary>
        /// Forwards an attachment object to attachmentFoundHandler when one is subscribed; with no
        /// subscriber the call does nothing.
        /// </summary>
        void m_objMailManipulator_eGetAttachment(object p_obj)
        {
            if (attachmentFoundHandler != null)
                attachmentFoundHandler(p_obj);
        }

        /// <summary>
        /// Publishes the current source file as one regular folder directly under m_objMailbox,
        /// with a new GUID as its ID and the file name as its name. Returns false when there is no
        /// source path, or when a non-null but empty LstFiles goes with a missing file. Otherwise
        /// it returns true, even if an exception was logged part way through. m_objMailbox must
        /// already be set, because its ID and name are copied.
        /// </summary>
        bool RaiseFolderFoundEvent()
        {
            string strSource = m_objHelperClass.GetSourceFilePath();
            try
            {
                string strName = null;
                if (string.IsNullOrEmpty(strSource))
                    return false;
                if (LstFiles != null && LstFiles.Count == 0 && !File.Exists(strSource))
                    return false;
                strName = Path.GetFileName(strSource);

                m_objFolder = new Folder();
                m_objFolder.m_objFolderID = new TORTEZA.SysMessagingItems.FolderID();
                m_objFolder.m_objFolderID.m_objMailboxId = m_objMailbox.m_objMailboxID;
                m_objFolder.m_objFolderID.m_strFolderID = System.Guid.NewGuid().ToString();
                m_objFolder.m_strFolderName = strName;
                m_objFolder.m_folderPath = strSource;
                m_objFolder.m_strMailboxName = m_objMailbox.m_strMailboxName;
                m_objFolder.m_FolderType = FolderType.eRegularFolder;
                m_objFolder.m_parentFolderID = m_objMailbox.m_objMailboxID.m_strMailboxID;

                // Advanced scans keep each published folder in ScannedFolderList, keyed by its
                // folder ID.
                if (m_objScanType == ScanType.eAdVanceScan)
                {
                    FolderObject objFldr = new FolderObject(m_objFolder);
                    ScannedFolderList.Add(m_objFolder.m_objFolderID.m_strFolderID, objFldr);
                }

                // Raised last, so handlers receive a folder with all of its fields set.
                if (folderFound != null)
                    folderFound(m_objFolder);
            }
            catch (Exception ex)
            {
                m_objHelperClass.m_objLogFile.Error(ex.Message + "\n" + ex.StackTrace);
            }
            return true;
        }

        /// <summary>
        /// Publishes a named folder, such as the default "Mails" folder, as f_objFolder, while
        /// m_objFolder keeps describing the source file. m_objFolder must already exist because its
        /// ID is read. The parent depends on mode: the mailbox for a top-level file, the last
        /// recorded folder in folder mode, or m_strParentFolderID for a child reader.
        /// </summary>
        bool RaiseFolderFoundEvent(string p_strFolderName)
        {
            string strSource = m_objHelperClass.GetSourceFilePath();
            try
            {
                string strName = null;
                if (string.IsNullOrEmpty(strSource))
                    return false;
                if (LstFiles != null && LstFiles.Count == 0 && !File.Exists(strSource))
                    return false;
                strName = Path.GetFileName(strSource);

                f_objFolder = new Folder();
                if (!isChildClass && Usingfoldermode == false)
                    f_objFolder.m_parentFolderID = m_objMailbox.m_objMailboxID.m_strMailboxID;
                else if (!isChildClass && Usingfoldermode == true)
                {
                    FolderInfo objfolder = null;
                    // Only the final entry the enumeration yields is kept, so in folder mode the
                    // new folder is parented to the last FolderInfo enumerated.
                    foreach (KeyValuePair<string, FolderInfo> folder in Foldermodefileadded)
                    {
                        objfolder = folder.Value;
                    }
                    if (objfolder.Id != null)
                        f_objFolder.m_parentFolderID = objfolder.Id;
                }
                else
                    f_objFolder.m_parentFolderID = m_strParentFolderID;

                // Once a folder object has been added in folder mode, folders that would sit
                // directly under the mailbox are placed under m_currentfolderobjectid instead.
                if (m_FolderObjectAdded && f_objFolder.m_parentFolderID == m_objMailbox.m_objMailboxID.m_strMailboxID)
                    f_objFolder.m_parentFolderID = m_currentfolderobjectid;

                f_objFolder.m_objFolderID = new TORTEZA.SysMessagingItems.FolderID();
                f_objFolder.m_objFolderID.m_objMailboxId = m_objMailbox.m_objMailboxID;
                // By default the named folder reuses m_objFolder's ID, so both describe one
                // folder; HasFolder true gives it a new GUID instead.
                f_objFolder.m_objFolderID.m_strFolderID = m_objFolder.m_objFolderID.m_strFolderID;
                if (HasFolder == true)
                {
                    f_objFolder.m_objFolderID.m_strFolderID = System.Guid.NewGuid().ToString();
                }
                f_objFolder.m_strFolderName = p_strFolderName;
                // The display path is the mailbox name plus the folder name, for example
                // "box.mbox\Mails", and it is also the key used in FoldrPathToIDMap below.
                f_objFolder.m_folderPath = m_objMailbox.m_strMailboxName + "\\" + p_strFolderName;
                f_objFolder.m_strMailboxName = m_objMailbox.m_strMailboxName;
                f_objFolder.m_FolderType = FolderType.eRegularFolder;

                // FolderInfo mirrors the folder for LstFolders, but its Path is the source file
                // rather than the display path.
                FolderInfo objFolder = new FolderInfo();
                objFolder.Id = f_objFolder.m_objFolderID.m_strFolderID;
                objFolder.Name = p_strFolderName;
                objFolder.Path = strSource;
                objFolder.ParentId = f_objFolder.m_parentFolderID;

                // A pending IsFolderContainData flag resets the item count on both folder objects
                // once and is then cleared.
                if (IsFolderContainData)
                {
                    f_objFolder.FolderItemCount = m_objFolder.FolderItemCount = 0;
                    IsFolderContainData = false;
                }

                if (m_objScanType == ScanType.eAdVanceScan)
                {
                    FolderObject objFldr = new FolderObject(f_objFolder);
                    // The ContainsKey guard matters because the ID can be shared with m_objFolder,
                    // which RaiseFolderFoundEvent() may already have added under that key.
                    if (!ScannedFolderList.ContainsKey(f_objFolder.m_objFolderID.m_strFolderID))
                        ScannedFolderList.Add(f_objFolder.m_objFolderID.m_strFolderID, objFldr);

                    // Advanced scans append the source file and its FolderInfo to LstFiles and
                    // LstFolders together, keeping the two lists in step.
                    LstFiles.Add(strSource);
                    LstFolders.Add(objFolder);
                }

                // Copies the final ID back, so that even after a fresh GUID m_objFolder and
                // f_objFolder share one ID.
                m_objFolder.m_objFolderID.m_strFolderID = f_objFolder.m_objFolderID.m_strFolderID;

                if (folderFound != null)
                    folderFound(f_objFolder);

                // The map stores m_objFolder, not f_objFolder. Lookups elsewhere in this file
                // assign the stored object to m_objFolder.
                if (FoldrPathToIDMap != null && !FoldrPathToIDMap.ContainsKey(f_objFolder.m_folderPath))
                    FoldrPathToIDMap.Add(f_objFolder.m_folderPath, m_objFolder);
            }
            catch (Exception ex)
            {
                m_objHelperClass.m_objLogFile.Error(ex.Message + "\n" + ex.StackTrace);
            }
            return true;
        }

        /// <summary>
        /// Creates the folder for the current source file and then lists its items through
        /// GetFolderItems; unlike the folder overloads it does not raise folderFound. The parent is
        /// the mailbox unless this is a child reader, which uses m_strParentFolderID. Returns false
        /// on a missing source, as the overloads do, and true otherwise, including after a logged
        /// exception.
        /// </summary>
        bool LoadMails()
        {
            string strSource = m_objHelperClass.GetSourceFilePath();
            try
            {
                string strName = null;
                if (string.IsNullOrEmpty(strSource))
                    return false;
                if (LstFiles != null && LstFiles.Count == 0 && !File.Exists(strSource))
                    return false;
                strName = Path.GetFileName(strSource);

                f_objFolder = new Folder();
                if (!isChildClass)
                    f_objFolder.m_parentFolderID = m_objMailbox.m_objMailboxID.m_strMailboxID;
                else
                    f_objFolder.m_parentFolderID = m_strParentFolderID;

                f_objFolder.m_objFolderID = new TORTEZA.SysMessagingItems.FolderID();
                f_objFolder.m_objFolderID.m_objMailboxId = m_objMailbox.m_objMailboxID;
                f_objFolder.m_objFolderID.m_strFolderID = System.Guid.NewGuid().ToString();
                f_objFolder.m_folderPath = strSource;
                f_objFolder.m_strMailboxName = m_objMailbox.m_strMailboxName;
                f_objFolder.m_FolderType = FolderType.eRegularFolder;

                if (m_objScanType == ScanType.eAdVanceScan)
                {
                    FolderObject objFldr = new FolderObject(f_objFolder);
                    ScannedFolderList.Add(f_objFolder.m_objFolderID.m_strFolderID, objFldr);
                }

                // RaiseMailBoxFoundEvent(string, bool) checks HasFolder right after this returns
                // to decide whether to add the default "Mails" folder.
                GetFolderItems(f_objFolder.m_objFolderID);
            }
            catch (Exception ex)
            {
                m_objHelperClass.m_objLogFile.Error(ex.Message + "\n" + ex.StackTrace);
            }

            return true;
        }
        /// <summary>
        /// Folder-mode overload. It publishes a folder described by an existing FolderInfo, keeping
        /// its ID, path and parent, then lists the folder's items. Afterwards it records whether
        /// any folder was found. It switches the reader into folder mode and sets
        /// m_FolderObjectAdded at the end, which changes how RaiseFolderFoundEvent(string) chooses
        /// parents afterwards.
        /// </summary>
        bool RaiseFolderFoundEvent(FolderInfo p_objFolder)
        {
            string strSource = p_objFolder.Path;
            try
            {
                string strName = null;
                if (string.IsNullOrEmpty(strSource))
                    return false;
                if (LstFiles != null && LstFiles.Count == 0 && !File.Exists(strSource))
                    return false;
                strName = Path.GetFileName(strSource);

                m_objFolder = new Folder();
                m_objFolder.m_objFolderID = new TORTEZA.SysMessagingItems.FolderID();
                m_objFolder.m_objFolderID.m_objMailboxId = m_objMailbox.m_objMailboxID;
                m_objFolder.m_objFolderID.m_strFolderID = p_objFolder.Id;
                m_objFolder.m_strFolderName = strName;
                m_objFolder.m_folderPath = p_objFolder.Path;
                m_objFolder.m_strMailboxName = m_objMailbox.m_strMailboxName;
                m_objFolder.m_FolderType = FolderType.eRegularFolder;
                m_objFolder.m_parentFolderID = p_objFolder.ParentId;
                if (m_objScanType == ScanType.eAdVanceScan)
                {
                    FolderObject objFldr = new FolderObject(m_objFolder);
                    ScannedFolderList.Add(m_objFolder.m_objFolderID.m_strFolderID, objFldr);
                }

                // Keyed by the full file path, the same form QuickScan_GetMailInfo looks up first.
                if (FoldrPathToIDMap != null && !FoldrPathToIDMap.ContainsKey(m_objFolder.m_folderPath))
                    FoldrPathToIDMap.Add(m_objFolder.m_folderPath, m_objFolder);

                if (folderFound != null)
                    folderFound(m_objFolder);
                Usingfoldermode = true;
                // Each path is recorded once. Foldermodefileadded is what
                // RaiseFolderFoundEvent(string) enumerates to find a parent, and AddedFileList
                // maps the folder ID back to its path.
                if (!Foldermodefileadded.ContainsKey(m_objFolder.m_folderPath))
                {
                    Foldermodefileadded.Add(m_objFolder.m_folderPath, p_objFolder);
                    if (!AddedFileList.ContainsKey(p_objFolder.Id))
                        AddedFileList.Add(p_objFolder.Id, m_objFolder.m_folderPath);
                }
                // HasFolder is cleared before GetFolderItems and read after it. If it is still
                // false, the mailbox and folder IDs go into NonTakeOutFile and the folder's path
                // into NonTakeoutfilesname.
                HasFolder = false;
                GetFolderItems(m_objFolder.m_objFolderID);
                if (HasFolder == false)
                {
                    if (NonTakeOutFile != null && m_objMailbox != null)
                    {
                        NonTakeOutFile.Add(m_objMailbox.m_objMailboxID.m_strMailboxID);
                        NonTakeOutFile.Add(m_objFolder.m_objFolderID.m_strFolderID);
                        if (!NonTakeoutfilesname.ContainsKey(m_objFolder.m_objFolderID.m_strFolderID))
                            NonTakeoutfilesname.Add(m_objFolder.m_objFolderID.m_strFolderID, m_objFolder.m_folderPath);
                    }
                }

                m_FolderObjectAdded = true;


            }
            catch (Exception ex)
            {
                m_objHelperClass.m_objLogFile.Error(ex.Message + "\n" + ex.StackTrace);
            }
            return true;
        }

        /// <summary>
        /// Publishes a mailbox for a file path, remembers the path in SelectedFile and loads its
        /// mails. When loading finds no folder, it adds a default folder named "Mails".
        /// CurrentFilePath is set before the name check, so it changes even when the method returns
        /// false.
        /// </summary>
        bool RaiseMailBoxFoundEvent(string FileName, bool flag)
        {
            if (string.IsNullOrEmpty(FileName))
                return false;
            CurrentFilePath = FileName;
            string strName = Path.GetFileName(FileName);
            if (string.IsNullOrEmpty(strName))
                return false;

            m_objMailbox = new Mailbox();

            m_objMailbox.m_objMailboxID = new MailboxID();
            m_objMailbox.m_objMailboxID.m_strReaderID = this.m_ReaderGuid.ToString();
            m_objMailbox.m_objMailboxID.m_strMailboxID = System.Guid.NewGuid().ToString();
            m_objMailbox.m_strMailboxName = strName;

            if (mailboxFoundHandler != null)
                mailboxFoundHandler(m_objMailbox);
            // SelectedFile maps the new mailbox ID back to the file it came from.
            if (!SelectedFile.ContainsKey(m_objMailbox.m_objMailboxID.m_strMailboxID))
                SelectedFile.Add(m_objMailbox.m_objMailboxID.m_strMailboxID, FileName);
            // HasFolder is reset so that the check after LoadMails reflects only this file.
            HasFolder = false;
            LoadMails();
            if (HasFolder == false)
            {
                // isChildClass must be false before the call, so that
                // RaiseFolderFoundEvent(string) takes one of its top-level branches rather than
                // using m_strParentFolderID.
                isChildClass = false;
                NonTakeOutFile.Add(m_objMailbox.m_objMailboxID.m_strMailboxID);
                RaiseFolderFoundEvent("Mails");
            }
            return true;
        }

        /// <summary>
        /// Publishes a mailbox for the helper's current source file, named by
        /// GetNameFromSourceFilePath, then loads its folder and items through LoadMails; no default
        /// folder is added here.
        /// </summary>
        bool RaiseMailBoxFoundEvent()
        {
            string strSource = m_objHelperClass.GetSourceFilePath();
            CurrentFilePath = strSource;
            if (string.IsNullOrEmpty(strSource))
                return false;

            string strName = m_objHelperClass.GetNameFromSourceFilePath();
            if (string.IsNullOrEmpty(strName))
                return false;

            m_objMailbox = new Mailbox();

            m_objMailbox.m_objMailboxID = new MailboxID();
            m_objMailbox.m_objMailboxID.m_strReaderID = this.m_ReaderGuid.ToString();
            m_objMailbox.m_objMailboxID.m_strMailboxID = System.Guid.NewGuid().ToString();
            m_objMailbox.m_strMailboxName = strName;

            if (mailboxFoundHandler != null)
                mailboxFoundHandler(m_objMailbox);

            LoadMails();
            return true;
        }

        /// <summary>
        /// Publishes a mailbox without loading any mails. The path parameter is only checked for
        /// being empty; the name still comes from the helper's current source path.
        /// </summary>
        bool RaiseMailBoxFoundEvent(string p_strFilePath)
        {
            string strSource = p_strFilePath;
            if (string.IsNullOrEmpty(strSource))
                return false;

            string strName = m_objHelperClass.GetNameFromSourceFilePath();
            if (string.IsNullOrEmpty(strName))
                return false;

            m_objMailbox = new Mailbox();

            m_objMailbox.m_objMailboxID = new MailboxID();
            m_objMailbox.m_objMailboxID.m_strReaderID = this.m_ReaderGuid.ToString();
            m_objMailbox.m_objMailboxID.m_strMailboxID = System.Guid.NewGuid().ToString();
            m_objMailbox.m_strMailboxName = strName;

            if (mailboxFoundHandler != null)
                mailboxFoundHandler(m_objMailbox);
            return true;
        }

        /// <summary>
        /// Polls each worker's done event with a zero timeout, so it returns at once. The result is
        /// true only when every event is signalled, and false at the first one that is not or when
        /// m_objThreadParams is empty.
        /// </summary>
        bool AllThreadsCompleted()
        {
            bool bRetVal = false;
            for (int i32Count = 0; i32Count < m_objThreadParams.Length; i32Count++)
            {
                if (!m_objThreadParams[i32Count].m_doneEvent.WaitOne(0, false))
                {
                    bRetVal = false;
                    break;
                }
                bRetVal = true;
            }

            return bRetVal;
        }
        /// <summary>
        /// Scans one chunk of the source file, from m_lStartChunk up to m_lEndChunk, and enqueues
        /// the offset range of each mail found on m_objQMailObjToWrite. Instead of signalling
        /// m_objQOptimizationEvent, it starts a ThreadProcWriteAllMailsInQ work item whenever more
        /// than 1000 ranges are queued. Before returning, it waits on the done event of the last
        /// such item.
        /// </summary>
        void SearchMailsForFldr(object p_objThreadParams)
        {
            ThreadParams objThreadParams = (ThreadParams)p_objThreadParams;
            m_objHelperClass.m_objLogFile.Info(@"MailAnalyser -> SearchMails()");

            CFile objFile = null;
            long lStartOffset = objThreadParams.m_lStartChunk;
            byte[] arrFileBytes = null;
            int nReadSize = 1048576;
            // Scan state: with bSearchMail false the scan looks for a mail's first start marker.
            // Then, while bFromPresentInStartMail is false, it looks for the next start marker as
            // a candidate end, and after that for a Message-ID or MIME marker that confirms the
            // candidate.
            bool bSearchMail = false;
            bool bFromPresentInStartMail = false;
            long lStartMailOffset = -1;
            long lEndMailOffset = -1;
            long lEndSearchOffset = -1;
            string strHash = string.Empty;
            MboxMailInfo objMailBoxInfo = null;
            // Index 0 for the file-start check below; it is a separate variable because the marker
            // tests take the index by ref.
            int nSearchBytesUsed = 0;
            bool bStartMarkerFound = false;
            ThreadParams objNewThreadParam = null;
            try
            {
                objFile = new CFile(m_objHelperClass.GetSourceFilePath());
                if (!objFile.OpenFile())
                    return;

                while (lStartOffset + 11 <= objThreadParams.m_lEndChunk && !m_bStopProcess)
                {
                    arrFileBytes = null;
                    // Steps back 10 bytes before each read, so the new buffer starts 10 bytes
                    // before the position reached and the end of the previous chunk is scanned
                    // again. Offsets of 10 or less are read from where they are.
                    if ((lStartOffset - 10) > 0)
                        lStartOffset -= 10;
                    if (objFile.ReadData(out arrFileBytes, (ulong)lStartOffset, (uint)nReadSize))
                    {
                        // Only a read that starts at file offset 0 tests whether the file opens
                        // with the mbox start marker. A hit makes every later boundary test in
                        // this call use IsMBOXStartMarkerFound instead of IsStartMailMarkerFound.
                        if (lStartOffset == 0)
                        {
                            if (IsMBOXStartMarkerFound(ref arrFileBytes, ref nSearchBytesUsed))
                                bStartMarkerFound = true;
                        }
                        // lStartOffset advances with i32Count, so it holds the file offset of the
                        // byte being tested.
                        for (int i32Count = 0; i32Count < arrFileBytes.Length; i32Count++, lStartOffset++)
                        {
                            // The final 12 bytes stay as look-ahead. Adding 12 moves the file
                            // position to the end of the buffer, and the next read steps back 10
                            // from there.
                            if ((i32Count + 12 >= arrFileBytes.Length) || m_bStopProcess)
                            {
                                lStartOffset += 12;
                                break;
                            }
                            // Candidate end: a later start marker that isValidFrom accepts,
                            // checked from two bytes past the current offset up to the chunk end.
                            // The current mail ends one byte before the marker, and the next mail
                            // would begin at it.
                            if (bSearchMail && !bFromPresentInStartMail)
                            {
                                if ((!bStartMarkerFound && IsStartMailMarkerFound(ref arrFileBytes, ref i32Count))
                                    || (bStartMarkerFound && IsMBOXStartMarkerFound(ref arrFileBytes, ref i32Count)))
                                {
                                    if (isValidFrom(objFile, (lStartOffset + 2), objThreadParams.m_lEndChunk))
                                    {
                                        lEndMailOffset = lStartOffset - 1;
                                        lEndSearchOffset = lEndMailOffset + 1;

                                        bSearchMail = true;
                                        bFromPresentInStartMail = true;
                                    }
                                }
                            }

                            else if (bSearchMail && (lEndMailOffset > 0)
                                && (IsMessageIDMarkerFound(ref arrFileBytes, ref i32Count) || IsMIMEMarkerFound(ref arrFileBytes, ref i32Count)))
                            {
                                // Confirmation of the candidate by a Message-ID or MIME marker.
                                // Example: a mail opened at 0 with a valid marker at 4096 gets end
                                // 4095, so the range 0 to 4095 of size 4095 is enqueued and the
                                // next mail starts at 4096.
                                bSearchMail = false;
                                bFromPresentInStartMail = false;

                                if (lStartMailOffset < lEndMailOffset)
                                {
                                    objMailBoxInfo = new MboxMailInfo();
                                    objMailBoxInfo.m_lStartMailOffset = lStartMailOffset;
                                    objMailBoxInfo.m_lEndMailOffset = lEndMailOffset;
                                    objMailBoxInfo.m_lSize = lEndMailOffset - lStartMailOffset;

                                    m_objQMailObjToWrite.Enqueue(objMailBoxInfo);
                                    m_objHelperClass.m_objLogFile.Error("Mail Enqueue Count" + m_objQMailObjToWrite.Count.ToString());
                                    // Past 1000 queued ranges, a ThreadProcWriteAllMailsInQ item
                                    // is queued with its own unsignalled ManualResetEvent, after
                                    // m_objFolder is switched to the folder mapped to the current
                                    // source path. objNewThreadParam keeps only the latest item,
                                    // which is the one waited on in finally.
                                    if (m_objQMailObjToWrite.Count > 1000)
                                    {
                                        objNewThreadParam = new ThreadParams();
                                        objNewThreadParam.m_doneEvent = new ManualResetEvent(false);
                                        if (FoldrPathToIDMap.ContainsKey(m_objHelperClass.m_strSourceFilePath))
                                            m_objFolder = FoldrPathToIDMap[m_objHelperClass.m_strSourceFilePath];
                                        ThreadPool.QueueUserWorkItem(this.ThreadProcWriteAllMailsInQ, objNewThreadParam);
                                    }
                                }

                                // The candidate becomes the start of the next mail, and
                                // bSearchMail stays true, so the search goes straight to finding
                                // that mail's end.
                                if (lEndSearchOffset >= 0)
                                {
                                    bSearchMail = true;
                                    lStartMailOffset = lEndSearchOffset;
                                    lEndMailOffset = -1;
                                }
                                else
                                {
                                    lEndSearchOffset = lStartMailOffset = lEndMailOffset = lEndSearchOffset = -1;
                                }
                            }
                            else if (!bSearchMail)
                            {
                                // No mail is open yet: the first start marker seen opens one at
                                // the current offset, with no candidate end.
                                if ((!bStartMarkerFound && IsStartMailMarkerFound(ref arrFileBytes, ref i32Count))
                                    || (bStartMarkerFound && IsMBOXStartMarkerFound(ref arrFileBytes, ref i32Count)))
                                {
                                    if (bSearchMail)
                                    {
                                        if (lEndSearchOffset < 0)
                                            lEndSearchOffset = lStartOffset - 1;
                                    }
                                    else
                                    {
                                        lEndSearchOffset = -1;
                                        lStartMailOffset = lStartOffset;
                                        bSearchMail = true;
                                        bFromPresentInStartMail = false;
                                    }
                                }
                            }
                        }
                    }
                }

                // Runs only when a mail is open and no candidate end has been chosen
                // (lEndMailOffset is -1). The range from that mail's start is scanned again up to
                // the chunk end. Whichever mail is still open afterwards is recorded as running to
                // m_lTotalFileSize.
                if ((lStartMailOffset >= 0) && (lStartMailOffset < objThreadParams.m_lTotalFileSize)
                    && (lEndMailOffset == -1) && bSearchMail)
                {
                    lStartOffset = lStartMailOffset;
                    bFromPresentInStartMail = false;

                    bool bMailHaveStartMarker = false;
                    while (lStartOffset + 11 <= objThreadParams.m_lEndChunk && !m_bStopProcess && !bMailHaveStartMarker)
                    {
                        if ((lStartOffset - 10) > 0)
                            lStartOffset -= 10;
                        if (objFile.ReadData(out arrFileBytes, (ulong)lStartOffset, (uint)nReadSize))
                        {
                            for (int i32Count = 0; i32Count < arrFileBytes.Length; i32Count++, lStartOffset++)
                            {
                                if ((i32Count + 12 >= arrFileBytes.Length) || m_bStopProcess)
                                {
                                    lStartOffset += 12;
                                    break;
                                }

                                // This rescan does not call isValidFrom, so any start marker can
                                // serve as the candidate end here.
                                if (bSearchMail && !bFromPresentInStartMail)
                                {
                                    if ((!bStartMarkerFound && IsStartMailMarkerFound(ref arrFileBytes, ref i32Count))
                                        || (bStartMarkerFound && IsMBOXStartMarkerFound(ref arrFileBytes, ref i32Count)))
                                    {
                                        lEndMailOffset = lStartOffset - 1;
                                        lEndSearchOffset = lEndMailOffset + 1;

                                        bSearchMail = true;
                                        bFromPresentInStartMail = true;
                                    }
                                }
                                else if (bSearchMail && (lEndMailOffset > 0)
                                    && (IsMessageIDMarkerFound(ref arrFileBytes, ref i32Count) || IsMIMEMarkerFound(ref arrFileBytes, ref i32Count)))
                                {
                                    bSearchMail = false;
                                    bFromPresentInStartMail = false;

                                    // Confirmed ranges are queued under the same 1000-entry
                                    // trigger as in the main pass.
                                    if (lStartMailOffset < lEndMailOffset)
                                    {
                                        objMailBoxInfo = new MboxMailInfo();
                                        objMailBoxInfo.m_lStartMailOffset = lStartMailOffset;
                                        objMailBoxInfo.m_lEndMailOffset = lEndMailOffset;
                                        objMailBoxInfo.m_lSize = lEndMailOffset - lStartMailOffset;

                                        m_objQMailObjToWrite.Enqueue(objMailBoxInfo);
                                        if (m_objQMailObjToWrite.Count > 1000)
                                        {
                                            objNewThreadParam = new ThreadParams();
                                            objNewThreadParam.m_doneEvent = new ManualResetEvent(false);
                                            if (FoldrPathToIDMap.ContainsKey(m_objHelperClass.m_strSourceFilePath))
                                                m_objFolder = FoldrPathToIDMap[m_objHelperClass.m_strSourceFilePath];
                                            ThreadPool.QueueUserWorkItem(this.ThreadProcWriteAllMailsInQ, objNewThreadParam);
                                        }
                                    }

                                    if (lEndSearchOffset >= 0)
                                    {
                                        bSearchMail = true;
                                        lStartMailOffset = lEndSearchOffset;
                                        lEndMailOffset = -1;
                                        bFromPresentInStartMail = false;
                                    }
                                    else
                                    {
                                        lEndSearchOffset = lStartMailOffset = lEndMailOffset = lEndSearchOffset = -1;
                                        bFromPresentInStartMail = false;
                                    }
                                }
                            }
                        }
                    }

                    // The mail still open at this point is queued as ending at the file's total
                    // size, not at the chunk end.
                    if (lStartMailOffset < objThreadParams.m_lTotalFileSize && !bMailHaveStartMarker)
                    {
                        objMailBoxInfo = new MboxMailInfo();
                        objMailBoxInfo.m_lStartMailOffset = lStartMailOffset;
                        objMailBoxInfo.m_lEndMailOffset = objThreadParams.m_lTotalFileSize;
                        objMailBoxInfo.m_lSize = objThreadParams.m_lTotalFileSize - lStartMailOffset;

                        m_objQMailObjToWrite.Enqueue(objMailBoxInfo);
                        if (m_objQMailObjToWrite.Count > 1000)
                        {
                            objNewThreadParam = new ThreadParams();
                            objNewThreadParam.m_doneEvent = new ManualResetEvent(false);
                            if (FoldrPathToIDMap.ContainsKey(m_objHelperClass.m_strSourceFilePath))
                                m_objFolder = FoldrPathToIDMap[m_objHelperClass.m_strSourceFilePath];
                            ThreadPool.QueueUserWorkItem(this.ThreadProcWriteAllMailsInQ, objNewThreadParam);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                m_objHelperClass.m_objLogFile.Error(ex.Message + "\n" + ex.StackTrace);
            }
            finally
            {
                // Disposes the file first, then blocks until the done event of the last writer
                // item this thread queued is set. If no item was queued, there is nothing to wait
                // for.
                if (objFile != null)
                    objFile.Dispose();
                if (objNewThreadParam != null)
                {
                    objNewThreadParam.m_doneEvent.WaitOne();
                }
            }
        }
        /// <summary>
        /// Same chunk scan as SearchMailsForFldr, except that each enqueued range sets
        /// m_objQOptimizationEvent and rejected From lines are counted in SkipFromcount. The
        /// finally block sets m_doneEvent, which AllThreadsCompleted polls, and sets
        /// m_objQOptimizationEvent once more. Both happen on normal and on exceptional exit.
        /// </summary>
        void ThreadProcSearchMails(object p_objThreadParams)
        {
            ThreadParams objThreadParams = (ThreadParams)p_objThreadParams;
            m_objHelperClass.m_objLogFile.Info(@"MailAnalyser -> SearchMails()");

            CFile objFile = null;
            long lStartOffset = objThreadParams.m_lStartChunk;
            byte[] arrFileBytes = null;
            int nReadSize = 1048576;
            bool bSearchMail = false;
            bool bFromPresentInStartMail = false;
            long lStartMailOffset = -1;
            long lEndMailOffset = -1;
            long lEndSearchOffset = -1;
            string strHash = string.Empty;
            MboxMailInfo objMailBoxInfo = null;
            int nBytesUsed = -1;
            int nSearchBytesUsed = 0;
            bool bStartMarkerFound = false;
            try
            {
                objFile = new CFile(m_objHelperClass.GetSourceFilePath());
                if (!objFile.OpenFile())
                    return;

                while (lStartOffset + 11 <= objThreadParams.m_lEndChunk && !m_bStopProcess)
                {
                    arrFileBytes = null;
                    if ((lStartOffset - 10) > 0)
                        lStartOffset -= 10;
                    if (objFile.ReadData(out arrFileBytes, (ulong)lStartOffset, (uint)nReadSize))
                    {
                        if (lStartOffset == 0)
                        {
                            if (IsMBOXStartMarkerFound(ref arrFileBytes, ref nSearchBytesUsed))
                                bStartMarkerFound = true;
                        }
                        for (int i32Count = 0; i32Count < arrFileBytes.Length; i32Count++, lStartOffset++)
                        {
                            if ((i32Count + 12 >= arrFileBytes.Length) || m_bStopProcess)
                            {
                                lStartOffset += 12;
                                break;
                            }

                            if (bSearchMail && !bFromPresentInStartMail)
                            {
                                if ((!bStartMarkerFound && IsStartMailMarkerFound(ref arrFileBytes, ref i32Count))
                                    || (bStartMarkerFound && IsMBOXStartMarkerFound(ref arrFileBytes, ref i32Count)))
                                {
                                    // The candidate must pass isValidFrom. A rejected marker is
                                    // counted in SkipFromcount and logged, and the scan goes on
                                    // looking for the next marker.
                                    if (isValidFrom(objFile, (lStartOffset + 2), objThreadParams.m_lEndChunk))
                                    {
                                        lEndMailOffset = lStartOffset - 1;
                                        lEndSearchOffset = lEndMailOffset + 1;

                                        bSearchMail = true;
                                        bFromPresentInStartMail = true;
                                    }
                                    else
                                    {

                                        SkipFromcount += 1;
                                        m_objHelperClass.m_objLogFile.Error("start Offset==>" + lStartOffset.ToString() + 2.ToString() + "End Offset==>" + objThreadParams.m_lEndChunk.ToString());
                                        m_objHelperClass.m_objLogFile.Error("Skipp Count" + SkipFromcount.ToString());
                                    }
                                }
                            }

                            else if (bSearchMail && (lEndMailOffset > 0)
                                && (IsMessageIDMarkerFound(ref arrFileBytes, ref i32Count) || IsMIMEMarkerFound(ref arrFileBytes, ref i32Count)))
                            {
                                bSearchMail = false;
                                bFromPresentInStartMail = false;

                                if (lStartMailOffset < lEndMailOffset)
                                {
                                    objMailBoxInfo = new MboxMailInfo();
                                    objMailBoxInfo.m_lStartMailOffset = lStartMailOffset;
                                    objMailBoxInfo.m_lEndMailOffset = lEndMailOffset;
                                    objMailBoxInfo.m_lSize = lEndMailOffset - lStartMailOffset;

                                    m_objQMailObjToWrite.Enqueue(objMailBoxInfo);
                                    // Signalled after every enqueue rather than in batches, waking
                                    // whatever waits on this event.
                                    m_objQOptimizationEvent.Set();
                                }

                                if (lEndSearchOffset >= 0)
                                {
                                    bSearchMail = true;
                                    lStartMailOffset = lEndSearchOffset;
                                    lEndMailOffset = -1;
                                }
                                else
                                {
                                    lEndSearchOffset = lStartMailOffset = lEndMailOffset = lEndSearchOffset = -1;
                                }
                            }
                            else if (!bSearchMail)
                            {
                                if ((!bStartMarkerFound && IsStartMailMarkerFound(ref arrFileBytes, ref i32Count))
                                    || (bStartMarkerFound && IsMBOXStartMarkerFound(ref arrFileBytes, ref i32Count)))
                                {
                                    if (bSearchMail)
                                    {
                                        if (lEndSearchOffset < 0)
                                            lEndSearchOffset = lStartOffset - 1;
                                    }
                                    else
                                    {
                                        lEndSearchOffset = -1;
                                        lStartMailOffset = lStartOffset;
                                        bSearchMail = true;
                                        bFromPresentInStartMail = false;
                                    }
                                }
                            }
                        }
                    }
                }

                // Tail pass as in SearchMailsForFldr. Only an open mail with no candidate end is
                // rescanned from its start, without isValidFrom, and the mail still open
                // afterwards is queued as ending at m_lTotalFileSize.
                if ((lStartMailOffset >= 0) && (lStartMailOffset < objThreadParams.m_lTotalFileSize)
                    && (lEndMailOffset == -1) && bSearchMail)
                {
                    lStartOffset = lStartMailOffset;
                    bFromPresentInStartMail = false;

                    bool bMailHaveStartMarker = false;
                    while (lStartOffset + 11 <= objThreadParams.m_lEndChunk && !m_bStopProcess && !bMailHaveStartMarker)
                    {
                        if ((lStartOffset - 10) > 0)
                            lStartOffset -= 10;
                        if (objFile.ReadData(out arrFileBytes, (ulong)lStartOffset, (uint)nReadSize))
                        {
                            for (int i32Count = 0; i32Count < arrFileBytes.Length; i32Count++, lStartOffset++)
                            {
                                if ((i32Count + 12 >= arrFileBytes.Length) || m_bStopProcess)
                                {
                                    lStartOffset += 12;
                                    break;
                                }

                                if (bSearchMail && !bFromPresentInStartMail)
                                {
                                    if ((!bStartMarkerFound && IsStartMailMarkerFound(ref arrFileBytes, ref i32Count))
                                        || (bStartMarkerFound && IsMBOXStartMarkerFound(ref arrFileBytes, ref i32Count)))
                                    {
                                        lEndMailOffset = lStartOffset - 1;
                                        lEndSearchOffset = lEndMailOffset + 1;

                                        bSearchMail = true;
                                        bFromPresentInStartMail = true;
                                    }
                                }
                                else if (bSearchMail && (lEndMailOffset > 0)
                                    && (IsMessageIDMarkerFound(ref arrFileBytes, ref i32Count) || IsMIMEMarkerFound(ref arrFileBytes, ref i32Count)))
                                {
                                    bSearchMail = false;
                                    bFromPresentInStartMail = false;

                                    if (lStartMailOffset < lEndMailOffset)
                                    {
                                        objMailBoxInfo = new MboxMailInfo();
                                        objMailBoxInfo.m_lStartMailOffset = lStartMailOffset;
                                        objMailBoxInfo.m_lEndMailOffset = lEndMailOffset;
                                        objMailBoxInfo.m_lSize = lEndMailOffset - lStartMailOffset;

                                        m_objQMailObjToWrite.Enqueue(objMailBoxInfo);
                                        m_objQOptimizationEvent.Set();
                                    }

                                    if (lEndSearchOffset >= 0)
                                    {
                                        bSearchMail = true;
                                        lStartMailOffset = lEndSearchOffset;
                                        lEndMailOffset = -1;
                                        bFromPresentInStartMail = false;
                                    }
                                    else
                                    {
                                        lEndSearchOffset = lStartMailOffset = lEndMailOffset = lEndSearchOffset = -1;
                                        bFromPresentInStartMail = false;
                                    }
                                }
                            }
                        }
                    }

                    if (lStartMailOffset < objThreadParams.m_lTotalFileSize && !bMailHaveStartMarker)
                    {
                        objMailBoxInfo = new MboxMailInfo();
                        objMailBoxInfo.m_lStartMailOffset = lStartMailOffset;
                        objMailBoxInfo.m_lEndMailOffset = objThreadParams.m_lTotalFileSize;
                        objMailBoxInfo.m_lSize = objThreadParams.m_lTotalFileSize - lStartMailOffset;

                        m_objQMailObjToWrite.Enqueue(objMailBoxInfo);
                        m_objQOptimizationEvent.Set();
                    }
                }
            }
            catch (Exception ex)
            {
                m_objHelperClass.m_objLogFile.Error(ex.Message + "\n" + ex.StackTrace);
            }
            finally
            {
                if (objFile != null)
                    objFile.Dispose();
                // Set on every exit, including the early return when OpenFile fails, because a
                // return inside try still runs finally; AllThreadsCompleted depends on this event.
                objThreadParams.m_doneEvent.Set();
                if (m_objQOptimizationEvent != null)
                    m_objQOptimizationEvent.Set();
            }
        }
    }
}

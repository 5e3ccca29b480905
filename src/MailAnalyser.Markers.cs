/*
 * Scans a directory tree for mailbox files and turns them into folder records, recognises message
 * starts and header lines in raw byte buffers, and copies one message's byte range out of its
 * source file into an .eml file. ValidateFolder must run first: it fills LstFiles with files whose
 * first bytes pass IsMBOXMarkerFound. IterateFolder then builds FolderInfo entries from LstFiles
 * and the directory names, sharing LstFolders, FolderAdded and SbdFolderMapping, and both walks
 * check m_bStopProcess. The marker predicates take a buffer and an index; isValidFrom combines
 * them to ask whether header lines come before the next message start. ReadMail reads through the
 * helper's open source file between SysOpen and SysClose, while SaveEMLFile reads through a pooled
 * CFile.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using TORTEZA.Reader;
using TORTEZA.Reader.Reader2;
using TORTEZA.SysMessagingItems;
using TORTEZA.MboxHelper;
using TORTEZA.MemoryMappedFiles;

namespace TORTEZA.MboxEngine
{
    
    /// <summary>
    /// It will contain all the logic for
    /// 1. Analysing Mail data and finding mail offsets 
    /// 2. Save EML files
    /// </summary>
    public partial class MailAnalyser:IReader2
    {
        #region IdentifyFolders
        /// <summary>
        /// Walks one directory level. Files already accepted into LstFiles become folders, and each
        /// subdirectory becomes a folder and is walked in turn, with the new folder's Id as the
        /// parent. Keys drop ".sbd" (and ".mbx" for directories), so a mailbox file and its
        /// companion directory share one FolderInfo. The returned flag is true once the walk finishes,
        /// and false after a stop.
        /// </summary>
        private bool IterateFolder(string p_strPath, string p_strParentId)
        {
            
            // bAvailFile stays false until the last step, so every early return on a stop reports
            // false.
            bool bAvailFile = false, IsMbox = false, IsMbox2 = false, status = false;
            FolderInfo objFolderInfo = null;
            FolderInfo objFolderInfo2 = null;            
            // LstFiles is created here if missing so the Contains test below works; an empty list
            // means no file at this level becomes a folder, only directories do.
            if (LstFiles == null)
            {
                LstFiles = new ArrayList();
            }
            if (!string.IsNullOrEmpty(p_strPath))
            {
                // Files are handled before subdirectories at each level, so a mailbox file claims
                // its stripped key in FolderAdded first, and a companion ".sbd" directory met
                // later reuses that folder through the else branch further down.
                foreach (string strItem in Directory.GetFiles(p_strPath))
                {
                    // Any exception while handling one file is swallowed by the empty catch, and
                    // the loop moves on to the next file.
                    try
                    {
                        if (m_bStopProcess) return bAvailFile;
                        // Only files that ValidateFolder put into LstFiles become folders, matched
                        // by exact path string; any other file here is ignored.
                        if (LstFiles.Contains(strItem))
                        {
                            // Shared state that is overwritten for each accepted file, so after
                            // the loop it holds the name of the last accepted one.
                            m_CurrentMailBoxName = Path.GetFileNameWithoutExtension(strItem);
                            if (!IsMbox2)
                            {
                                IsMbox2 = true;
                            }
                            string Key = strItem;
                            // Replace strips ".sbd" anywhere in the path, not only at the end:
                            // ".../Local.sbd/Inbox" becomes ".../Local/Inbox". That is the same
                            // form the directory pass produces, so file and directory keys line
                            // up.
                            Key = Key.Replace(".sbd", "");
                            if (!FolderAdded.ContainsKey(Key))
                            {
                                objFolderInfo = new FolderInfo();
                                // A new GUID formatted without dashes is made every time a folder
                                // is created, so the Id is not derived from the path.
                                objFolderInfo.Id = Guid.NewGuid().ToString().Replace("-", string.Empty);
                                objFolderInfo.Name = RemoveInvalidChars(Path.GetFileName(Key));
                                objFolderInfo.Name = objFolderInfo.Name.Replace(".sbd", "");
                                objFolderInfo.Path = Key.Replace(".sbd", "");
                                // When stripping changed the path, SbdFolderMapping keeps stripped
                                // path to real on-disk path so later code can find the actual
                                // file; the first mapping for a path is kept.
                                if (strItem.Contains(".sbd"))
                                {
                                    if (!SbdFolderMapping.ContainsKey(objFolderInfo.Path))
                                        SbdFolderMapping.Add(objFolderInfo.Path, strItem);
                                }
                                // At the top level this is whatever the first caller passed; in
                                // nested calls it is the Id of the enclosing folder.
                                objFolderInfo.ParentId = p_strParentId;
                                LstFolders.Add(objFolderInfo);
                                // The event fires after the folder joins LstFolders but before it
                                // is entered in FolderAdded.
                                RaiseFolderFoundEvent(objFolderInfo);
                                // Path equals Key here, so this guard repeats the check that led
                                // into this block.
                                if (!FolderAdded.ContainsKey(objFolderInfo.Path))
                                    FolderAdded.Add(objFolderInfo.Path, objFolderInfo);
                                objFolderInfo = null;
                            }
                        }
                    }
                    catch
                    {
                    }
                }
            }
            if (Directory.GetDirectories(p_strPath).Length != 0)
            {
                foreach (string strItem in Directory.GetDirectories(p_strPath))
                {
                    // A nested walk that stops returns without raising anything; the loop then
                    // reaches this check for the next directory and returns false too.
                    if (m_bStopProcess) return bAvailFile;                    
                    string Key = strItem;
                    // Directory keys drop both ".sbd" and ".mbx", so a directory "Inbox.mbx" or
                    // "Inbox.sbd" and a file "Inbox" in the same parent share the key ".../Inbox".
                    Key = Key.Replace(".sbd", "");
                    Key = Key.Replace(".mbx", "");
                    if (!FolderAdded.ContainsKey(Key))
                    {
                        objFolderInfo2 = new FolderInfo();
                        objFolderInfo2.Id = Guid.NewGuid().ToString().Replace("-", string.Empty);
                        // RemoveInvalidChars runs on the raw directory name, and the suffixes are
                        // removed from the result afterwards.
                        objFolderInfo2.Name = RemoveInvalidChars(Path.GetFileName(strItem));
                        objFolderInfo2.Path = strItem;
                        objFolderInfo2.ParentId = p_strParentId;
                        objFolderInfo2.Name = objFolderInfo2.Name.Replace(".sbd", "");
                        objFolderInfo2.Name = objFolderInfo2.Name.Replace(".mbx", "");
                        objFolderInfo2.Path = objFolderInfo2.Path.Replace(".sbd", "");
                        objFolderInfo2.Path = objFolderInfo2.Path.Replace(".mbx", "");
                        objFolderInfo2.ParentId = objFolderInfo2.ParentId.Replace(".sbd", "");
                        objFolderInfo2.ParentId = objFolderInfo2.ParentId.Replace(".mbx", "");
                        LstFolders.Add(objFolderInfo2);
                        RaiseFolderFoundEvent(objFolderInfo2);
                        if (!FolderAdded.ContainsKey(objFolderInfo2.Path))
                            FolderAdded.Add(objFolderInfo2.Path, objFolderInfo2);
                        
                        // As with files, the mapping is kept only when the real directory path
                        // holds a suffix, from the stripped Path to the real directory path.
                        if (strItem.Contains(".sbd") || strItem.Contains(".mbx"))
                        {
                            if (!SbdFolderMapping.ContainsKey(objFolderInfo2.Path))
                                SbdFolderMapping.Add(objFolderInfo2.Path, strItem);
                        }

                        // The walk descends with the new folder's Id as parent; the nested result
                        // lands in IsMbox and does not affect what this level returns.
                        if (objFolderInfo2 != null)
                            IsMbox = IterateFolder(strItem, objFolderInfo2.Id);
                        else
                            IsMbox = IterateFolder(strItem, p_strParentId);
                    }
                    else
                    {
                        // The key is already known, for example from the file "Inbox" handled
                        // above when this directory is "Inbox.sbd". No second FolderInfo is made,
                        // and the directory's contents are walked under that existing folder's Id.
                        objFolderInfo2 = (FolderInfo)FolderAdded[Key];
                        if (objFolderInfo2 != null)
                            IsMbox = IterateFolder(strItem, objFolderInfo2.Id);
                        else
                            IsMbox = IterateFolder(strItem, p_strParentId); 
                    }
                }
            }
            // The result depends only on the stop flag: true if no stop was seen, whatever was or
            // wasn't found.
            bAvailFile = !m_bStopProcess;
            return bAvailFile;
        }
        #endregion

        #region ValidateFolder
        /// <summary>
        /// Walks p_strPath recursively and adds to LstFiles each file, other than .eml, whose first
        /// bytes pass IsMBOXMarkerFound at index 0. Read or listing errors are swallowed, so the
        /// result is false only after a stop and true otherwise, even when nothing was added.
        /// </summary>
        private bool ValidateFolder(string p_strPath)
        {
            
            bool status = false, IsMbox = false;
            try
            {
                if (LstFiles == null)
                {
                    LstFiles = new ArrayList();
                }
                try
                {
                    if (!string.IsNullOrEmpty(p_strPath))
                    {
                        foreach (string strItem in Directory.GetFiles(p_strPath))
                        {
                            try
                            {
                                if (m_bStopProcess) return false;
                                // Opened with the FileStream default of FileShare.Read, so a file
                                // another process holds open for writing throws here; the catch
                                // then skips that file.
                                FileStream objFileStream = new FileStream(strItem, FileMode.Open, FileAccess.Read);
                                BinaryReader BReader = new BinaryReader(objFileStream);
                                // ReadBytes returns fewer than 15 bytes for a shorter file. With i
                                // = 0 only the index-0 branches run, and the furthest byte they
                                // examine is offset 12. A check that indexes past the returned
                                // length throws inside IsMBOXMarkerFound, which returns false: a
                                // 3-byte file is rejected once the check reaches offset 3.
                                byte[] bActualData = BReader.ReadBytes(15);
                                int i = 0;
                                IsMbox = IsMBOXMarkerFound(ref bActualData, ref i);
                                // .eml files are left out because they already hold a single
                                // message, and a file listed by an earlier scan is not listed
                                // again.
                                if (IsMbox && !strItem.EndsWith(".eml") && !LstFiles.Contains(strItem))
                                {
                                    LstFiles.Add(strItem);
                                }
                                // Closing the BinaryReader also closes the FileStream beneath it.
                                BReader.Close();
                                objFileStream = null;
                                BReader = null;
                                bActualData = null;
                            }
                            catch { }
                        }
                    }
                }
                catch (Exception)
                { }
                try
                {
                    // Subdirectories are walked only after every file of this level has been
                    // tested.
                    if (Directory.GetDirectories(p_strPath).Length != 0)
                    {
                        foreach (string strItem in Directory.GetDirectories(p_strPath))
                        {
                            if (m_bStopProcess) return false;
                            // Each nested result overwrites status and is then replaced by the
                            // assignment after the loop, so only a stop inside this loop changes
                            // what is returned.
                            status = ValidateFolder(strItem);
                        }
                    }
                }
                catch (Exception)
                { }
                // Reached whether or not listing, reading or nested walks failed, because each of
                // those has its own empty catch.
                status = true;
            }
            catch (Exception)
            { }
            return status;
        }
        #endregion

        #region IsValidExtentionFile

        /// <summary>
        /// Returns false only when the lower-cased extension, in the ".ext" form with leading dot
        /// that Path.GetExtension returns, is in m_objListOfInvalideFileExtention. List entries
        /// must therefore be lower case and include the dot. Any exception, such as a null path
        /// making ToLower throw, leaves the result true.
        /// </summary>
        private bool IsValidExtentionFile(string p_strSourceFile)
        {
            bool result = true;
            string extension = "";
            try
            {
                extension = Path.GetExtension(p_strSourceFile).ToLower();
                if (m_objListOfInvalideFileExtention.Contains(extension))
                    result = false;
            }
            catch (Exception)
            {
            }
            return result;
        }
        #endregion

        #region SysOpen
        /// <summary>
        /// It will open the file and check validity of Mbox File
        /// </summary>
        /// <param name="p_strSourceFile"></param>
        /// <param name="p_strDestinationFilePath"></param>
        /// <returns></returns>
        private bool SysOpen(string p_strSourceFile, string p_strDestinationFilePath)
        {
            m_objHelperClass.m_objLogFile.Info("MailAnalyser -> SysOpen()");
            try
            { 
                // The source file is opened through the helper before the destination is checked,
                // so the false returns below leave it open; this method never closes it.
                m_objHelperClass.OpenFile(ref p_strSourceFile);
                
                if (string.IsNullOrEmpty(p_strDestinationFilePath))
                {
                    m_objHelperClass.m_objLogFile.Info("Destination Folder Path does not Exists!!!");
                    return false;
                }
                else
                {
                    // The destination folder must already exist; it is not created here, and a
                    // missing folder gives false.
                    if(Directory.Exists(p_strDestinationFilePath))
                        m_objHelperClass.SetDestinationFilePath(ref p_strDestinationFilePath);
                    else
                        return false;
                }
                return true;
            }
            catch(Exception ex)
            {
                m_objHelperClass.m_objLogFile.Error(ex.Message +"\n"+ex.StackTrace);
                return false;
            }
        }
        #endregion

        #region SysClose
        /// <summary>
        /// It Will Close System Call to file
        /// </summary>
        /// <returns></returns>
        private bool SysClose()
        {
            bool bFlag = false;
            m_objHelperClass.m_objLogFile.Info("MailAnalyser -> SYSCloseFile()");
            try
            {
                // Returns the helper's own result; an exception is logged and reported as false.
                bFlag = m_objHelperClass.CloseFile();
            }
            catch (Exception ex)
            {
                m_objHelperClass.m_objLogFile.Error(ex.Message + "\n" + ex.StackTrace);
                bFlag = false;
            }
            return bFlag;
        }
        #endregion


        #region IsMessageIDMarkerFound
        /// <summary>
        /// It will check whether message ID is found or not
        /// </summary>
        /// <param name="p_bytMailData"></param>
        /// <param name="p_iIndex"></param>
        /// <returns></returns>
        private bool IsMessageIDMarkerFound(ref byte[] p_bytMailData, ref int p_iIndex)
        {
            m_objHelperClass.m_objLogFile.Info("MailAnalyser -> IsMessageIDMarkerFound()");
            // The test is "> 0", so the check for a CR or LF before the marker applies only from
            // index 2 on; at index 1 the else branch accepts the marker with no line break before
            // it. Only this branch also accepts the X-GM- prefix, which needs no preceding break
            // and accepts one case only. Each call writes an Info log entry, so isValidFrom logs
            // once for each byte position it tests.
            if ((p_iIndex - 1) > 0)
            {
                //Message-Id:
                if ((p_bytMailData[p_iIndex - 1] == 10 ||
                    p_bytMailData[p_iIndex - 1] == 13) &&
                     (p_bytMailData[p_iIndex] == 109 ||
                      p_bytMailData[p_iIndex] == 77) &&
                     (p_bytMailData[p_iIndex + 1] == 101 ||
                      p_bytMailData[p_iIndex + 1] == 69) &&
                     (p_bytMailData[p_iIndex + 2] == 115 ||
                      p_bytMailData[p_iIndex + 2] == 83) &&
                     (p_bytMailData[p_iIndex + 3] == 115 ||
                      p_bytMailData[p_iIndex + 3] == 83) &&
                     (p_bytMailData[p_iIndex + 4] == 97 ||
                      p_bytMailData[p_iIndex + 4] == 65) &&
                     (p_bytMailData[p_iIndex + 5] == 103 ||
                      p_bytMailData[p_iIndex + 5] == 71) &&
                     (p_bytMailData[p_iIndex + 6] == 101 ||
                      p_bytMailData[p_iIndex + 6] == 69) &&
                     p_bytMailData[p_iIndex + 7] == 45 &&
                     (p_bytMailData[p_iIndex + 8] == 105 ||
                      p_bytMailData[p_iIndex + 8] == 73) &&
                     (p_bytMailData[p_iIndex + 9] == 100 ||
                      p_bytMailData[p_iIndex + 9] == 68) &&
                     p_bytMailData[p_iIndex + 10] == 58)
                    return true;
                //X-GM-
                else if (p_bytMailData[p_iIndex] == 88 &&
                     p_bytMailData[p_iIndex + 1] == 45 &&
                     p_bytMailData[p_iIndex + 2] == 71 &&
                     p_bytMailData[p_iIndex + 3] == 77 &&
                     p_bytMailData[p_iIndex + 4] == 45)
                    return true;
                else
                    return false;
            }
            else
            {
                // At index 0 or 1 only the Message-Id form is tested, letters in either case, with
                // no line-break requirement. The bytes up to index + 10 must exist, or the read
                // throws.
                if ((p_bytMailData[p_iIndex] == 109 ||
                     p_bytMailData[p_iIndex] == 77) &&
                     (p_bytMailData[p_iIndex + 1] == 101 ||
                      p_bytMailData[p_iIndex + 1] == 69) &&
                     (p_bytMailData[p_iIndex + 2] == 115 ||
                      p_bytMailData[p_iIndex + 2] == 83) &&
                     (p_bytMailData[p_iIndex + 3] == 115 ||
                      p_bytMailData[p_iIndex + 3] == 83) &&
                     (p_bytMailData[p_iIndex + 4] == 97 ||
                      p_bytMailData[p_iIndex + 4] == 65) &&
                     (p_bytMailData[p_iIndex + 5] == 103 ||
                      p_bytMailData[p_iIndex + 5] == 71) &&
                     (p_bytMailData[p_iIndex + 6] == 101 ||
                      p_bytMailData[p_iIndex + 6] == 69) &&
                     p_bytMailData[p_iIndex + 7] == 45 &&
                     (p_bytMailData[p_iIndex + 8] == 105 ||
                      p_bytMailData[p_iIndex + 8] == 73) &&
                     (p_bytMailData[p_iIndex + 9] == 100 ||
                      p_bytMailData[p_iIndex + 9] == 68) &&
                     p_bytMailData[p_iIndex + 10] == 58)
                    return true;
                else
                    return false;
            }            
        }
        #endregion

        #region IsMIMEMarkerFound
        /// <summary>
        /// It will check whether MIME-Version marker is found or not
        /// </summary>
        /// <param name="p_bytMailData"></param>
        /// <param name="p_iIndex"></param>
        /// <returns></returns>
        private bool IsMIMEMarkerFound(ref byte[] p_bytMailData, ref int p_iIndex)
        {
            // Like IsMessageIDMarkerFound, this logs an Info line on every call, so it logs once
            // per byte during isValidFrom's scan.
            m_objHelperClass.m_objLogFile.Info("MailAnalyser -> IsMIMEMarkerFound()");
            //memory validation
            if ((p_iIndex - 1) >= 0)
            {
                // From index 1 on, a CR or LF must come directly before the marker, which accepts
                // letters in either case and ends with a colon at index + 12.
                if ((p_bytMailData[p_iIndex - 1] == 10 ||
                    p_bytMailData[p_iIndex - 1] == 13) &&
                     (p_bytMailData[p_iIndex] == 77 ||
                     p_bytMailData[p_iIndex] == 109) &&
                     (p_bytMailData[p_iIndex + 1] == 73 ||
                     p_bytMailData[p_iIndex + 1] == 105) &&
                     (p_bytMailData[p_iIndex + 2] == 77 ||
                     p_bytMailData[p_iIndex + 2] == 109) &&
                     (p_bytMailData[p_iIndex + 3] == 69 ||
                     p_bytMailData[p_iIndex + 3] == 101) &&
                     p_bytMailData[p_iIndex + 4] == 45 &&
                     (p_bytMailData[p_iIndex + 5] == 86 ||
                     p_bytMailData[p_iIndex + 5] == 118) &&
                     (p_bytMailData[p_iIndex + 6] == 69 ||
                     p_bytMailData[p_iIndex + 6] == 101) &&
                     (p_bytMailData[p_iIndex + 7] == 82 ||
                     p_bytMailData[p_iIndex + 7] == 114) &&
                     (p_bytMailData[p_iIndex + 8] == 83 ||
                     p_bytMailData[p_iIndex + 8] == 115) &&
                     (p_bytMailData[p_iIndex + 9] == 73 ||
                     p_bytMailData[p_iIndex + 9] == 105) &&
                     (p_bytMailData[p_iIndex + 10] == 79 ||
                     p_bytMailData[p_iIndex + 10] == 111) &&
                     (p_bytMailData[p_iIndex + 11] == 78 ||
                     p_bytMailData[p_iIndex + 11] == 110) &&
                     p_bytMailData[p_iIndex + 12] == 58)
                    return true;
                else
                    return false;
            }
            else
            {
                // At index 0 there is no byte before to test, so the marker alone decides; bytes
                // up to index + 12 must exist.
                if ((p_bytMailData[p_iIndex] == 77 ||
                     p_bytMailData[p_iIndex] == 109) &&
                     (p_bytMailData[p_iIndex + 1] == 73 ||
                     p_bytMailData[p_iIndex + 1] == 105) &&
                     (p_bytMailData[p_iIndex + 2] == 77 ||
                     p_bytMailData[p_iIndex + 2] == 109) &&
                     (p_bytMailData[p_iIndex + 3] == 69 ||
                     p_bytMailData[p_iIndex + 3] == 101) &&
                     p_bytMailData[p_iIndex + 4] == 45 &&
                     (p_bytMailData[p_iIndex + 5] == 86 ||
                     p_bytMailData[p_iIndex + 5] == 118) &&
                     (p_bytMailData[p_iIndex + 6] == 69 ||
                     p_bytMailData[p_iIndex + 6] == 101) &&
                     (p_bytMailData[p_iIndex + 7] == 82 ||
                     p_bytMailData[p_iIndex + 7] == 114) &&
                     (p_bytMailData[p_iIndex + 8] == 83 ||
                     p_bytMailData[p_iIndex + 8] == 115) &&
                     (p_bytMailData[p_iIndex + 9] == 73 ||
                     p_bytMailData[p_iIndex + 9] == 105) &&
                     (p_bytMailData[p_iIndex + 10] == 79 ||
                     p_bytMailData[p_iIndex + 10] == 111) &&
                     (p_bytMailData[p_iIndex + 11] == 78 ||
                     p_bytMailData[p_iIndex + 11] == 110) &&
                     p_bytMailData[p_iIndex + 12] == 58)
                    return true;
                else
                    return false;
            }            
        }
        #endregion

        #region IsReturnPathMarkerFound
        /// <summary>
        /// It will check whether Return-Path marker is found or not
        /// </summary>
        /// <param name="p_bytMailData"></param>
        /// <param name="p_iIndex"></param>
        /// <returns></returns>
        private bool IsReturnPathMarkerFound(ref byte[] p_bytMailData, ref int p_iIndex)
        {
            // From index 1 on, the marker's first byte is compared at index - 1, so a match means
            // the header begins one byte before p_iIndex. Only the byte at index + 6 accepts two
            // values; all the others accept one.
            if ((p_iIndex - 1) >= 0)
            {
                if (p_bytMailData[p_iIndex - 1] == 82 &&
                    p_bytMailData[p_iIndex] == 101 &&
                    p_bytMailData[p_iIndex + 1] == 116 &&
                    p_bytMailData[p_iIndex + 2] == 117 &&
                    p_bytMailData[p_iIndex + 3] == 114 &&
                    p_bytMailData[p_iIndex + 4] == 110 &&
                    p_bytMailData[p_iIndex + 5] == 45 &&
                    (p_bytMailData[p_iIndex + 6] == 80 ||
                    p_bytMailData[p_iIndex + 6] == 112) &&
                    p_bytMailData[p_iIndex + 7] == 97 &&
                    p_bytMailData[p_iIndex + 8] == 116 &&
                    p_bytMailData[p_iIndex + 9] == 104 &&
                    p_bytMailData[p_iIndex + 10] == 58)
                    return true;
                else
                    return false;
            }
            else
            {
                // At index 0 the marker is looked for starting at offset 5 and running through
                // offset 16, with one accepted value at each position.
                if (p_bytMailData[p_iIndex + 5] == 82 &&
                    p_bytMailData[p_iIndex + 1 + 5] == 101 &&
                    p_bytMailData[p_iIndex + 2 + 5] == 116 &&
                    p_bytMailData[p_iIndex + 3 + 5] == 117 &&
                    p_bytMailData[p_iIndex + 4 + 5] == 114 &&
                    p_bytMailData[p_iIndex + 5 + 5] == 110 &&
                    p_bytMailData[p_iIndex + 6 + 5] == 45 &&
                    p_bytMailData[p_iIndex + 7 + 5] == 112 &&
                    p_bytMailData[p_iIndex + 8 + 5] == 97 &&
                    p_bytMailData[p_iIndex + 9 + 5] == 116 &&
                    p_bytMailData[p_iIndex + 10 + 5] == 104 &&
                    p_bytMailData[p_iIndex + 11 + 5] == 58)
                    return true;
                else
                    return false;
            }
            
        }
        #endregion

        #region IsStartMailMarkerFound
        /// <summary>
        /// It will check whether start mail marker found or not
        /// </summary>
        /// <param name="p_bytMailData"></param>
        /// <param name="p_iIndex"></param>
        /// <returns></returns>
        private bool IsStartMailMarkerFound(ref byte[] p_bytMailData, ref int p_iIndex)
        {
            //memory validation
            if ((p_iIndex - 2) >= 0)
            {
                // From index 2 on, both of the two bytes before "From " must be CR or LF in any
                // mix. A plain CRLF therefore qualifies as well as a blank line: in "...\r\nFrom "
                // with 'F' at index 10, bytes 8 and 9 are 13 and 10, so the result is true.
                if ((p_bytMailData[p_iIndex - 2] == 10 ||
                     p_bytMailData[p_iIndex - 2] == 13) &&
                     (p_bytMailData[p_iIndex - 1] == 10 ||
                     p_bytMailData[p_iIndex - 1] == 13) &&
                     (p_bytMailData[p_iIndex] == 70 &&
                     p_bytMailData[p_iIndex + 1] == 114 &&
                     p_bytMailData[p_iIndex + 2] == 111 &&
                     p_bytMailData[p_iIndex + 3] == 109) &&
                     p_bytMailData[p_iIndex + 4] == 32)
                    return true;
                else
                    return false;
            }
            else
            {
                // At index 0 or 1 no line break is required. If "From " isn't there,
                // isValidEmlxMail is asked, which at these indexes looks for its marker starting
                // at index + 3.
                if (p_bytMailData[p_iIndex] == 70 &&
                    p_bytMailData[p_iIndex + 1] == 114 &&
                     p_bytMailData[p_iIndex + 2] == 111 &&
                     p_bytMailData[p_iIndex + 3] == 109 &&
                     p_bytMailData[p_iIndex + 4] == 32)
                    return true;
                else if (isValidEmlxMail(ref p_bytMailData,ref p_iIndex))
                    return true;
                else
                    return false;
            }
        }
        #endregion

        #region IsMBOXStartMarkerFound
        /// <summary>
        /// It will check whether MBOX start marker is found or not
        /// </summary>
        /// <param name="p_bytMailData"></param>
        /// <param name="p_iIndex"></param>
        /// <returns></returns>
        private bool IsMBOXStartMarkerFound(ref byte[] p_bytMailData, ref int p_iIndex)
        {
            //memory validation
            if ((p_iIndex - 2) >= 0)
            {
                // Besides "From " after a line break, a CRLF followed by "From " and a fixed byte
                // pattern also counts as a start.
                if ((p_bytMailData[p_iIndex - 1] == 10 ||
                     p_bytMailData[p_iIndex - 1] == 13) &&
                     (p_bytMailData[p_iIndex] == 70 &&
                     p_bytMailData[p_iIndex + 1] == 114 &&
                     p_bytMailData[p_iIndex + 2] == 111 &&
                     p_bytMailData[p_iIndex + 3] == 109) &&
                     p_bytMailData[p_iIndex + 4] == 32)
                    return true;
                else if (p_bytMailData[p_iIndex] == 13 &&
                    p_bytMailData[p_iIndex + 1] == 10 &&
                     p_bytMailData[p_iIndex + 2] == 70 &&
                     p_bytMailData[p_iIndex + 3] == 114 &&
                     p_bytMailData[p_iIndex + 4] == 111 &&
                     p_bytMailData[p_iIndex + 5] == 109 &&
                     p_bytMailData[p_iIndex + 6] == 32 &&
                     p_bytMailData[p_iIndex + 7] == 63 &&
                     p_bytMailData[p_iIndex + 8] == 63 &&
                     p_bytMailData[p_iIndex + 9] == 63 &&
                     p_bytMailData[p_iIndex + 10] == 64 &&
                    p_bytMailData[p_iIndex + 11] == 63 &&
                     p_bytMailData[p_iIndex + 12] == 63 &&
                     p_bytMailData[p_iIndex + 13] == 63)
                    return true;
                else
                    return false;
            }
            else
            {
                // At index 0 or 1, "From " at the index or any of the header forms isValidEmlx
                // tests at offsets up to 12 count as a start. In the index-2-or-later branch
                // above, the fixed-pattern form begins at the CR itself, so that match reports a
                // position two bytes before the "From ".
                if (p_bytMailData[p_iIndex] == 70 &&
                    p_bytMailData[p_iIndex + 1] == 114 &&
                     p_bytMailData[p_iIndex + 2] == 111 &&
                    p_bytMailData[p_iIndex + 3] == 109 &&
                    p_bytMailData[p_iIndex + 4] == 32)
                    return true;
                else if(isValidEmlx(ref p_bytMailData,ref p_iIndex))
                    return true;
                else
                    return false;
            }
        }
        #endregion

        #region IsMBOXMarkerFound
        /// <summary>
        /// It will check Mbox start marker
        /// </summary>
        /// <param name="p_bytMailData"></param>
        /// <param name="p_iIndex"></param>
        /// <returns></returns>
        private bool IsMBOXMarkerFound(ref byte[] p_bytMailData, ref int p_iIndex)
        {
            // Any out-of-range read in the checks below is caught and reported as false;
            // ValidateFolder relies on this for files shorter than the bytes examined.
            try
            {
                //memory validation
                if ((p_iIndex - 2) >= 0)
                {
                    // From index 2 on, one CR or LF before "From " is enough. isValidEmlx repeats
                    // the same test at these indexes.
                    if ((p_bytMailData[p_iIndex - 1] == 10 ||
                         p_bytMailData[p_iIndex - 1] == 13) &&
                         (p_bytMailData[p_iIndex] == 70 &&
                         p_bytMailData[p_iIndex + 1] == 114 &&
                         p_bytMailData[p_iIndex + 2] == 111 &&
                         p_bytMailData[p_iIndex + 3] == 109) &&
                         p_bytMailData[p_iIndex + 4] == 32)
                        return true;
                    else if (isValidEmlx(ref p_bytMailData, ref p_iIndex))
                        return true;
                    else
                        return false;
                }
                else
                {
                    // At index 0 or 1, "From " is accepted either at the index or one byte later,
                    // so any single leading byte is tolerated before the header forms in
                    // isValidEmlx are tried.
                    if (p_bytMailData[p_iIndex] == 70 &&
                        p_bytMailData[p_iIndex + 1] == 114 &&
                         p_bytMailData[p_iIndex + 2] == 111 &&
                        p_bytMailData[p_iIndex + 3] == 109 &&
                        p_bytMailData[p_iIndex + 4] == 32)
                        return true;
                    else if (p_bytMailData[p_iIndex + 1] == 70 &&
                        p_bytMailData[p_iIndex + 2] == 114 &&
                         p_bytMailData[p_iIndex + 3] == 111 &&
                        p_bytMailData[p_iIndex + 4] == 109 &&
                        p_bytMailData[p_iIndex + 5] == 32)
                        return true;

                    else if (isValidEmlx(ref p_bytMailData, ref p_iIndex))
                        return true;
                    else
                        return false;
                }
            }
            catch (Exception)
            {
                return false;
            }
            
        }
        #endregion

        #region Checkpreviousemlxformat
        private bool isValidEmlxMail(ref byte[] p_bytMailData, ref int p_iIndex)
        {
            //memory validation
            if ((p_iIndex - 2) >= 0)
            {
                // From index 2 on, this is the same single-line-break "From " test that
                // IsMBOXMarkerFound uses.
                if ((p_bytMailData[p_iIndex - 1] == 10 ||
                     p_bytMailData[p_iIndex - 1] == 13) &&
                     (p_bytMailData[p_iIndex] == 70 &&
                     p_bytMailData[p_iIndex + 1] == 114 &&
                     p_bytMailData[p_iIndex + 2] == 111 &&
                     p_bytMailData[p_iIndex + 3] == 109) &&
                     p_bytMailData[p_iIndex + 4] == 32)
                    return true;
                else
                    return false;
            }
            else
            {
                //Return
                if (p_bytMailData[p_iIndex + 3] == 82 &&
                    p_bytMailData[p_iIndex + 1 + 3] == 101 &&
                     p_bytMailData[p_iIndex + 2 + 3] == 116 &&
                     p_bytMailData[p_iIndex + 3 + 3] == 117 &&
                     p_bytMailData[p_iIndex + 4 + 3] == 114 &&
                     p_bytMailData[p_iIndex + 5 + 3] == 110)
                    return true;
                else
                    return false;
            }            
        }
        #endregion

        #region isvalidemlx

        private bool isValidEmlx(ref byte[] p_bytMailData, ref int p_iIndex)
        {
            //memory validation
            if ((p_iIndex - 2) >= 0)
            {

                // From index 2 on, only "From " after one CR or LF matches. At index 0 or 1, the
                // labelled markers are tested at offsets 0 to 12 in order, and the first match
                // wins; a buffer needs 13 bytes from the index for every branch to be evaluated
                // without throwing.
                if ((p_bytMailData[p_iIndex - 1] == 10 ||
                     p_bytMailData[p_iIndex - 1] == 13) &&
                     (p_bytMailData[p_iIndex] == 70 &&
                     p_bytMailData[p_iIndex + 1] == 114 &&
                     p_bytMailData[p_iIndex + 2] == 111 &&
                     p_bytMailData[p_iIndex + 3] == 109) &&
                     p_bytMailData[p_iIndex + 4] == 32)
                    return true;
                else
                    return false;
            }
            else
            {
                //From_
                if (p_bytMailData[p_iIndex] == 70
                    && p_bytMailData[p_iIndex + 1] == 114 &&
                     p_bytMailData[p_iIndex + 2] == 111 &&
                     p_bytMailData[p_iIndex + 3] == 109 && 
                     p_bytMailData[p_iIndex + 4] == 32)
                    return true;
                //Return- marker
                else if (p_bytMailData[p_iIndex] == 82
                    && p_bytMailData[p_iIndex + 1] == 101
                    && p_bytMailData[p_iIndex + 2] == 116
                    && p_bytMailData[p_iIndex + 3] == 117
                    && p_bytMailData[p_iIndex + 4] == 114
                    && p_bytMailData[p_iIndex + 5] == 110
                    && p_bytMailData[p_iIndex + 6] == 45)
                    return true;
                // From: marker
                else if (p_bytMailData[p_iIndex + 4] == 70
                    && p_bytMailData[p_iIndex + 5] == 114
                    && p_bytMailData[p_iIndex + 6] == 111
                    && p_bytMailData[p_iIndex + 7] == 109
                    && p_bytMailData[p_iIndex + 8] == 58
                    && p_bytMailData[p_iIndex + 9] == 32)
                    return true;
                //From: marker2
                else if (p_bytMailData[p_iIndex + 7] == 70 &&
                    p_bytMailData[p_iIndex + 8] == 114 &&
                    p_bytMailData[p_iIndex + 9] == 111 &&
                    p_bytMailData[p_iIndex + 10] == 109 &&
                    p_bytMailData[p_iIndex + 11] == 58 &&
                    p_bytMailData[p_iIndex + 12] == 32)
                    return true;
                //Return- marker2
                else if (p_bytMailData[p_iIndex + 5] == 82
                    && p_bytMailData[p_iIndex + 6] == 101
                    && p_bytMailData[p_iIndex + 7] == 116
                    && p_bytMailData[p_iIndex + 8] == 117
                    && p_bytMailData[p_iIndex + 9] == 114
                    && p_bytMailData[p_iIndex + 10] == 110
                    && p_bytMailData[p_iIndex + 11] == 45)
                    return true;
                //Return- marker3
                else if (p_bytMailData[p_iIndex + 6] == 82 &&
                    p_bytMailData[p_iIndex + 7] == 101 &&
                    p_bytMailData[p_iIndex + 8] == 116 &&
                    p_bytMailData[p_iIndex + 9] == 117 &&
                    p_bytMailData[p_iIndex + 10] == 114 &&
                    p_bytMailData[p_iIndex + 11] == 110 &&
                    p_bytMailData[p_iIndex + 12] == 45)
                    return true;
                else
                    return false;
            }            
        }
        #endregion

        #region isValidFrom
        /// <summary>
        /// Scans the byte range [p_startOffset, P_endOffset) of P_File. It returns true when a
        /// Message-Id/X-GM-, MIME-Version or Return-Path marker is found before any message-start
        /// marker, and false when a start marker comes first, the range ends, or a read or index
        /// error occurs.
        /// </summary>
        private bool isValidFrom(CFile P_File, long p_startOffset, long P_endOffset)
        {
            bool result = false;
            // Data is read in chunks of 1,048,576 bytes, and the last chunk is cut to what
            // remains. For the range 0 to 2,500,000 the reads are 1,048,576, 1,048,576 and 402,848
            // bytes.
            int lBufferSize = 1 * 1024 * 1024;
            byte[] tempBuffer = null;
            try{
            while (p_startOffset < P_endOffset)
            {
                if ((p_startOffset + lBufferSize) > P_endOffset)
                    lBufferSize = (int)(P_endOffset - p_startOffset);
                
                // ReadData fills tempBuffer, and the inner loop uses its actual Length. The outer
                // loop advances by lBufferSize, the size that was requested.
                P_File.ReadData (out tempBuffer, (ulong)p_startOffset, (uint)lBufferSize );
                int i;
                // i restarts at 0 in each chunk, so the look-behind checks at index - 1 and index
                // - 2 never see the previous chunk. Near a chunk's end a check can index past
                // tempBuffer; the exception is caught below and the method returns false.
                for (i = 0; i < tempBuffer.Length; i++)
                {
                    // At each position the header markers are tested before the start markers. If
                    // the range itself begins with "From ", the scan returns false at i = 0 unless
                    // a header check already matched there.
                    if (IsMessageIDMarkerFound(ref tempBuffer, ref i) ||
                        IsMIMEMarkerFound(ref tempBuffer, ref i) ||
                        IsReturnPathMarkerFound(ref tempBuffer, ref i))
                    {
                        result = true;
                        return result;
                    }
                    else if (IsStartMailMarkerFound(ref tempBuffer, ref i) || IsMBOXStartMarkerFound(ref tempBuffer, ref i))
                    {
                        result = false;
                        return result;
                    }

                }

                // After a short final chunk, p_startOffset reaches P_endOffset exactly and the
                // loop ends.
                p_startOffset = p_startOffset + lBufferSize;
            }
             }
            catch (Exception){}
            return result;
        }
        #endregion

        #region ReadMail
        /// <summary>
        /// It will Read Mail Data
        /// </summary>
        /// <param name="p_bytMailData"></param>
        /// <param name="p_lStartOffset"></param>
        /// <param name="p_lEndOffset"></param>
        /// <returns></returns>
        private bool ReadMail(out byte[] p_bytMailData, ref long p_lStartOffset, ref long p_lEndOffset)
        {
            m_objHelperClass.m_objLogFile.Info("MailAnalyser -> ReadMail()");
            // The -1 values only mark "not yet set"; each is assigned before use on every path
            // that reads it.
            int iBufferSize = -1;
            int iNoOfBytes = -1;
            long lFileSize = -1;
            p_bytMailData = null;
            //Getting File Size
            try
            {
                // The file size comes from the source file the helper opened in SysOpen, so
                // SysOpen must succeed before this is called.
                lFileSize = m_objHelperClass.GetFileSize();
            }
            catch (Exception ex)
            {
                m_objHelperClass.m_objLogFile.Error(ex.Message + "\n" + ex.StackTrace);
                return false;
            }
            //Checking file name and file size
            if (lFileSize < 0 || m_bStopProcess)
            {
                return false;
            }
            //checking file size and input size
            else if (((lFileSize < p_lStartOffset) && (lFileSize < p_lEndOffset)))
            {
                return false;
            }
            //validation of size request
            else if (p_lStartOffset < 0 && p_lEndOffset < 0)
            {
                return false;
            }
            //validation of parameters
            else if (!(p_lEndOffset > p_lStartOffset))
            {
                return false;
            }
            //validation of parameters
            else if (!((p_lEndOffset - p_lStartOffset) > 0))
            {
                return false;
            }
            else
            {
                try
                {

                    // Convert.ToInt32 throws OverflowException for a span above int.MaxValue; the
                    // catch below logs it and returns false.
                    iBufferSize = Convert.ToInt32((p_lEndOffset - p_lStartOffset));
                    //Reading mail data
                    if (m_objHelperClass.ReadData(out p_bytMailData, ref p_lStartOffset, ref iBufferSize))
                    {
                        m_objHelperClass.m_objLogFile.Info(" Mail Read Successfully!!! ");
                        return true;
                    }
                    else
                    {
                        m_objHelperClass.m_objLogFile.Info(" Mail Read Error!!! ");
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    m_objHelperClass.m_objLogFile.Error(ex.Message + "\n" + ex.StackTrace);
                    return false;
                }
            }           
        }
        #endregion

        #region SaveEMLFile
        /// <summary>
        /// It will copy mail data and save EML at desried location
        /// </summary>
        /// <param name="p_strDstPath"></param>
        /// <param name="p_objMailInfo"></param>
        /// <returns></returns>
        private bool SaveEMLFile(ref string p_strDstPath, ref MboxMailInfo p_objMailInfo)
        {
            // objCFilePoolObj holds only a new pool entry made in this call, while objFileRead is
            // the CFile actually read from.
            CFile objFileRead = null;
            m_objHelperClass.m_objLogFile.Info("MailAnalyser -> SaveEMLFile()");
            CFile objCFilePoolObj = null;
            //Check if EML file is already exists or not
            if (File.Exists(p_objMailInfo.m_strEmlPath))
                return true;
            //validation of pool size
            else if (string.IsNullOrEmpty(p_objMailInfo.m_strEmlPath))
                return false;
            // The source path comes from one of three places: the mail id while LstFiles holds
            // scanned files, else the helper's source path, and in either case an entry in
            // SelectedFile for the mail's mailbox id overrides it.
            string sbdFilePath = null;
            if (LstFiles != null && LstFiles.Count > 0)
            {
                // m_strMailID must contain '*'; the part before the first one is taken as the
                // source file path, so "Inbox.sbd/Work*17" gives "Inbox.sbd/Work". Without a '*',
                // IndexOf returns -1 and Substring throws, and nothing in this method catches
                // that.
                sbdFilePath = p_objMailInfo.m_objMail_ID.m_strMailID.Substring(0,p_objMailInfo.m_objMail_ID.m_strMailID.IndexOf('*'));
                try
                {
                    // Whatever exception the lookup throws sends it to the retry below with ".sbd"
                    // and ".mbx" removed; if that lookup also throws, m_objFolder keeps its
                    // previous value.
                    m_objFolder = FoldrPathToIDMap[sbdFilePath];
                }
                catch(Exception)
                {
                    try
                    {
                        string Key = sbdFilePath;
                        Key = Key.Replace(".sbd", "");
                        Key = Key.Replace(".mbx", "");
                        m_objFolder = FoldrPathToIDMap[Key];
                    }
                    catch(Exception)
                    {
                    }
                }
            }
            else
                sbdFilePath = m_objHelperClass.GetSourceFilePath();
            if (SelectedFile.ContainsKey(p_objMailInfo.m_objMail_ID.m_objFolderID.m_objMailboxId.m_strMailboxID))
                sbdFilePath = SelectedFile[p_objMailInfo.m_objMail_ID.m_objFolderID.m_objMailboxId.m_strMailboxID];
            
            // The chosen source file must exist on disk, or nothing is written.
            if (string.IsNullOrEmpty(sbdFilePath))
                return false;
            else if (!(File.Exists(sbdFilePath)))
                return false;
            else
            {
                // In folder mode the pool is keyed by ClikcedFolderParent instead of by mailbox
                // id.
                if (Usingfoldermode)
                {
                    // The loop stores the FolderMapping key whose inner map holds this mail's
                    // folder id.
                    foreach(KeyValuePair<string,Dictionary<string, List<string>>> keyvaluepair in FolderMapping)
                    {
                        Dictionary<string, List<string>> valueMapping = keyvaluepair.Value;
                        if (valueMapping.ContainsKey(p_objMailInfo.m_objMail_ID.m_objFolderID.m_strFolderID))
                        {
                            ClikcedFolderParent = keyvaluepair.Key;
                            break;
                        }
                            
                    }
                    // This assignment runs after the loop in every case, so ClikcedFolderParent
                    // ends up as the source file path, and that is the key used for the pool
                    // lookup below.
                    ClikcedFolderParent= sbdFilePath;
                }
                if (!Usingfoldermode)
                {
                    // A CFile is created and pooled only when CFileReadobj exists and lacks the
                    // current m_objMailbox id. It is registered under that id and under the
                    // helper's source path, so both keys share one object.
                    if (CFileReadobj != null && !CFileReadobj.ContainsKey(m_objMailbox.m_objMailboxID.m_strMailboxID))
                    {
                        objCFilePoolObj = new CFile (sbdFilePath);
                        if (!CFileReadobj.ContainsKey(m_objMailbox.m_objMailboxID.m_strMailboxID))
                            CFileReadobj.Add(m_objMailbox.m_objMailboxID.m_strMailboxID, objCFilePoolObj);
                        if (!CFileReadobj.ContainsKey(m_objHelperClass.GetSourceFilePath()))
                            CFileReadobj.Add(m_objHelperClass.GetSourceFilePath(), objCFilePoolObj);
                    }
                    // The read object is looked up by the mail's own mailbox id, which may differ
                    // from the m_objMailbox id used when creating the entry; without a matching
                    // entry objFileRead stays null.
                    if (CFileReadobj.ContainsKey(p_objMailInfo.m_objMail_ID.m_objFolderID.m_objMailboxId.m_strMailboxID))
                    {
                        objFileRead = CFileReadobj[p_objMailInfo.m_objMail_ID.m_objFolderID.m_objMailboxId.m_strMailboxID];
                    }
                }
                else 
                {
                  if (CFileReadobj.ContainsKey(ClikcedFolderParent))
                  {
                      objFileRead = CFileReadobj[ClikcedFolderParent];
                  }
                }
                //Opening file
                if (!(objFileRead.OpenFile()))
                    return false;
                // The helper derives the .eml file name from m_strEmlPath; an empty name stops the
                // save with false.
                string eFilename = m_objHelperClass.GetNameFromSourceFilePath(ref p_objMailInfo.m_strEmlPath);
                if (string.IsNullOrEmpty(eFilename))
                    return false;
                //Saving EML file
                try
                {
                    //Writing Data to perticular offset
                    string strEMLPath = p_strDstPath + eFilename;
                    // p_strDstPath is joined to the file name by plain concatenation, so it must
                    // end with a path separator. m_lSize is cast to uint, so only sizes from 0 to
                    // 4,294,967,295 pass through unchanged.
                    if (writeDataToFile(objFileRead, p_objMailInfo.m_lStartMailOffset, (uint)p_objMailInfo.m_lSize, strEMLPath))
                    {
                        // The CFile is disposed only if closing succeeds, and the finally block
                        // disposes it again either way.
                        if (objFileRead.CloseFile())
                            objFileRead.Dispose();                        
                        // m_strEmlPath is updated to the written path only after a successful
                        // write, and the existence check at the start of a later call uses that
                        // path.
                        p_objMailInfo.m_strEmlPath = strEMLPath;
                    }
                    else
                    {
                        m_objHelperClass.m_objLogFile.Info("Read Error!!!");
                        return false;
                    }
                }
                //Exception handling
                catch (Exception ex)
                {
                    m_objHelperClass.m_objLogFile.Error(ex.Message + "\n" + ex.StackTrace);
                    return false;
                }
                finally
                {
                    // The disposed object stays in CFileReadobj, so a later call for the same key
                    // gets this same object back and calls OpenFile on it.
                    if (objFileRead != null)
                    {
                        objFileRead.Dispose();
                    }
                    objCFilePoolObj = null;
                    // A full garbage collection is forced after every save, whether it succeeded
                    // or failed.
                    GC.Collect();
                }
                // Reached only when the write succeeded.
                return true;
            }
        }
        #endregion
    }
}

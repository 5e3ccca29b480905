/*
 * Files each message into folders named by its X-Gmail-Labels header, and holds decoding, date and
 * body helpers for parsed mail. TakeOutFileMailProcessing reads the labels from the shared field
 * mimeStr and splits them on commas that sit outside quotes. It cleans each piece with
 * RemoveUnwantedChar, then passes it to the nested handler when it has an inner '/' and to the
 * flat handler otherwise. Both handlers share RaisedFolderInfo, which maps a label path to the
 * folder ID read from f_objFolder after RaiseFolderFoundEvent, and MailMappedFolderDict, which
 * maps a folder ID to its list of "start,size" mail entries. nestedfoldercount, Folderconcate,
 * isChildClass and m_strParentFolderID are class state carried from one path segment to the next,
 * so the caller resets nestedfoldercount before each label.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using TORTEZA.MboxHelper;
using System.Text.RegularExpressions;
using TORTEZA.Reader.Reader2;
using TORTEZA.Reader;
using log4net;
using TORTEZA.MemoryMappedFiles;
using TORTEZA.SysMessagingItems;
using TORTEZA.MailExaminerCommon;
using TORTEZA.MessagingHelper;


namespace TORTEZA.MboxEngine
{
    public partial class MailAnalyser : IReader2
    {
        /// <summary>
        /// Decodes a base64url encoded string.
        /// </summary>
        private static byte[] Base64UrlDecode(string Encodedstring)
        {
            // Maps the URL-safe alphabet back to the standard one, then restores the padding that
            // base64url leaves out, so that Convert.FromBase64String accepts the text; for example
            // a 6-char input gets "==" and becomes 8 chars.
            Encodedstring = Encodedstring.Replace('-', '+'); // 62nd char of encoding
            Encodedstring = Encodedstring.Replace('_', '/'); // 63rd char of encoding
                                                             // Add padding '=' to string
            switch (Encodedstring.Length % 4)
            {
                case 0: break; // No pad chars in this case
                case 2: Encodedstring += "=="; break; // 2 pad chars
                case 3: Encodedstring += "="; break; // 1 pad char
                // Only a length of 1 mod 4 gets here, and no whole number of bytes encodes to that
                // length.
                default:
                    throw new Exception("Illegal base64url string!");
            }
            // Standard base64 decoder
            return Convert.FromBase64String(Encodedstring);
        }

        /// <summary>
        /// Quoted-printable decode. Soft line breaks ("=\r\n", "=\n", a final "=") are dropped,
        /// "=XX" becomes one byte, and every other char is taken as a single byte, so the input is
        /// expected to be ASCII.
        /// </summary>
        private string NormalDecode(string input, string bodycharset)
        {

            // Decode quoted-printable
            int i = 0;
            // Bytes are collected first and turned into text only at the end, so a multi-byte
            // character sent as several escapes, such as "=C3=A9", is decoded as one character by
            // the charset.
            List<byte> bytes = new List<byte>();
            try
            {
                while (i < input.Length)
                {
                    // A soft line break is "=" before CRLF, before a bare LF or at the end.
                    if (input[i] == '=' && (i + 1 == input.Length || input[i + 1] == '\n'))
                    {
                        // Skips the "=" and the LF; for a final "=" this moves i past the end,
                        // which ends the loop.
                        i = i + 2;
                        continue;
                    }
                    // Reading i + 2 throws when the input ends in "=\r", and the catch then works
                    // with only the bytes decoded so far.
                    if (input[i] == '=' && input[i + 1] == '\r' && input[i + 2] == '\n')
                    {
                        i = i + 3;
                        continue;
                    }
                    if (input[i] == '=')
                    {
                        // Worked case: "=3D" takes "3D", which is 61, and adds that one byte. A
                        // non-hex pair, or fewer than two chars after "=", throws, and the bytes
                        // before it are kept.
                        string hexstr = input.Substring(i + 1, 2);
                        int val = Convert.ToInt32(hexstr, 16);
                        byte b = Convert.ToByte(val);
                        bytes.Add(b);
                        i = i + 3;
                        continue;
                    }
                    // The cast keeps only the low 8 bits of the char, so a char above 255 does not
                    // come through as itself.
                    bytes.Add((byte)input[i]);
                    i++;
                }
            }
            catch (Exception)
            {
                // With no charset the partial result is returned here; with one, control falls
                // through and the same partial bytes are decoded with that charset.
                if (string.IsNullOrEmpty(bodycharset))
                    return Encoding.UTF8.GetString(bytes.ToArray()); // Return UTF-8 encoded byte array
            }
            if (string.IsNullOrEmpty(bodycharset))
                return Encoding.UTF8.GetString(bytes.ToArray()); // Return UTF-8 encoded byte array
            else
            {
                // The case-insensitive compare routes ISO-2022-JP bodies to the ISO-2022-JP decoder.
                // Any other name goes to Encoding.GetEncoding, which throws for an unknown charset
                // name.
                if (String.Compare(bodycharset, "ISO-2022-JP", true) == 0)
                    return Encoding.GetEncoding("ISO-2022-JP").GetString(bytes.ToArray()); //Return ISO-2022-JP encoded byte array
                else
                    return Encoding.GetEncoding(bodycharset).GetString(bytes.ToArray());
            }


        }
        
        /// <summary>
        /// Cleans one raw label piece from the split header. It removes every tab, CR and LF, turns
        /// "///" into "//", and trims, so "\"Work/Plans\"\r\n" becomes "Work/Plans". On any
        /// exception, such as a null input, it logs the error and returns the input unchanged.
        /// </summary>
        public string RemoveUnwantedChar(string All_folder)
        {
            try
            {
                string CorrectedString = Regex.Replace(All_folder, @"\t|\n|\r", "");
                // Only one replace pass runs, so "////" becomes "///", not "//".
                CorrectedString = CorrectedString.Replace(@"///", "//");
                // A quoted label also loses its quotes.
                if (All_folder.StartsWith("\""))
                    CorrectedString = CorrectedString.Replace("\"", "");
                // Trimming comes after the quote test, which looks at the raw input, so a piece
                // that starts with a space before its quote keeps its quotes.
                CorrectedString = CorrectedString.TrimStart();
                CorrectedString = CorrectedString.TrimEnd();
                return CorrectedString;
            }
            catch (Exception Ex)
            {
                m_objHelperClass.m_objLogFile.Error(Ex.Message + "\n" + Ex.StackTrace);
                return All_folder;
            }
            
        }

        /// <summary>
        /// Sets SentOn from the header's Date line when there is one. Otherwise, when SentOn falls
        /// on today's date or on DateTime.MinValue's date, it takes the date from
        /// UpdateDatetimeofMail for the EML file and writes the mail out again as a new EML file.
        /// Any exception returns the manipulator as it stands, with whatever was set before the
        /// failure.
        /// </summary>
        public MailManipulator CheckValidDate(MailManipulator f_objMailManipulator, string f_strEMLFileName, string EMLStartoffset)
        {

            try
            {
                // The CRLF put in front makes the search match only a Date header that starts a
                // line, not one such as Resent-Date.
                if (("\r\n" + f_objMailManipulator.m_objMail.TransportMessageHeader).Contains("\r\nDate: "))
                {
                    // The index is found in the CRLF-prefixed text, whose two added chars match
                    // the two of "\r\n" in the search string, so adding the length of "Date: "
                    // gives where the value starts in the real header. Worked case: a header that
                    // begins "Date: " matches at 0, so index is 6.
                    int index = ("\r\n" + f_objMailManipulator.m_objMail.TransportMessageHeader).IndexOf("\r\nDate: ") + "Date: ".Length;

                    string result = f_objMailManipulator.m_objMail.TransportMessageHeader.Substring(index, f_objMailManipulator.m_objMail.TransportMessageHeader.Length - index);

                    // If no CRLF follows the Date value, idx is -1 and Substring throws. The catch
                    // below then leaves SentOn unchanged.
                    int idx = result.IndexOf("\r\n");
                    string datetimevalue = result.Substring(0, idx);

                    // A value that DateTime.Parse cannot read throws into the catch, so SentOn
                    // stays as it was.
                    Senton = DateTime.Parse(datetimevalue);
                    f_objMailManipulator.m_objMail.SentOn = Senton;
                }
                else if (f_objMailManipulator.m_objMail.SentOn.ToShortDateString() == DateTime.Today.ToShortDateString() || f_objMailManipulator.m_objMail.SentOn.ToShortDateString() == DateTime.MinValue.ToShortDateString())
                {

                    //'change date time
                    Senton = UpdateDatetimeofMail(f_strEMLFileName);
                    // The test above compares short date strings, so a SentOn at any time of
                    // today's date counts, not only midnight.
                    f_objMailManipulator.m_objMail.SentOn = Senton;

                    // The new name joins the reader GUID, a fresh GUID, "_" and the mail's start
                    // offset. The mail's EML path is switched to it only after
                    // convertEmailItemToEml returns.
                    string finalEMLPath = m_objHelperClass.m_strDestinationPath + m_ReaderGuid.ToString() + Guid.NewGuid() + "_" + EMLStartoffset + ".eml";
                    f_objMailManipulator.convertEmailItemToEml(ref f_objMailManipulator.m_objMail, finalEMLPath, m_objHelperClass.m_strDestinationPath);
                    f_objMailManipulator.m_objMail.m_strEMLFilePath = finalEMLPath;
                }
                return f_objMailManipulator;
            }
            catch (Exception)
            {
                return f_objMailManipulator;
            }
        }

        /// <summary>
        /// Fills each missing date from the other, so a mail with only a received time gets it as
        /// its sent time, and the reverse; when both are DateTime.MinValue both stay so. HTMLBody
        /// takes the plain body only when HTMLBody is exactly the empty string and Body is not.
        /// </summary>
        public MailManipulator AssignDateBodytoMail(MailManipulator f_objMailManipulator)
        {
            if (f_objMailManipulator.m_objMail.SentOn == DateTime.MinValue)
                f_objMailManipulator.m_objMail.SentOn = f_objMailManipulator.m_objMail.ReceivedDateTime;
            if (f_objMailManipulator.m_objMail.ReceivedDateTime == DateTime.MinValue)
                f_objMailManipulator.m_objMail.ReceivedDateTime = f_objMailManipulator.m_objMail.SentOn;
            if (f_objMailManipulator.m_objMail.HTMLBody == "" && f_objMailManipulator.m_objMail.Body != "")
                f_objMailManipulator.m_objMail.HTMLBody = f_objMailManipulator.m_objMail.Body;
            return f_objMailManipulator;
        }

        /// <summary>
        /// Appends the mail's "start,size" entry, for example "1024,512", to the list and stores
        /// the list under folderid, adding the key if it is new. The caller's list object is the
        /// one stored, so later changes to it show in MailMappedFolderDict.
        /// </summary>
        public void UpdateMailOffsettolist(List<string> FolderMailList, string folderid, MboxMailInfo f_objMboxMailInfo)
        {
            FolderMailList.Add(f_objMboxMailInfo.m_lStartMailOffset.ToString() + "," + f_objMboxMailInfo.m_lSize.ToString());
            MailMappedFolderDict[folderid] = FolderMailList;
            HasFolder = true;
        }
        /// <summary>
        /// Files the message under each non-empty label, then hands it to mailFoundHandler and
        /// counts it as a success once, also when it carries no label.
        /// </summary>
        public void TakeOutFileMailProcessing(MboxMailInfo f_objMboxMailInfo, MailManipulator f_objMailManipulator)
        {
            try
            {
                string Foldersfromheader = string.Empty;
                isTakeOutFile = true;
                // The labels come from the class field mimeStr, not from either parameter, so
                // mimeStr must hold this message's raw MIME text before the call.
                Foldersfromheader = GetFoldersfromMailHeader(mimeStr);
                // Splits on a comma only when an even number of quotes follows it up to the end,
                // that is, when it is outside quotes. Worked case: Inbox,"A,B",Work gives Inbox,
                // "A,B" and Work.
                String split_pattern = ",(?=(?:[^\"]*\"[^\"]*\")*[^\"]*$)";
                string[] FoldersInfo = Regex.Split(Foldersfromheader, split_pattern);
                foreach (string folder in FoldersInfo)
                {
                    string folder_corrected = RemoveUnwantedChar(folder);
                    List<string> FolderMailsOffset = new List<string>();
                    // The nested handler uses nestedfoldercount to tell a label's first path
                    // segment from later ones, so it starts again at 0 for each label.
                    nestedfoldercount = 0;
                    // The empty test is on the raw piece, so a piece of only whitespace passes it
                    // and reaches the flat handler as an empty name.
                    if (folder == "")
                    {
                        continue;
                    }

                    // A label with a trailing slash, such as "A/", goes to the flat handler whole.
                    if (folder_corrected.Contains('/') && !folder_corrected.EndsWith("/"))
                        TakeoutNestedfolderhandler(folder_corrected, FolderMailsOffset, f_objMboxMailInfo);
                    else
                        TakeoutFlatFolderHandler(folder_corrected, FolderMailsOffset, f_objMboxMailInfo);
                }
                // Runs even when the header has no labels; an exception thrown earlier in this
                // method skips both the handler and the count.
                mailFoundHandler(f_objMailManipulator.m_objMail);
                m_uiSuccessMailCnt++;
            }
            catch (Exception ex)
            {
                m_objHelperClass.m_objLogFile.Error(ex.Message + "\n" + ex.StackTrace);
            }
        }
        /// <summary>
        /// Returns the value of the first header whose field is exactly "X-Gmail-Labels". When
        /// there is no such header, or MimeKit fails to load the text, it returns an empty string,
        /// and any error is logged.
        /// </summary>
        public string GetFoldersfromMailHeader(string mimestr)
        {
            string strGmailLabels = string.Empty;
            try
            {
                using (MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(mimestr + "\r\n"), false))
                {
                    MimeKit.MimeMessage newmessage = MimeKit.MimeMessage.Load(stream);
                    foreach (var header in newmessage.Headers)
                    {
                        // The == compare is case-sensitive, so a field spelled with other casing
                        // is not matched.
                        if (header.Field == "X-Gmail-Labels")
                        {
                            strGmailLabels = header.Value;
                            break;
                        }
                    }
                }
                return strGmailLabels;
            }
            catch (Exception ex)
            {
                m_objHelperClass.m_objLogFile.Error(ex.Message + "\n" + ex.StackTrace);
                return strGmailLabels;

            }
        }
        /// <summary>
        /// Walks a label such as "A/B/C" one segment at a time, building the path prefix in
        /// Folderconcate: "A", then "A/B", then "A/B/C". A prefix not yet in RaisedFolderInfo is
        /// raised as a folder and recorded. The mail's entry is added only at the last segment, and
        /// an intermediate folder gets a null list. An error in one segment is logged and the walk
        /// goes on.
        /// </summary>
        public void TakeoutNestedfolderhandler(string folder, List<string> FolderMailsOffset, MboxMailInfo f_objMboxMailInfo)
        {
            // lastseen counts every segment, empty ones too, so it can be compared with the array
            // length to find the last one.
            int lastseen = 0;
            string[] eachfoldernames = folder.Split('/');
            foreach (string foldername in eachfoldernames)
            {
                lastseen++;
                try
                {
                    // continue here also skips the nestedfoldercount increment at the end of the
                    // loop, so after a leading "/" the first real segment is still treated as the
                    // first.
                    if (foldername == "")
                    {
                        continue;
                    }
                    if (nestedfoldercount == 0)
                        Folderconcate = foldername;
                    else
                        Folderconcate = Folderconcate + "/" + foldername;



                    if (RaisedFolderInfo.ContainsKey(Folderconcate))
                    {
                        if (nestedfoldercount > 1)
                            isChildClass = true;
                        else
                            isChildClass = false;
                        // The parent ID is looked up by the bare segment name, not the path; when
                        // that name is not a key, TryGetValue sets m_strParentFolderID to null.
                        RaisedFolderInfo.TryGetValue(foldername, out m_strParentFolderID);
                        int pos = folder.LastIndexOf("/") + 1;
                        string f_strAfterStripFolName = folder.Substring(pos, folder.Length - pos);
                        HasFolder = true;
                        // Worked case for "A/B/C": the text after the last '/' is "C", and at "C"
                        // lastseen is 3, equal to the three segments, so only that step adds the
                        // mail.
                        if (foldername == f_strAfterStripFolName && lastseen == eachfoldernames.Length)
                        {
                            string findfolderid = RaisedFolderInfo[Folderconcate];
                            List<string> FolderMailList = MailMappedFolderDict[findfolderid];
                            // A null list marks a folder first raised as an intermediate segment;
                            // it gets a new list here.
                            if (FolderMailList == null)
                            {
                                FolderMailList = new List<string>();
                                UpdateMailOffsettolist(FolderMailList, findfolderid, f_objMboxMailInfo);
                            }
                            else
                                UpdateMailOffsettolist(FolderMailList, findfolderid, f_objMboxMailInfo);

                        }

                    }
                    else
                    {
                        try
                        {
                            // This branch runs unless the current f_objFolder ID is itself a key
                            // of RaisedFolderInfo, whose keys are label paths.
                            if (!RaisedFolderInfo.ContainsKey(f_objFolder.m_objFolderID.m_strFolderID))
                            {

                                if (nestedfoldercount != 0)
                                    isChildClass = true;
                                else
                                    isChildClass = false;
                                // The parent is the path minus its last segment, so "A/B" looks up
                                // "A"; when that is not found, m_strParentFolderID keeps the value
                                // left by an earlier step.
                                if (Folderconcate.Contains('/'))
                                {
                                    if (RaisedFolderInfo.ContainsKey(Folderconcate.Substring(0, Folderconcate.LastIndexOf("/"))))
                                        RaisedFolderInfo.TryGetValue(Folderconcate.Substring(0, Folderconcate.LastIndexOf("/")), out m_strParentFolderID);
                                }
                                else
                                {
                                    if (RaisedFolderInfo.ContainsKey(Folderconcate))
                                        RaisedFolderInfo.TryGetValue(Folderconcate, out m_strParentFolderID);

                                }
                                int pos = folder.LastIndexOf("/") + 1;
                                string f_strAfterStripFolName = folder.Substring(pos, folder.Length - pos);
                                // IsFolderContainData is true only for the label's last segment,
                                // the one the mail is filed under.
                                if (foldername == f_strAfterStripFolName && lastseen == eachfoldernames.Length)
                                {
                                    IsFolderContainData = true;
                                }
                                else
                                {
                                    IsFolderContainData = false;
                                }
                                // isChildClass, m_strParentFolderID and IsFolderContainData are
                                // all set before this call, so they already hold this folder's
                                // values when it runs; the new folder's ID is then read from
                                // f_objFolder.
                                RaiseFolderFoundEvent(foldername);
                                m_strParentFolderID = f_objFolder.m_objFolderID.m_strFolderID;
                                pos = folder.LastIndexOf("/") + 1;
                                f_strAfterStripFolName = folder.Substring(pos, folder.Length - pos);
                                // Recording the path lets a later label that shares this prefix,
                                // such as "A/D" after "A/B", reuse the folder instead of raising
                                // it again.
                                RaisedFolderInfo.Add(Folderconcate, f_objFolder.m_objFolderID.m_strFolderID);
                                HasFolder = true;
                                if (foldername == f_strAfterStripFolName && lastseen == eachfoldernames.Length)
                                {
                                    FolderMailsOffset.Add(f_objMboxMailInfo.m_lStartMailOffset.ToString() + "," + f_objMboxMailInfo.m_lSize.ToString());
                                    if (!MailMappedFolderDict.ContainsKey(f_objFolder.m_objFolderID.m_strFolderID))
                                        MailMappedFolderDict.Add(f_objFolder.m_objFolderID.m_strFolderID, FolderMailsOffset);

                                }
                                else
                                {
                                    // An intermediate folder maps to null until a later label ends
                                    // at it.
                                    if (!MailMappedFolderDict.ContainsKey(f_objFolder.m_objFolderID.m_strFolderID))
                                        MailMappedFolderDict.Add(f_objFolder.m_objFolderID.m_strFolderID, null);
                                }

                            }
                            else
                            {
                                // This lookup and the update below use the segment name as the key
                                // into MailMappedFolderDict.
                                List<string> FolderMailList = MailMappedFolderDict[foldername];
                                UpdateMailOffsettolist(FolderMailList, foldername, f_objMboxMailInfo);
                            }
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

                // Reached only for non-empty segments, so it counts the segments of this label
                // already joined into Folderconcate.
                nestedfoldercount++;
            }
        }
        /// <summary>
        /// Handles a label with no inner '/'. A new label is raised as a top-level folder holding
        /// this mail; for a label already known, the mail's entry is added to its stored list once.
        /// </summary>
        public void TakeoutFlatFolderHandler(string folder, List<string> FolderMailsOffset, MboxMailInfo f_objMboxMailInfo)
        {
            try
            {
                if (!RaisedFolderInfo.ContainsKey(folder))
                {
                    // Cleared before RaiseFolderFoundEvent, since a flat label has no parent.
                    isChildClass = false;
                    m_strParentFolderID = string.Empty;
                    RaiseFolderFoundEvent(folder);
                    FolderMailsOffset.Add(f_objMboxMailInfo.m_lStartMailOffset.ToString() + "," + f_objMboxMailInfo.m_lSize.ToString());
                    RaisedFolderInfo.Add(folder, f_objFolder.m_objFolderID.m_strFolderID);
                    if (!MailMappedFolderDict.ContainsKey(f_objFolder.m_objFolderID.m_strFolderID))
                        MailMappedFolderDict.Add(f_objFolder.m_objFolderID.m_strFolderID, FolderMailsOffset);
                    HasFolder = true;
                    // Follows the stored list's count, which includes this mail when the stored
                    // list is the one just filled.
                    if (MailMappedFolderDict[f_objFolder.m_objFolderID.m_strFolderID].Count > 0)
                    {
                        IsFolderContainData = true;
                    }
                    else
                        IsFolderContainData = false;
                }
                else
                {
                    string mapfolderid = RaisedFolderInfo[folder];
                    if (!FolderMailsOffset.Contains(f_objMboxMailInfo.m_lStartMailOffset.ToString() + "," + f_objMboxMailInfo.m_lSize.ToString()))
                        FolderMailsOffset.Add(f_objMboxMailInfo.m_lStartMailOffset.ToString() + "," + f_objMboxMailInfo.m_lSize.ToString());
                    // A stored null, which the nested handler leaves for an intermediate folder,
                    // is replaced here by a new list.
                    List<string> temp_FolderMailsOffset = MailMappedFolderDict[mapfolderid];
                    if (temp_FolderMailsOffset == null)
                        temp_FolderMailsOffset = new List<string>();
                    // The Contains check keeps a mail listed once, even when the same label
                    // appears twice in its header.
                    if (!temp_FolderMailsOffset.Contains(f_objMboxMailInfo.m_lStartMailOffset.ToString() + "," + f_objMboxMailInfo.m_lSize.ToString()))
                        temp_FolderMailsOffset.Add(f_objMboxMailInfo.m_lStartMailOffset.ToString() + "," + f_objMboxMailInfo.m_lSize.ToString());                        
                    MailMappedFolderDict[mapfolderid] = temp_FolderMailsOffset;
                }
            }
            catch (Exception ex)
            {
                m_objHelperClass.m_objLogFile.Error(ex.Message + "\n" + ex.StackTrace);
                // On failure the folder is reported as holding no data.
                IsFolderContainData = false;
            }
        }
        
    }
}

/*
 * Keeps the state of a mail reader that implements both IReader2 and IReader: per-instance
 * counters, folder maps, the reader Guid, a helper object holding source and destination paths,
 * and many static collections that every instance in the process shares. Each of the three
 * constructors first rejects any key other than one fixed GUID string, then fills the
 * invalid-extension list and zeroes the mail and attachment counters before any other setup.
 * IterateFolder walks the static LstFiles, raises a mailbox event and then a folder event for each
 * existing file, and records a FolderInfo for it in LstFolders. IsValidFile and IsValidFolder
 * screen a source path, turning any exception into false.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using TORTEZA.MemoryMappedFiles;
using TORTEZA.MboxHelper;
using TORTEZA.Exceptions;
using TORTEZA.SysMessagingItems;
using TORTEZA.MailExaminerCommon;
using TORTEZA.SysReader2Helper;

namespace TORTEZA.MboxEngine
{
    public partial class MailAnalyser : Reader.Reader2.IReader2, Reader.IReader
    {
        #region Class Varialbles & Objects
        /// <summary>
        /// indicates the process stop status
        /// </summary>
        private bool m_bStopProcess;

        /// <summary>
        /// /HelperClass Object
        /// </summary>
        private HelperClass m_objHelperClass;

        /// <summary>
        /// Hold all mails in the mailbox
        /// </summary>        
        private System.Collections.Hashtable m_objAllMails;
        /// <summary>
        /// Backing field for the public m_ReaderGuid property; the first and third constructors
        /// give it a fresh Guid.
        /// </summary>
        private Guid m_MailReaderGuid;

        /// <summary>
        /// variable to hold source file path
        /// </summary>
        private String strSrcFilePath = string.Empty;

        /// <summary>
        ///  variable to hold destination file path
        /// </summary>
        private String strDestFolderPath = string.Empty;

        /// <summary>
        /// Non-generic System.Collections.Queue, which does no locking of its own, so any use from
        /// several threads must be synchronized by the caller.
        /// </summary>
        private Queue m_objQMailObjToWrite;

        private ThreadParams[] m_objThreadParams;

        private Mailbox m_objMailbox;

        /// <summary>
        /// Added for Folder Filtering
        /// </summary>
        private bool m_FolderObjectAdded;
        private string m_currentfolderobjectid;
        /// <summary>
        /// Keyed by string with object values, which lets a key be checked before a folder is
        /// recorded again.
        /// </summary>
        private Dictionary<string, object> FolderAdded = new Dictionary<string, object>();
        /// <summary>
        /// Static, so its mappings are shared by every MailAnalyser instance in the process and
        /// survive past any single instance.
        /// </summary>
        public static Dictionary<string, string> SbdFolderMapping = new Dictionary<string, string>();
        private string mimeStr = string.Empty;

        /// <summary>
        /// class object for folder
        /// </summary>
        private Folder m_objFolder;
        int m_iPercentage = 0;
        int m_iPrevPercentage = 0;
        uint m_uiSuccessMailCnt;
        uint m_uiSuccessAttachmentCnt;
        private GetParams m_objGetFolderItemsParams;
        private ManualResetEvent m_objQOptimizationEvent;
        /// <summary>
        /// Defaults are threaded mode and scanning all items; the constructors here do not change
        /// them.
        /// </summary>
        private Mode m_Mode = Mode.THREADED;
        private ScanType m_objScanType = ScanType.ALLITEMS;
        /// <summary>
        /// holds the attachment filter
        /// </summary>
        private AttachFilterOptions m_oAttachFilter;
        /// <summary>
        /// Filled by GetListOfInvalidExtentions during construction; the field initializer runs
        /// first, so the list is never null when that method adds to it.
        /// </summary>
        private ArrayList m_objListOfInvalideFileExtention = new ArrayList();
        
        /// <summary>
        /// Static backing field for LstFiles: the first and third constructors each replace it with
        /// a new empty list, so creating an instance resets the file list that every instance
        /// reads.
        /// </summary>
        public static ArrayList m_objLstFiles = null;
        private ArrayList m_objLstFolders = null;
        public static ArrayList LstFiles
        {
            get
            {
                return m_objLstFiles;
            }
            set
            {
                m_objLstFiles = value;
            }
        }
        /// <summary>
        /// Instance list filled by IterateFolder with one FolderInfo per existing file in LstFiles.
        /// </summary>
        public ArrayList LstFolders
        {
            get
            {
                return m_objLstFolders;
            }
            set
            {
                m_objLstFolders = value;
            }
        }
        /// <summary>
        /// For Optimization
        /// Holds Folderpath and FolderID Pair
        /// </summary>
        private Dictionary<string, Folder> m_objFoldrPathToIDMap;
        private object m_objLock = new object();
        /// <summary>
        /// Checked/Unchecked Folder Info.
        /// </summary>
        private Dictionary<string, FolderObject> m_objScannedFolder;
        public Dictionary<string, FolderObject> ScannedFolderList
        {
            get
            {
                return m_objScannedFolder;
            }
            set
            {
                m_objScannedFolder = value;
            }
        }
        /// <summary>
        /// To prevent adding a folder multiple times.
        /// </summary>
        private Dictionary<string, string> RaisedFolderInfo = new Dictionary<string, string>();

        /// <summary>
        /// Exposes the same dictionary object as m_objFoldrPathToIDMap; the setter replaces it
        /// outright, and the first and third constructors start it empty.
        /// </summary>
        public Dictionary<string, Folder> FoldrPathToIDMap
        {
            get { return m_objFoldrPathToIDMap; }
            set { m_objFoldrPathToIDMap = value; }
        }

        private string m_selectedFolderID = string.Empty;

        private bool isChildClass = false;
        private string m_strParentFolderID = string.Empty;
        #endregion
        #region public Properties
        /// <summary>
        /// These statics are counters and mappings shared across all instances; nothing here resets
        /// them, so values from an earlier instance stay in place.
        /// </summary>
        public static int SkipFromcount = 0;
        public static int foldercount = 0;
        public static List<string> FolderMailMapping = new List<string>();
        public Dictionary<string, List<string>> MailMappedFolderDict = new Dictionary<string, List<string>>();
        public Dictionary<string, List<string>> NonTakeoutFilesMails = new Dictionary<string, List<string>>();
        public static Dictionary<string, string> NonTakeoutfilesname = new Dictionary<string, string>();
        public static Dictionary<string, Dictionary<string, List<string>>> FolderMapping = new Dictionary<string, Dictionary<string, List<string>>>();

        //to know whether only the selected folder is searched
        public static FolderID SelectedFolder = new FolderID();
        public static bool HasFolder = false;


        public string m_strSrcFilePath
        {
            get { return strSrcFilePath; }
            set { strSrcFilePath = value; }
        }

        /// <summary>
        /// property to store the destination path value
        /// </summary>
        public string m_strDestFolderPath
        {
            get { return strDestFolderPath; }
            set { strDestFolderPath = value; }
        }
        /// <summary>
        /// Property to Store Formmanager Guid
        /// </summary>
        public Guid m_ReaderGuid
        {
            get { return m_MailReaderGuid; }
            set { m_MailReaderGuid = value; }
        }
        #endregion

        private int nestedfoldercount = 0;
        private int SentItemCount = 0;
        private bool FolderDelemeterFound = false;
        //added for filter hirarchy
        public static bool ChilkatValidated;
        public string Folderconcate = null;
        public static Dictionary<string, string> Folderhirarchymap = new Dictionary<string, string>();
        #region Events
        public event Reader.MailboxFound eGetMailbox;
        public event Reader.FolderFound eGetFolder;
        public event Reader.MailFound eGetMail;
        public event Reader.AttachmentFound eGetAttachment;
        public event Reader.UpdatePercentage eGetPercentage;
        public event Reader.FolderItemsCompletion eFolderItemsCompletion;

        // The names the engine raises the events above by.
        private Reader.MailboxFound mailboxFoundHandler { get { return eGetMailbox; } set { eGetMailbox = value; } }
        private Reader.FolderFound folderFound { get { return eGetFolder; } set { eGetFolder = value; } }
        private Reader.MailFound mailFoundHandler { get { return eGetMail; } set { eGetMail = value; } }
        private Reader.AttachmentFound attachmentFoundHandler { get { return eGetAttachment; } set { eGetAttachment = value; } }
        private Reader.UpdatePercentage percentageHandler { get { return eGetPercentage; } set { eGetPercentage = value; } }
        private Reader.FolderItemsCompletion folderItemsCompletedHandler { get { return eFolderItemsCompletion; } set { eFolderItemsCompletion = value; } }
        /// <summary>
        /// Unlike the handlers above, these delegates have no public event, so within the code
        /// shown they can be set only from inside the class.
        /// </summary>
        private Reader.CalendarFound calendarFoundHandler;
        private Reader.ContactFound contactFoundHandler;
        private Reader.TaskFound taskFoundHandler;
        private Reader.NoteFound noteFoundHandler;
        private Reader.JournalFound journalFoundHandler;
        private Reader.DistributionListFound distributionListFoundHandler;
        #endregion
        #region Constructor
        /// <summary>
        /// Throws ArgumentNullException for a null or empty key and a plain Exception for any key
        /// that does not equal the fixed GUID string; only after both checks does it create the
        /// helper, the mail table, the queue and the empty file, folder and path-map collections.
        /// </summary>
        public MailAnalyser(string p_strkey)
        {
            if (string.IsNullOrEmpty(p_strkey))
                throw new ArgumentNullException(p_strkey);

            if (!"{01B5D572-D8B6-4ae0-95A2-01AA812F54B4}".Equals(p_strkey))
                throw new Exception();
            GetListOfInvalidExtentions();
            m_uiSuccessAttachmentCnt = 0;
            m_uiSuccessMailCnt = 0;
            m_bStopProcess = false;
            m_ReaderGuid = Guid.NewGuid();
            m_objHelperClass = new HelperClass();
            m_objAllMails = new Hashtable();
            m_objQMailObjToWrite = new Queue(); 
            LstFiles = new ArrayList();
            LstFolders = new ArrayList();

            FoldrPathToIDMap = new Dictionary<string, Folder>();
        }

        /// <summary>
        /// Applies the same key checks, then passes the deserialized source path to the helper only
        /// if that file exists and the destination only if that directory exists; it then calls
        /// DeSerialize with the same params and does not assign a reader Guid or create the mail
        /// table, queue or file lists here.
        /// </summary>
        public MailAnalyser(DeSerialiseParams p_objDeSerialiseParams, string p_strkey)
        {
            if (string.IsNullOrEmpty(p_strkey))
                throw new ArgumentNullException(p_strkey);

            if (!"{01B5D572-D8B6-4ae0-95A2-01AA812F54B4}".Equals(p_strkey))
                throw new Exception();

            GetListOfInvalidExtentions();

            m_bStopProcess = false;
            m_uiSuccessAttachmentCnt = 0;
            m_uiSuccessMailCnt = 0;
            m_objHelperClass = new HelperClass();
            if (!string.IsNullOrEmpty(p_objDeSerialiseParams.m_strSourcePath))
                if (File.Exists(p_objDeSerialiseParams.m_strSourcePath))
                    m_objHelperClass.SetSourceFilePath(ref p_objDeSerialiseParams.m_strSourcePath);
            if (!string.IsNullOrEmpty(p_objDeSerialiseParams.m_strDestinationPath))
                if (Directory.Exists(p_objDeSerialiseParams.m_strDestinationPath))
                    m_objHelperClass.SetDestinationFilePath(ref p_objDeSerialiseParams.m_strDestinationPath);

            DeSerialize(p_objDeSerialiseParams);
        }

        /// <summary>
        /// The paths are stored both in this instance and in the helper before validation, so the
        /// helper already holds them even when the constructor then throws. An ExceptionHolder is
        /// thrown only when the source path is neither a file that passes IsValidFile nor an
        /// existing directory.
        /// </summary>
        public MailAnalyser(string p_strSourcePath, string p_strDestFolderPath, string p_strkey)
        {
            if (string.IsNullOrEmpty(p_strkey))
                throw new ArgumentNullException(p_strkey);

            if (!"{01B5D572-D8B6-4ae0-95A2-01AA812F54B4}".Equals(p_strkey))
                throw new Exception();
            GetListOfInvalidExtentions();
            m_uiSuccessAttachmentCnt = 0;
            m_uiSuccessMailCnt = 0;
            m_bStopProcess = false;
            m_ReaderGuid = Guid.NewGuid();
            m_objHelperClass = new HelperClass();
            m_strSrcFilePath = p_strSourcePath;
            m_strDestFolderPath = p_strDestFolderPath;
            m_objHelperClass.SetSourceFilePath(ref p_strSourcePath);
            m_objHelperClass.SetDestinationFilePath(ref p_strDestFolderPath);
            m_objAllMails = new Hashtable();
            m_objQMailObjToWrite = new Queue();

            LstFiles = new ArrayList();
            LstFolders = new ArrayList();

            FoldrPathToIDMap = new Dictionary<string, Folder>();

            if (!IsValidFile(p_strSourcePath) && !Directory.Exists(p_strSourcePath))
            {
                ExceptionHolder objExpHold = new ExceptionHolder();
                objExpHold.ERROR_MESSAGE = "Please select the valid file.";
                objExpHold.READER_NAME = ExceptionHolder.READER_NAME_HOLDER.ChilkatMailAnalyser;
                throw objExpHold;

            }
        }
        #endregion

        /// <summary>
        /// Zeroes only the two success counters; the percentage fields and the other collections
        /// keep their values.
        /// </summary>
        private void ResetCountVariables()
        {
            m_uiSuccessAttachmentCnt = 0;
            m_uiSuccessMailCnt = 0;
        }

        /// <summary>
        /// Stores List of File Extentions
        /// </summary>
        private void GetListOfInvalidExtentions()
        {
            try
            {
                if (m_objListOfInvalideFileExtention != null)
                {
                    m_objListOfInvalideFileExtention.Add(".eml");
                    m_objListOfInvalideFileExtention.Add(".msg");
                    m_objListOfInvalideFileExtention.Add(".pdf");
                    m_objListOfInvalideFileExtention.Add(".rar");
                    m_objListOfInvalideFileExtention.Add(".exe");
                }
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// Validates Mbox File
        /// </summary>
        /// <param name="p_strSourceFile"></param>
        private bool IsValidFile(string p_strSourceFile)
        {
            bool bStatus = false;
            FileStream objFileStream = null;
            try
            {
                if (IsValidExtentionFile(p_strSourceFile))
                {
                    objFileStream = new FileStream(p_strSourceFile, FileMode.Open, FileAccess.Read);
                    BinaryReader objBinaryReader = new BinaryReader(objFileStream);
                    byte[] bMimeMarkerData = objBinaryReader.ReadBytes(15);
                    int offset = 0;
                    bStatus = IsMBOXMarkerFound(ref bMimeMarkerData, ref offset);
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                if (objFileStream != null)
                    objFileStream.Close();
            }
            return bStatus;
        }

        /// <summary>
        /// Valida Folder - added for folder filter
        /// </summary>
        /// <param name="p_strPath"></param>
        private bool IsValidFolder(string p_strPath)
        {
            bool retValue = false;
            try
            {
                if (m_bStopProcess)
                    return false;

                if (!string.IsNullOrEmpty(p_strPath))
                    if (Directory.Exists(p_strPath))
                    {
                        retValue = ValidateFolder(p_strPath);
                    }
            }
            catch (Exception)
            { }
            return retValue;
        }

        /// <summary>
        /// Remove Invalid characters from FileName and Folder Name
        /// </summary>
        /// <param name="filename"></param>
        /// <returns></returns>
        internal string RemoveInvalidChars(string filename)
        {
            string returnValue = filename; // store a return value in a temp variable

            // The set of invalid characters depends on the platform; on Windows, for example,
            // "a/b:c" becomes "a_b_c".
            foreach (char c in System.IO.Path.GetInvalidFileNameChars())
            {
                returnValue = returnValue.Replace(c, '_'); // iterate collection and replace is the invalid value with an underscore
            }

            // Truncation happens after replacement, so a 300-character name keeps its first 250
            // characters.
            if (returnValue.Length > 250)
            {
                returnValue = returnValue.Substring(0, 250); // restrict the path length. remove any chars from the charArray. 
                // Use this is you are providing a filepath instead of just a filename.
            }

            return returnValue;
        }

        /// <summary>
        /// Iterate Folders
        /// </summary>
        /// <returns></returns>
        private bool IterateFolder()
        {
            bool bStatus = false;
            FolderInfo objFolder = null;
            try
            {
                //now we have the files inside LstFiles
                foreach (string file in LstFiles)
                {
                    if (File.Exists(file))
                    {
                        // The helper's source path is switched to each file before its mailbox
                        // event is raised, so it names the file being processed at that moment.
                        m_objHelperClass.m_strSourceFilePath = file;
                        //get MailBox Information.
                        RaiseMailBoxFoundEvent(file);

                        //store the file path as a folder object into Lstfolder.                        
                        objFolder = new FolderInfo();
                        // Removing the dashes from a new Guid gives a 32-character hex id.
                        objFolder.Id = System.Guid.NewGuid().ToString().Replace("-", string.Empty);
                        objFolder.Name = RemoveInvalidChars(System.IO.Path.GetFileName(file));
                        objFolder.Path = file;
                        // Reads m_objMailbox after RaiseMailBoxFoundEvent; if it is still null at
                        // this point, the resulting exception is caught below and ends the loop.
                        objFolder.ParentId = m_objMailbox.m_objMailboxID.m_strMailboxID;
                        LstFolders.Add(objFolder);
                        //raise the folder object
                        RaiseFolderFoundEvent(objFolder);
                        objFolder = null;
                    }
                }
                bStatus = true;
            }
            catch (Exception ex)
            {
                m_objHelperClass.m_objLogFile.Error(ex.Message + "\n" + ex.StackTrace);
            }
            return bStatus;
        }

        /// <summary>
        /// Publicly readable, but it can be set only from inside this class.
        /// </summary>
        public DateTime Senton { get; private set; }

        /// <summary>
        /// Data Structure Storing File path And folders Added to that file...
        /// </summary>
        public Dictionary<string, Dictionary<string, List<string>>> AllFileFolders = new Dictionary<string, Dictionary<string, List<string>>>();

        /// <summary>
        /// Key : full file path + Folder Hierarchy Path
        /// Value : CFile
        /// </summary>
        public Dictionary<string, CFile> CFileReadobj = new Dictionary<string, CFile>();
        /// <summary>
        /// Static, so one CFile reference is shared by every instance rather than kept per
        /// instance.
        /// </summary>
        public static CFile f_cfileobj = null;
        public string CurrentFilePath = null;
        public Dictionary<string, string> SelectedFile = new Dictionary<string, string>();
        public static List<string> NonTakeOutFile = new List<string>();
        /// <summary>
        /// Private and static, so it is shared by all instances.
        /// </summary>
        private static int count;
        public static bool NormalDecodeFlag;

        /// <summary>
        /// Maintain Files and Folders Added
        /// Key : Folder path + file path
        /// Value :FolderInfo
        /// </summary>
        private Dictionary<string, FolderInfo> Foldermodefileadded = new Dictionary<string, FolderInfo>();

        public static string ClikcedFolderParent = null;

        /// <summary>
        /// Static flag; any instance that changes it changes it for every instance.
        /// </summary>
        public static bool Usingfoldermode = false;
        public static int tempcounter = 0;
        private Folder f_objFolder = null;
        /// <summary>
        /// To hold already read file
        /// </summary>
        private Dictionary<string, string> AddedFileList = new Dictionary<string, string>();
        /// <summary>
        /// Public mutable counters with no locking of their own in the code shown.
        /// </summary>
        public int ImportatntCount = 0;
        public int InboxCount = 0;
        public bool isTakeOutFile = false;

        /// <summary>
        /// Static, so it holds a single mailbox name for the whole process, and a value set by one
        /// instance is seen by all the others.
        /// </summary>
        public static string m_CurrentMailBoxName = string.Empty;
        private bool IsFolderContainData = false;
    }
}

using System;
using TORTEZA.SysMessagingItems;

namespace TORTEZA.MailExaminerCommon
{
    /// <summary>
    /// QuickScan, eAdVanceScan and FULL are other names of QUICK. Scan forces QUICK and runs
    /// QuickScan, and the parts of the engine test the one scan type the host passes under these
    /// names: folders are kept for later fetches under eAdVanceScan, a folder's mails are read under
    /// QuickScan, and the repeatable mail id (path*guid_offset) that GetMail finds a mail again by
    /// is given under QUICK and FULL. FullScan stays apart: under it GetMail does not look a mail up
    /// again.
    /// </summary>
    public enum ScanType
    {
        ALLITEMS,
        QUICK,
        QuickScan = QUICK,
        eAdVanceScan = QUICK,
        FULL = QUICK,
        FullScan,
        DeepScan
    }

    public enum Mode { THREADED, COMPACT, CopyAndOpen, EM_GET_MAIL, ACQUISITION }

    /// <summary>
    /// Attachment filter. This reader applies none.
    /// </summary>
    public class AttachFilterOptions
    {
    }

    /// <summary>
    /// Email filter: with bIsEmailFilter set, a mail is kept only when its sent date lies between
    /// the two dates. A date left at its default does not limit.
    /// </summary>
    public class ObjectFilterOptions
    {
        public bool bIsEmailFilter;
        public DateTime m_dtFromDate;
        public DateTime m_dtToDate;
    }

    public class GetParams
    {
        public AttachFilterOptions AttachFilter;
        public Mode EnumMode;
        public ObjectFilterOptions ObjectFilter;
    }

    public class ScanParams
    {
        public GetParams m_objGetParams;
        public Mode m_objMode;
        public ScanType m_objScanType;
        public bool m_bMaintainFolderHiearchy;
        public int m_iNumOfThreadsInPool;
    }

    public struct DeSerialiseParams
    {
        public string m_strDeserialiseFilePath;
        public string m_strSourcePath;
        public string m_strDestinationPath;
        public string m_strType;
    }

    public class CreateParam
    {
        public string m_strDeSerialiseFilePath;
        public string m_strDestinationPath;
        public string m_strSourcePath;
        public string m_strFileType;
    }

    public class ClsFolderCompletion
    {
        public FolderID m_objFolderID;
        public uint m_uiFolderItemsCnt;
    }
}

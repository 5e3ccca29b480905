using System;
using System.Threading;
using TORTEZA.MailExaminerCommon;
using TORTEZA.SysMessagingItems;

namespace TORTEZA.MboxHelper
{
    /// <summary>
    /// Where one message lies in its mailbox file, and the EML it is written to.
    /// </summary>
    [Serializable]
    public class MboxMailInfo
    {
        public long m_lStartMailOffset;
        public long m_lEndMailOffset;
        public long m_lSize;
        public MailID m_objMail_ID;
        public string m_strEmlPath;

        public void SetProperties(MailID p_objMailID, long p_lStartMailOffset, long p_lEndMailOffset, long p_lSize, string p_strEmlPath)
        {
            m_objMail_ID = p_objMailID;
            m_lStartMailOffset = p_lStartMailOffset;
            m_lEndMailOffset = p_lEndMailOffset;
            m_lSize = p_lSize;
            m_strEmlPath = p_strEmlPath;
        }
    }

    /// <summary>
    /// One worker's part of a file, and the event it sets when done.
    /// </summary>
    public class ThreadParams
    {
        public ManualResetEvent m_doneEvent;
        public int m_iThreadContext;
        public long m_lTotalFileSize;
        public long m_lStartChunk;
        public long m_lEndChunk;
    }

    public class GetMailListParams
    {
        public ThreadParams m_objThreadParam;
        public MailID[] m_objMailIds;
    }

    public class GetFolderItemsParams
    {
        public ThreadParams m_objThreadParam;
        public GetParams m_oGetParams;
        public FolderID m_objFolderId;
    }

    public struct GetAttachmentsFromIdsParams
    {
        public ThreadParams m_objThreadParam;
        public AttachmentID[] m_objAttachmentIds;
    }
}

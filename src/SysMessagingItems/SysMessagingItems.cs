/*
 * Plain carriers for what a reader reports. Ids nest mailbox, folder, item and attachment: a
 * FolderID holds a MailboxID with the reader id, a MailID inherits the folder id from
 * GenericItemID, and an AttachmentID points back to its mail's id. The id, mailbox and folder
 * types are marked Serializable, but Mail and Attachment are not.
 */
using System;

namespace TORTEZA.SysMessagingItems
{
    public enum FolderType { eRegularFolder, EN_PST_FOLDER }

    public enum IPMClassType { MESSAGE_RTF, IPM_NOTE, EN_EMAIL, MAIL }

    [Serializable]
    public class MailboxID
    {
        public string m_strMailboxID;
        public string m_strReaderID;
    }

    [Serializable]
    public class Mailbox
    {
        public MailboxID m_objMailboxID;
        public string m_strMailboxName;
    }

    [Serializable]
    public class FolderID
    {
        public string m_strFolderID;
        public MailboxID m_objMailboxId;

        public FolderID()
        {
        }

        /// <summary>
        /// Only this constructor creates the MailboxID; the parameterless one leaves m_objMailboxId
        /// null.
        /// </summary>
        public FolderID(string p_strReaderID, string p_strMailboxID, string p_strFolderID)
        {
            m_objMailboxId = new MailboxID();
            m_objMailboxId.m_strReaderID = p_strReaderID;
            m_objMailboxId.m_strMailboxID = p_strMailboxID;
            m_strFolderID = p_strFolderID;
        }
    }

    [Serializable]
    public class Folder
    {
        public FolderID m_objFolderID;
        public string m_strFolderName;
        public string m_folderPath;
        public string m_strMailboxName;
        public FolderType m_FolderType;
        /// <summary>
        /// Holds the parent's id string, not a FolderID.
        /// </summary>
        public string m_parentFolderID;
        public int FolderItemCount;

        public Folder()
        {
        }

        /// <summary>
        /// Leaves m_folderPath, m_FolderType and FolderItemCount at their defaults.
        /// </summary>
        public Folder(FolderID p_objFolderID, string p_strMailboxName, string p_strParentFolderID, string p_strFolderName)
        {
            m_objFolderID = p_objFolderID;
            m_strMailboxName = p_strMailboxName;
            m_parentFolderID = p_strParentFolderID;
            m_strFolderName = p_strFolderName;
        }
    }

    /// <summary>
    /// Id of any item; m_strGenericID is the key the reader looks the item up by.
    /// </summary>
    [Serializable]
    public class GenericItemID
    {
        public string m_strGenericID;
        public FolderID m_objFolderID;
    }

    [Serializable]
    public class MailID : GenericItemID
    {
        /// <summary>
        /// This value is separate from m_strGenericID, and the example prints this one.
        /// </summary>
        public string m_strMailID;
    }

    public class Mail
    {
        public MailID m_objMailID;
        public string m_strEMLFilePath;
        public string m_strFolderPath;
        public IPMClassType m_objIPMClassType;
        /// <summary>
        /// Set to DateTime.MinValue when the message has no Date header.
        /// </summary>
        public DateTime SentOn;
        /// <summary>
        /// Taken from the date after the last ';' of the Received header that MimeKit returns, and
        /// left at MinValue when that header is missing or its date does not parse.
        /// </summary>
        public DateTime ReceivedDateTime;
        public string Body;
        public string HTMLBody;
        /// <summary>
        /// Header lines in the form "Field: Value\r\n", which convertEmailItemToEml parses again
        /// when the mail has no EML file.
        /// </summary>
        public string TransportMessageHeader;
    }

    /// <summary>
    /// m_objItemID is the id of the mail that holds the attachment.
    /// </summary>
    public class AttachmentID
    {
        /// <summary>
        /// The attachment's position in the message as a string, read back with int.Parse; for
        /// example, "0" is the first attachment.
        /// </summary>
        public string m_strAttachmentID;
        public GenericItemID m_objItemID;
    }

    public class Attachment
    {
        public AttachmentID m_objAttachmentID;
        public string m_strFileName;
        /// <summary>Where the attachment was saved; null until it is saved.</summary>
        public string m_strFilePath;
    }

    // This reader supports mail only: the other item kinds exist for the contract's signatures.
    public class ContactID { }
    public class DistributionListID { }
    public class AppointmentID { }
    public class NoteID { }
    public class TaskID { }
    public class JournalID { }
    public class JournalItem { }
    public class NoteItem { }
    public class TaskItem { }
    public class ContactItem { }
    public class AppointmentItem { }
    public class DistListItem { }
}

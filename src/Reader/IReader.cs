/*
 * Declares the reader contract between host and engine. The host gets a reader from an
 * IReaderFactory2, subscribes to the events, and calls Scan, which reports mailboxes and folders.
 * It then passes the ids that those events carried back to GetFolderItems, GetMail and
 * GetAttachment. Each getter returns its item, or a count of items reported through the events.
 * IReader2 adds overloads that take GetParams, plus events and getters for non-mail items.
 */
using System;
using TORTEZA.MailExaminerCommon;
using TORTEZA.SysMessagingItems;

namespace TORTEZA.Reader
{
    public delegate void MailboxFound(Mailbox p_objMailbox);
    public delegate void FolderFound(Folder p_objFolder);
    public delegate void MailFound(Mail p_objMail);
    /// <summary>
    /// The attachment arrives as object, so handlers cast it to Attachment, as the example and the
    /// tests do.
    /// </summary>
    public delegate void AttachmentFound(object p_objAttachment);
    public delegate void UpdatePercentage(int p_iPercentage);
    /// <summary>
    /// Carries the folder's id and its item count.
    /// </summary>
    public delegate void FolderItemsCompletion(ClsFolderCompletion p_objFolderCompletion);
    public delegate void CalendarFound(AppointmentItem p_objAppointment);
    public delegate void ContactFound(ContactItem p_objContact);
    public delegate void TaskFound(TaskItem p_objTask);
    public delegate void NoteFound(NoteItem p_objNote);
    public delegate void JournalFound(JournalItem p_objJournal);
    public delegate void DistributionListFound(DistListItem p_objDistList);

    /// <summary>
    /// The host's reader contract: a reader reports what it finds through these events and hands
    /// out mails and attachments on request.
    /// </summary>
    public interface IReader
    {
        event MailboxFound eGetMailbox;
        event FolderFound eGetFolder;
        event MailFound eGetMail;
        event AttachmentFound eGetAttachment;
        event UpdatePercentage eGetPercentage;
        event FolderItemsCompletion eFolderItemsCompletion;

        bool Scan(ScanParams p_objScanParams);
        /// <summary>
        /// Takes a MailID from an earlier eGetMail report.
        /// </summary>
        Mail GetMail(MailID p_objMailId);
        /// <summary>
        /// The uint-returning list getters give a count, and their items arrive through the events.
        /// </summary>
        uint GetMailList(MailID[] p_objMailIds);
        uint GetFolderItems(FolderID p_objFolderId);
        Attachment GetAttachment(AttachmentID p_objAttachmentId);
        uint GetAttachmentsFromAttachmentIds(AttachmentID[] p_objAttachmentIds);
        uint GetAllMailBoxes();
        uint GetAllFolders(MailboxID p_objMailBoxId);
        /// <summary>
        /// Serialize writes the reader's state to a file, and DeSerialize or the factory's
        /// DeSerialiseParams overload reads it back.
        /// </summary>
        bool Serialize(string p_strSerialiseFilePath);
        bool DeSerialize(string p_strDeSerialiseFilePath);
        bool StopProcess();
        void SetProcessFlag(bool p_bStopProcess);
        Guid GetReaderGuid();
    }
}

namespace TORTEZA.Reader.Reader2
{
    /// <summary>
    /// The second form of the reader contract: the getters take GetParams, and non-mail items
    /// have their own events and getters.
    /// </summary>
    public interface IReader2 : IReader
    {
        event CalendarFound eventCalendarFound;
        event ContactFound eventContactFound;
        event TaskFound eventTaskFound;
        event NoteFound eventNoteFound;
        event JournalFound eventJournalFound;
        event DistributionListFound eventDistListFound;

        /// <summary>
        /// GetParams.ObjectFilter can restrict mails to a sent-date range.
        /// </summary>
        Mail GetMail(GetParams p_objGetParams, MailID p_objMailId);
        uint GetMailList(GetParams p_objGetParams, MailID[] p_objMailId);
        uint GetFolderItems(GetParams p_objGetParams, FolderID p_objFolderIds);
        uint GetContactList(GetParams p_objGetParams, ContactID[] p_objContactIDs);
        uint GetDistributionItemsList(GetParams p_objGetParams, DistributionListID[] p_objMailId);
        uint GetCalendarList(GetParams p_objGetParams, AppointmentID[] p_objCalendarIDs);
        uint GetNoteList(GetParams p_objGetParams, NoteID[] p_objNotesIDs);
        uint GetTaskList(GetParams p_objGetParams, TaskID[] p_objTaskIDs);
        uint GetJournalList(GetParams p_objGetParams, JournalID[] p_objJournalIDs);
        JournalItem GetJournal(GetParams p_objGetParams, JournalID p_objJournalID);
        NoteItem GetNote(GetParams p_objGetParams, NoteID p_objNoteID);
        TaskItem GetTask(GetParams p_objGetParams, TaskID p_objTaskID);
        ContactItem GetContact(GetParams p_objGetParams, ContactID p_objContactID);
        AppointmentItem GetCalendar(GetParams p_objGetParams, AppointmentID p_objCalendarID);
        DistListItem GetDistributionList(GetParams p_objGetParams, DistributionListID p_objDistributionListID);
        void Reset();
        string GetReaderSubType();
    }

    /// <summary>
    /// What the host calls to create a reader of this kind.
    /// </summary>
    public abstract class IReaderFactory2
    {
        /// <summary>
        /// Only the CreateParam overload returns an IReader2; the others return the base IReader.
        /// </summary>
        public abstract IReader CreateInstance(String p_strSourcePath, String p_strDestFolderPath, String p_strFileType, String p_strkey);
        public abstract IReader CreateInstance(String p_strSourcePath, String p_strDestFolderPath, String p_strkey);
        public abstract IReader CreateInstance(DeSerialiseParams p_objDeSerialiseParams, String p_strkey);
        public abstract IReader2 CreateInstance(CreateParam p_objCreateInstanceParams, String p_strkey);
        public abstract Object InitialiseSession();
    }
}

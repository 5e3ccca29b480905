/*
 * Test helper that stands in for the host. It makes a reader through MboxFactoryClass with a
 * unique temporary Root, and records everything the reader's events report into lists. Tests call
 * Source, then Create, then Scan, and then Items for each folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using TORTEZA.MailExaminerCommon;
using TORTEZA.MboxEngine;
using TORTEZA.Reader.Reader2;
using TORTEZA.SysMessagingItems;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace MboxEngine.Tests
{
    /// <summary>
    /// Plays the host: makes a reader through the factory in a fresh folder and records what its
    /// events report.
    /// </summary>
    internal sealed class Host
    {
        public const string Key = "{01B5D572-D8B6-4ae0-95A2-01AA812F54B4}";
        /// <summary>
        /// Each Host gets its own directory with the "mbox" prefix, and this class never deletes
        /// it.
        /// </summary>
        public readonly string Root = Directory.CreateTempSubdirectory("mbox").FullName;
        public readonly List<Mailbox> Mailboxes = new List<Mailbox>();
        public readonly List<Folder> Folders = new List<Folder>();
        public readonly List<Mail> Mails = new List<Mail>();
        public readonly List<Attachment> Attachments = new List<Attachment>();
        public readonly List<int> Percentages = new List<int>();
        public readonly List<ClsFolderCompletion> Completions = new List<ClsFolderCompletion>();
        public IReader2 Reader;

        /// <summary>
        /// Create makes this folder before creating the reader.
        /// </summary>
        public string Destination => Path.Combine(Root, "out");

        /// <summary>Copies a mailbox of the test data (or writes the given text) under Root.</summary>
        public string Source(string name, string text = null)
        {
            string path = Path.Combine(Root, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            if (text == null)
                File.Copy(Path.Combine(AppContext.BaseDirectory, "data", Path.GetFileName(name)), path);
            else
                File.WriteAllText(path, text);
            return path;
        }

        public Host Create(string source, CreateParam create = null)
        {
            Directory.CreateDirectory(Destination);
            // When a CreateParam is given, the source argument is ignored.
            Reader = new MboxFactoryClass().CreateInstance(create ?? new CreateParam { m_strSourcePath = source, m_strDestinationPath = Destination }, Key);
            Reader.eGetMailbox += Mailboxes.Add;
            Reader.eGetFolder += Folders.Add;
            Reader.eGetMail += Mails.Add;
            Reader.eGetAttachment += attachment => Attachments.Add((Attachment)attachment);
            Reader.eGetPercentage += Percentages.Add;
            Reader.eFolderItemsCompletion += Completions.Add;
            return this;
        }

        public bool Scan(bool hierarchy = true, GetParams getParams = null)
        {
            // Always scans with eAdVanceScan; a null getParams is passed through unchanged.
            return Reader.Scan(new ScanParams { m_objScanType = ScanType.eAdVanceScan, m_bMaintainFolderHiearchy = hierarchy, m_objGetParams = getParams });
        }

        /// <summary>
        /// Returns the first folder with that name, or null when there is none.
        /// </summary>
        public Folder Folder(string name) => Folders.Find(f => f.m_strFolderName == name);

        /// <summary>Clears what was reported so far and lists one folder's mails.</summary>
        public List<Mail> Items(Folder folder, GetParams getParams = null)
        {
            Mails.Clear();
            Attachments.Clear();
            // Without GetParams, the IReader overload is used.
            if (getParams == null)
                Reader.GetFolderItems(folder.m_objFolderID);
            else
                Reader.GetFolderItems(getParams, folder.m_objFolderID);
            // Returns a copy, so a later Items call that clears Mails leaves this list intact.
            return new List<Mail>(Mails);
        }
    }
}

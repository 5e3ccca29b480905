// Plays the host's part: creates the reader through MboxFactoryClass, scans, then fetches each
// folder's mails and their attachments.
// Usage: dotnet run --project example -- <mbox file or folder> <destination folder> [--flat]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TORTEZA.Exceptions;
using TORTEZA.MailExaminerCommon;
using TORTEZA.MboxEngine;
using TORTEZA.Reader.Reader2;
using TORTEZA.SysMessagingItems;

// The same key value that the tests pass as Host.Key; it goes to CreateInstance together with the
// CreateParam.
const string Key = "{01B5D572-D8B6-4ae0-95A2-01AA812F54B4}";
// Full paths let relative arguments resolve against the current directory: args[0] is the mbox
// file or folder and args[1] is the destination.
CreateParam create = new CreateParam { m_strSourcePath = Path.GetFullPath(args[0]), m_strDestinationPath = Path.GetFullPath(args[1]) };
Directory.CreateDirectory(create.m_strDestinationPath);
IReader2 reader;
try
{
    // When the reader cannot take its source, CreateInstance throws ExceptionHolder, and the
    // program prints its ERROR_MESSAGE and exits with code 1.
    reader = new MboxFactoryClass().CreateInstance(create, Key);
}
catch (ExceptionHolder ex)
{
    Console.WriteLine("Error: " + ex.ERROR_MESSAGE);
    return 1;
}

List<Folder> folders = new List<Folder>();
List<Mail> mails = new List<Mail>();
List<Attachment> attachments = new List<Attachment>();
reader.eGetMailbox += mailbox => Console.WriteLine($"Mailbox {mailbox.m_strMailboxName}");
reader.eGetFolder += folder =>
{
    Console.WriteLine($"Folder  {folder.m_strFolderName} (id {folder.m_objFolderID.m_strFolderID}, parent {folder.m_parentFolderID})");
    // A folder reported again with the same id string is listed only once.
    if (!folders.Any(f => f.m_objFolderID.m_strFolderID == folder.m_objFolderID.m_strFolderID))
        folders.Add(folder);
};
reader.eGetMail += mail =>
{
    Console.WriteLine($"  Mail  {mail.m_objMailID.m_strMailID} sent {mail.SentOn:u}");
    mails.Add(mail);
};
// A named local function gives one delegate that the loop can remove and add again with -=, which
// a fresh lambda could not.
void OnAttachment(object attachment) => attachments.Add((Attachment)attachment);

// eAdVanceScan is the same value as QUICK, and --flat clears the folder hierarchy flag.
ScanParams scan = new ScanParams { m_objScanType = ScanType.eAdVanceScan, m_bMaintainFolderHiearchy = !args.Contains("--flat") };
Console.WriteLine("Scan: " + reader.Scan(scan));

// The loop walks a copy, so a handler that adds folders during a fetch cannot break the
// enumeration.
foreach (Folder folder in folders.ToList())
{
    // Clearing both lists lets each folder's GetMail and GetAttachment calls see only what its own
    // GetFolderItems reported.
    mails.Clear();
    attachments.Clear();
    // GetMail and GetAttachment drop the attachment subscription, so each folder makes it again.
    reader.eGetAttachment -= OnAttachment;
    reader.eGetAttachment += OnAttachment;
    Console.WriteLine($"GetFolderItems {folder.m_strFolderName}: {reader.GetFolderItems(new GetParams(), folder.m_objFolderID)} mails");
    foreach (Mail listed in mails.ToList())
    {
        Mail mail = reader.GetMail(listed.m_objMailID);
        // GetMail may return null, and such mails are skipped.
        if (mail != null)
            Console.WriteLine($"  GetMail {mail.m_objMailID.m_strMailID} sent {mail.SentOn:u} -> {mail.m_strEMLFilePath}");
    }
    foreach (Attachment reported in attachments.ToList())
    {
        Attachment attachment = reader.GetAttachment(reported.m_objAttachmentID);
        if (attachment != null)
            Console.WriteLine($"  GetAttachment {attachment.m_strFileName} -> {attachment.m_strFilePath}");
    }
}
return 0;

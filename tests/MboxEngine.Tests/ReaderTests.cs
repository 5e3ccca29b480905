/*
 * Drives the mbox reader through a Host test helper. Each test puts source files under the host's
 * root, creates a reader on a file or folder and usually scans it. It then checks what the host
 * collected: mailboxes, folders, mails, attachments, progress percentages and folder completions.
 * Per-folder and per-mail calls run after a scan, because the folder and mail IDs they take come
 * from the scan's reports. SampleMails and Tree reuse the three-mail sample.mbox, so the counts,
 * bodies and dates in the assertions are known in advance.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using TORTEZA.Exceptions;
using TORTEZA.MailExaminerCommon;
using TORTEZA.MboxEngine;
using TORTEZA.SysMessagingItems;
using Xunit;

namespace MboxEngine.Tests
{
    /// <summary>
    /// One test for each job a host gives the reader.
    /// </summary>
    public class ReaderTests
    {
        /// <summary>The three mails of sample.mbox, each with its "From " line.</summary>
        internal static string[] SampleMails()
        {
            // The split is zero-width. It cuts just after a newline where a line starts with "From
            // " and a token holding an @, so each "From " line stays at the head of its own mail.
            // The file's first mail has no newline before it, so no empty leading piece is
            // produced.
            return Regex.Split(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data", "sample.mbox")), @"(?<=\n)(?=From \S+@)");
        }

        /// <summary>tree/Inbox (all three mails), tree/Inbox.sbd/Sub, tree/Sent and a text file.</summary>
        internal static string Tree(Host host)
        {
            string[] mails = SampleMails();
            // Inbox takes all three mails, while Sub and Sent take one each, so a scan of the tree
            // finds 3 + 1 + 1 = 5 mails.
            host.Source("tree/Inbox", string.Concat(mails));
            // Sub lies in the Inbox.sbd directory, and the hierarchy test expects it as a child
            // folder of Inbox.
            host.Source("tree/Inbox.sbd/Sub", mails[1]);
            host.Source("tree/Sent", mails[2]);
            // The folder scans expect no folder or mailbox for this non-mailbox file, which keeps
            // their count at three.
            host.Source("tree/notes.txt", "just notes\n");
            // The directory path is returned so that callers hand the reader a folder source
            // rather than a single file.
            return Path.Combine(host.Root, "tree");
        }

        [Fact]
        public void CreateInstance_TakesMailboxFileOrFolder_RefusesOtherSourcesAndKeys()
        {
            Host host = new Host();
            string mbox = host.Source("sample.mbox");
            // A single mailbox file is accepted as a source.
            Assert.NotNull(host.Create(mbox).Reader);
            // A new Host is given the root directory itself, showing that a folder holding a
            // mailbox file is accepted too.
            Assert.NotNull(new Host().Create(host.Root).Reader);
            // A plain text file is refused with an ExceptionHolder that carries a user-facing
            // message.
            ExceptionHolder error = Assert.Throws<ExceptionHolder>(() => host.Create(host.Source("notes.txt", "just notes\n")));
            Assert.Equal("Please select the valid file.", error.ERROR_MESSAGE);

            MboxFactoryClass factory = new MboxFactoryClass();
            // An empty key throws ArgumentNullException, while a well-formed but different key
            // throws exactly Exception. Assert.Throws matches the exact type, so a subclass would
            // fail.
            Assert.Throws<ArgumentNullException>(() => factory.CreateInstance(mbox, host.Destination, ""));
            Assert.Throws<Exception>(() => factory.CreateInstance(mbox, host.Destination, "{01B5D572-D8B6-4AE0-95A2-01AA812F54B4}"));
            // With only a source path in CreateParam, this overload returns null instead of
            // throwing.
            Assert.Null(factory.CreateInstance(new CreateParam { m_strSourcePath = mbox }, Host.Key));
        }

        [Fact]
        public void Scan_MboxFile_ReportsMailboxMailsFolderAndEachMail()
        {
            Host host = new Host();
            host.Create(host.Source("sample.mbox"));
            Assert.True(host.Scan());

            Mailbox mailbox = Assert.Single(host.Mailboxes);
            // A file source gives one mailbox named after the file, holding one folder, "Mails",
            // whose parent ID is the mailbox ID.
            Assert.Equal("sample.mbox", mailbox.m_strMailboxName);
            Folder folder = Assert.Single(host.Folders);
            Assert.Equal("Mails", folder.m_strFolderName);
            Assert.Equal(mailbox.m_objMailboxID.m_strMailboxID, folder.m_parentFolderID);
            Assert.Equal(3, host.Mails.Count);
            Assert.All(host.Mails, mail => Assert.Equal(folder.m_objFolderID.m_strFolderID, mail.m_objMailID.m_objFolderID.m_strFolderID));

            Mail report = host.Mails[1];
            // Both dates are compared in UTC, so the test does not depend on the machine's time
            // zone. The received time is one minute after the sent time.
            Assert.Equal(new DateTime(2024, 1, 2, 11, 30, 0), report.SentOn.ToUniversalTime());
            Assert.Equal(new DateTime(2024, 1, 2, 11, 31, 0), report.ReceivedDateTime.ToUniversalTime());
            // Header lines are expected to end in CRLF.
            Assert.Contains("Subject: Report attached\r\n", report.TransportMessageHeader);
            Assert.Equal("See the report.", report.Body.Trim());
            Assert.Contains("<b>report</b>", report.HTMLBody);
            // The last mail's body holds a "From " line after a blank line: it is no new mail.
            Assert.EndsWith("The mail goes on after it.", host.Mails[2].Body.Trim());
        }

        [Fact]
        public void Scan_FolderTree_ReportsOneFolderPerMailboxFileUnderItsParent()
        {
            Host host = new Host();
            host.Create(Tree(host));
            Assert.True(host.Scan());

            Mailbox mailbox = Assert.Single(host.Mailboxes);
            Assert.Equal("tree", mailbox.m_strMailboxName);
            // The names are sorted before comparing, so the order in which folders are reported is
            // not part of the contract.
            Assert.Equal(new[] { "Inbox", "Sent", "Sub" }, host.Folders.Select(f => f.m_strFolderName).OrderBy(n => n));
            // A nested folder's parent is the ID of the folder above it, while a top-level
            // folder's parent is the mailbox ID.
            Assert.Equal(host.Folder("Inbox").m_objFolderID.m_strFolderID, host.Folder("Sub").m_parentFolderID);
            Assert.Equal(mailbox.m_objMailboxID.m_strMailboxID, host.Folder("Sent").m_parentFolderID);
            Assert.Equal(5, host.Mails.Count);
        }

        [Fact]
        public void Scan_FolderWithoutHierarchy_ReportsOneMailboxPerMailboxFile()
        {
            Host host = new Host();
            host.Create(Tree(host));
            // Without hierarchy, each of the three mailbox files becomes its own mailbox with one
            // folder, and the mail count stays 3 + 1 + 1 = 5.
            Assert.True(host.Scan(hierarchy: false));

            Assert.Equal(new[] { "Inbox", "Sent", "Sub" }, host.Mailboxes.Select(m => m.m_strMailboxName).OrderBy(n => n));
            Assert.Equal(3, host.Folders.Count);
            Assert.Equal(5, host.Mails.Count);

            // Scanning again reports each mailbox file's folder and mails once more.
            host.Folders.Clear();
            host.Mails.Clear();
            Assert.True(host.Scan(hierarchy: false));
            Assert.Equal(3, host.Folders.Count);
            Assert.Equal(5, host.Mails.Count);
        }

        [Fact]
        public void Scan_GmailTakeout_ReportsLabelFoldersThatListTheirMails()
        {
            Host host = new Host();
            string source = host.Source("takeout.mbox");
            host.Create(source);
            Assert.True(host.Scan());

            // Each mail is reported once, however many labels it carries.
            Assert.Equal(new[] { "Body of takeout mail 1.", "Body of takeout mail 2.", "Body of takeout mail 3." }, host.Mails.Select(m => m.Body.Trim()));
            Mailbox mailbox = Assert.Single(host.Mailboxes);
            Assert.Equal(new[] { "Archived", "Important", "Inbox", "Projects", "Work" }, host.Folders.Select(f => f.m_strFolderName).OrderBy(n => n));
            // A label path such as Work/Projects becomes a Work folder under the mailbox and a
            // Projects folder under Work.
            Assert.Equal(mailbox.m_objMailboxID.m_strMailboxID, host.Folder("Work").m_parentFolderID);
            Assert.Equal(host.Folder("Work").m_objFolderID.m_strFolderID, host.Folder("Projects").m_parentFolderID);

            // Lists a label folder's mails in order and joins their trimmed bodies with "|", so
            // one string shows both membership and order.
            string Bodies(string label) => string.Join("|", host.Items(host.Folder(label), new GetParams()).Select(m => m.Body.Trim()));
            Assert.Equal("Body of takeout mail 1.|Body of takeout mail 2.", Bodies("Inbox"));
            Assert.Equal("Body of takeout mail 1.|Body of takeout mail 3.", Bodies("Projects"));
            Assert.Equal("Body of takeout mail 2.", Bodies("Important"));
            Assert.Equal("Body of takeout mail 3.", Bodies("Archived"));
            // Work exists only as the parent of Projects, so it lists no mails of its own.
            Assert.Equal("", Bodies("Work"));
            Assert.Contains("Subject: Takeout mail 1\r\n", host.Items(host.Folder("Inbox"), new GetParams())[0].TransportMessageHeader);

            // A mail that can no longer be read is left out, and the one before it is not repeated.
            string text = File.ReadAllText(source);
            // Everything from the first "From 1730" onward is cut from the file while the reader
            // is kept. Projects, which listed mails 1 and 3, must then list mail 1 alone.
            File.WriteAllText(source, text.Substring(0, text.IndexOf("From 1730")));
            Assert.Equal("Body of takeout mail 1.", Bodies("Projects"));
        }

        [Fact]
        public void GetFolderItems_ListsEachMailOfALargeMailbox_WithPercentagesAndCompletion()
        {
            Host host = new Host();
            string[] mails = SampleMails();
            // The big body is 12000 lines of 99 'x' characters plus a newline, which is 1,200,000
            // characters. Trimming drops the final newline, giving the 1,199,999 expected below.
            string big = "From eve@example.com Thu Jan 04 08:00:00 2024\nFrom: Eve <eve@example.com>\nSubject: Big\n"
                + "Date: Thu, 4 Jan 2024 08:00:00 +0000\nMessage-ID: <m4@example.com>\nMIME-Version: 1.0\nContent-Type: text/plain\n\n"
                + string.Concat(Enumerable.Repeat(new string('x', 99) + "\n", 12000)) + "\n";
            // The big mail is placed between sample mails, so the boundaries on both sides of it
            // are checked.
            host.Create(host.Source("big.mbox", mails[0] + big + mails[1] + mails[2]));
            Assert.True(host.Scan());
            Folder folder = Assert.Single(host.Folders);

            // Both a null GetParams and an empty one must give the same listing. Progress and
            // completions are cleared before each round.
            foreach (GetParams getParams in new[] { null, new GetParams() })
            {
                host.Percentages.Clear();
                host.Completions.Clear();
                Assert.Equal(new[] { 34, 1199999, 15, 91 }, host.Items(folder, getParams).Select(m => m.Body.Trim().Length));
                Assert.Equal(100, host.Percentages.Last());
                // OrderBy is a stable sort, so equality with the sorted copy means the percentages
                // never go down.
                Assert.Equal(host.Percentages.OrderBy(p => p), host.Percentages);
                ClsFolderCompletion completion = Assert.Single(host.Completions);
                // Exactly one completion is reported for the folder, and it counts all four mails.
                Assert.Equal(4u, completion.m_uiFolderItemsCnt);
                Assert.Equal(folder.m_objFolderID.m_strFolderID, completion.m_objFolderID.m_strFolderID);
            }
        }

        [Fact]
        public void GetMail_WritesThatMessageToTheDestination_AndAppliesTheEmailFilter()
        {
            Host host = new Host();
            host.Create(host.Source("sample.mbox"));
            host.Scan();
            // The ID of the second mail, "Report attached", is used.
            MailID id = host.Items(host.Folders[0])[1].m_objMailID;

            Mail mail = host.Reader.GetMail(id);
            // The EML file is written directly into the destination directory.
            Assert.Equal(host.Destination, Path.GetDirectoryName(mail.m_strEMLFilePath));
            string eml = File.ReadAllText(mail.m_strEMLFilePath);
            Assert.Contains("Subject: Report attached", eml);
            // The other two mails' texts must be absent, showing that only the requested message
            // is written.
            Assert.DoesNotContain("Plain hello", eml);
            Assert.DoesNotContain("Quoting", eml);
            Assert.Equal(new DateTime(2024, 1, 2, 11, 30, 0), mail.SentOn.ToUniversalTime());

            GetParams Filter(DateTime from, DateTime to) => new GetParams { ObjectFilter = new ObjectFilterOptions { bIsEmailFilter = true, m_dtFromDate = from, m_dtToDate = to } };
            // With a from-date on the send day and a default to-date, the mail passes; the test
            // treats a default to-date as no upper bound.
            Assert.NotNull(host.Reader.GetMail(Filter(new DateTime(2024, 1, 2), default(DateTime)), id));
            // A window that starts after the send date excludes the mail, and GetMail then returns
            // null.
            Assert.Null(host.Reader.GetMail(Filter(new DateTime(2024, 1, 3), new DateTime(2024, 2, 1)), id));
        }

        [Fact]
        public void GetMailList_ReportsTheMailsAskedFor()
        {
            Host host = new Host();
            host.Create(host.Source("sample.mbox"));
            host.Scan();
            MailID[] ids = host.Items(host.Folders[0]).Select(m => m.m_objMailID).ToArray();

            host.Mails.Clear();
            // The return value counts the mails reported, and they reach the host in the order
            // asked for.
            Assert.Equal(2u, host.Reader.GetMailList(new[] { ids[0], ids[2] }));
            Assert.Equal(new[] { "Hello Bob,", "Bob," }, host.Mails.Select(m => m.Body.Split('\n')[0]));

            host.Mails.Clear();
            // The overload that takes GetParams reports the mail the same way.
            Assert.Equal(1u, host.Reader.GetMailList(new GetParams(), new[] { ids[1] }));
            Assert.Equal("See the report.", Assert.Single(host.Mails).Body.Trim());
        }

        [Fact]
        public void GetAttachments_SaveTheAttachmentIntoTheDestination()
        {
            Host host = new Host();
            host.Create(host.Source("sample.mbox"));
            host.Scan();
            // Only listing the folder's items reports the attachment's details; nothing is saved
            // at this point.
            host.Items(host.Folders[0]);
            Attachment reported = Assert.Single(host.Attachments);
            Assert.Equal("report.txt", reported.m_strFileName);

            host.Attachments.Clear();
            // The attachment is saved and reported with its file path. The file is then deleted so
            // that GetAttachment must write it again.
            Assert.Equal(1u, host.Reader.GetAttachmentsFromAttachmentIds(new[] { reported.m_objAttachmentID }));
            Attachment saved = Assert.Single(host.Attachments);
            Assert.Equal("Attachment bytes: 0123456789\n", File.ReadAllText(saved.m_strFilePath));
            File.Delete(saved.m_strFilePath);

            saved = host.Reader.GetAttachment(reported.m_objAttachmentID);
            Assert.Equal(Path.Combine(host.Destination, "report.txt"), saved.m_strFilePath);
            Assert.Equal("Attachment bytes: 0123456789\n", File.ReadAllText(saved.m_strFilePath));
            // The root must hold only the destination and the source, which shows that no other
            // files or directories are left beside them.
            Assert.Equal(new[] { host.Destination, Path.Combine(host.Root, "sample.mbox") }, Directory.GetFileSystemEntries(host.Root).OrderBy(p => p));
        }

        [Fact]
        public void GetAllMailBoxesAndFolders_ReportAgainWhatTheScanFound()
        {
            Host host = new Host();
            host.Create(host.Source("sample.mbox"));
            host.Scan();
            Mailbox mailbox = host.Mailboxes[0];
            Folder folder = host.Folders[0];
            host.Mailboxes.Clear();
            host.Folders.Clear();

            Assert.Equal(1u, host.Reader.GetAllMailBoxes());
            // Assert.Same requires the very Mailbox object from the scan, not a copy.
            Assert.Same(mailbox, Assert.Single(host.Mailboxes));
            host.Reader.GetAllFolders(mailbox.m_objMailboxID);
            Folder again = Assert.Single(host.Folders);
            // The folder is checked by ID and name, not by instance.
            Assert.Equal(folder.m_objFolderID.m_strFolderID, again.m_objFolderID.m_strFolderID);
            Assert.Equal("Mails", again.m_strFolderName);
        }

        [Fact]
        public void SerializeThenDeSerialize_RestoresTheScanIntoANewReader()
        {
            Host host = new Host();
            string source = host.Source("sample.mbox");
            host.Create(source);
            host.Scan();
            string state = Path.Combine(host.Root, "state.bin");
            // The scan's state is written to a file.
            Assert.True(host.Reader.Serialize(state));

            // The new reader is never scanned. After DeSerialize, the first host's folder ID alone
            // is enough to list its three mails.
            Host restored = new Host().Create(source);
            Assert.True(restored.Reader.DeSerialize(state));
            Assert.Equal(3, restored.Items(host.Folders[0]).Count);

            Host created = new Host();
            // Passing a deserialise path in CreateParam restores the scan at creation, so the
            // mailbox ID matches the original.
            created.Create(null, new CreateParam { m_strDeSerialiseFilePath = state, m_strSourcePath = source, m_strDestinationPath = created.Destination });
            Assert.Equal(1u, created.Reader.GetAllMailBoxes());
            Assert.Equal(host.Mailboxes[0].m_objMailboxID.m_strMailboxID, Assert.Single(created.Mailboxes).m_objMailboxID.m_strMailboxID);
        }

        [Fact]
        public void StoppedReader_ReportsNoMails_UntilReset()
        {
            Host host = new Host();
            host.Create(host.Source("sample.mbox"));
            host.Scan();
            Folder folder = host.Folders[0];

            Assert.True(host.Reader.StopProcess());
            // The first StopProcess returns true, and a second call on an already stopped reader
            // returns false.
            Assert.False(host.Reader.StopProcess());
            Assert.Empty(host.Items(folder));
            // Reset lifts the stop. SetProcessFlag(true) then stops listing again.
            host.Reader.Reset();
            Assert.Equal(3, host.Items(folder).Count);
            host.Reader.SetProcessFlag(true);
            Assert.Empty(host.Items(folder));
        }
    }
}

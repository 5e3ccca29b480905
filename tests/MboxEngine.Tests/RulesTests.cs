/*
 * Checks the edge rules the reader depends on: where a message ends, what GetMail writes, filters
 * given at scan time, empty Gmail labels, missing destinations, dates on anonymised "From " lines,
 * Takeout detection and label-name cleaning. Scenario tests go through Host and the shared sample
 * data. The helper tests call a MailAnalyser built with Host.Key directly and need no scan.
 */
using System;
using System.IO;
using System.Linq;
using TORTEZA.MailExaminerCommon;
using TORTEZA.MboxEngine;
using TORTEZA.SysMessagingItems;
using Xunit;

namespace MboxEngine.Tests
{
    /// <summary>
    /// The rules, branches and error paths the jobs rest on.
    /// </summary>
    public class RulesTests
    {
        /// <summary>
        /// xUnit creates a new instance of the test class for each test, so every test gets its own
        /// reader.
        /// </summary>
        private readonly MailAnalyser m_objReader = new MailAnalyser(Host.Key);

        [Fact]
        public void MessageBoundary_FromLineWithoutHeadersAfterIt_IsNoNewMail()
        {
            Host host = new Host();
            string[] mails = ReaderTests.SampleMails();
            // A "From " line follows a blank line but has no header lines after it. It must stay
            // in the first mail's body, leaving two mails.
            host.Create(host.Source("quoted.mbox", mails[0].TrimEnd() + "\n\nFrom someone@example.com Mon Jan 01 09:00:00 2024\nwrote this.\n\n" + mails[1]));
            host.Scan();

            Assert.Equal(2, host.Mails.Count);
            Assert.EndsWith("wrote this.", host.Mails[0].Body.Trim());
        }

        [Fact]
        public void GetMail_OfAFilesFirstMail_AfterAnotherFolderWasOpened_WritesJustThatMail()
        {
            Host host = new Host();
            host.Create(ReaderTests.Tree(host));
            host.Scan();
            MailID first = host.Items(host.Folder("Inbox"))[0].m_objMailID;
            // Opening Sent moves the reader into another file before the first Inbox mail is
            // fetched again.
            host.Items(host.Folder("Sent"));

            string eml = File.ReadAllText(host.Reader.GetMail(first).m_strEMLFilePath);
            Assert.Contains("Subject: Plain hello", eml);
            // The EML must stop at the first mail's end and not run into the next mail of the
            // file.
            Assert.DoesNotContain("Report attached", eml);
        }

        [Fact]
        public void EmailFilterPassedToScan_DropsExcludedMailsOfALabelFolder()
        {
            Host host = new Host();
            host.Create(host.Source("takeout.mbox"));
            // A filter given at scan time keeps applying when the label folder is listed later
            // with an empty GetParams.
            host.Scan(getParams: new GetParams { ObjectFilter = new ObjectFilterOptions { bIsEmailFilter = true, m_dtFromDate = new DateTime(2024, 1, 4) } });

            Assert.Equal("Body of takeout mail 2.", Assert.Single(host.Items(host.Folder("Inbox"), new GetParams())).Body.Trim());
        }

        [Fact]
        public void Scan_GmailTakeout_ReportsAMailWithAnEmptyLabelHeader()
        {
            Host host = new Host();
            string text = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data", "takeout.mbox"));
            // Only the third mail's label header is emptied. The scan must still succeed and
            // report that mail.
            host.Create(host.Source("empty-label.mbox", text.Replace("X-Gmail-Labels: Work/Projects,Archived", "X-Gmail-Labels: ")));
            Assert.True(host.Scan());

            Assert.Equal("Body of takeout mail 3.", host.Mails.Last().Body.Trim());
        }

        [Fact]
        public void GetMail_ReturnsNull_ForAnUnknownIdOrAMissingDestination()
        {
            Host host = new Host();
            host.Create(host.Source("sample.mbox"));
            host.Scan();
            MailID id = host.Items(host.Folders[0])[0].m_objMailID;

            Assert.Null(host.Reader.GetMail(new MailID { m_strMailID = "unknown" }));
            // With the destination deleted, GetMail returns null rather than throwing.
            Directory.Delete(host.Destination, true);
            Assert.Null(host.Reader.GetMail(id));
        }

        [Fact]
        public void UpdateDatetimeofMail_ReadsTheDateOfAnAnonymisedFromLine()
        {
            Host host = new Host();
            string anonymised = host.Source("a.eml", "From ???@??? Mon Jan 01 10:00:00 2024\nSubject: x\n\nbody\n");
            string plain = host.Source("b.eml", "From alice@example.com Mon Jan 01 10:00:00 2024\nSubject: x\n\nbody\n");

            // A date is read only from the "???@???" form of the "From " line; a normal sender
            // yields default(DateTime).
            Assert.Equal(new DateTime(2024, 1, 1, 10, 0, 0), m_objReader.UpdateDatetimeofMail(anonymised));
            Assert.Equal(default(DateTime), m_objReader.UpdateDatetimeofMail(plain));
        }

        [Fact]
        public void IsGoogleTakeoutMbox_LooksForGmailHeaders()
        {
            Host host = new Host();
            Assert.True(m_objReader.IsGoogleTakeoutMbox(host.Source("takeout.mbox")));
            Assert.False(m_objReader.IsGoogleTakeoutMbox(host.Source("sample.mbox")));
            // A missing file gives false instead of an exception.
            Assert.False(m_objReader.IsGoogleTakeoutMbox(Path.Combine(host.Root, "missing.mbox")));
        }

        [Fact]
        public void LabelNames_AreCleaned()
        {
            // Quotes, spaces, CR and LF are removed, along with a leading apostrophe. An
            // encoded-word label is not decoded: its charset prefix and question marks are
            // stripped and the rest is kept.
            Assert.Equal("MyLabel", m_objReader.CheckFolderName("\"My Label\"\r\n"));
            Assert.Equal("Inbox", m_objReader.CheckFolderName("'Inbox"));
            Assert.Equal("SW5ib3g==", m_objReader.CheckFolderName("=?utf-8?B?SW5ib3g=?="));

            // The name is cut where a header name follows a CRLF or where "-From" follows, and a
            // plain name is left as it is.
            Assert.Equal("Inbox", m_objReader.CheckValidEPofFolder("Inbox\r\nReceived"));
            Assert.Equal("Work", m_objReader.CheckValidEPofFolder("Work\r\nDate"));
            Assert.Equal("Label", m_objReader.CheckValidEPofFolder("Label-From x"));
            Assert.Equal("Plain", m_objReader.CheckValidEPofFolder("Plain"));

            // Surrounding whitespace and double quotes are removed, and a run of three slashes
            // becomes two.
            Assert.Equal("Inbox", m_objReader.RemoveUnwantedChar(" \tInbox\r\n"));
            Assert.Equal("a//b", m_objReader.RemoveUnwantedChar("a///b"));
            Assert.Equal("Quoted", m_objReader.RemoveUnwantedChar("\"Quoted\""));
        }
    }
}

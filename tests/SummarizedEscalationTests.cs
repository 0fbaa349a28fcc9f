/*
 * Checks summarized escalations, which mail PDF reports of open NC tasks grouped by entity instead
 * of one mail per item. The seed data give two entities of service type 3. Employee 1 (group 10)
 * is mapped to both entities, employee 2 (group 20) only to entity 50, and projects 100 and 101
 * sit on those entities with open and closed tasks. The step's TO audience is group 10 and its CC
 * audience is group 20. Tests add a rule and a due entry, run, and read each report back through
 * pdftotext. Mails are expected per set of entities the TO and CC recipients share, then once more
 * for entities only the TO side sees.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using PI.Escalation.Model;
using Xunit;

namespace PI.EscalationBusiness.Tests
{
    public class SummarizedEscalationTests : DatabaseTest
    {
        /// <summary>
        /// Folder the report generator writes into. The last test also expects an outdated file
        /// here to be deleted.
        /// </summary>
        const string ReportFolder = "/tmp/pidev-files/Documents/Reports/MainReport/Temp/";
        readonly BLEscalationExecutionDetails run = new BLEscalationExecutionDetails();
        readonly long workFlow, step;

        public SummarizedEscalationTests()
        {
            Db.Run(@"INSERT INTO ""CH_tblEmployeeBasics"" VALUES (1, 'tom@example.com', 'Tom'), (2, 'cara@example.com', 'Cara');
                INSERT INTO ""PI_EmployeeUserGroups"" VALUES (10, 1), (20, 2);
                INSERT INTO ""PI_EmployeeEntityMapping"" VALUES (1, 50, 3), (1, 51, 3), (2, 50, 3);
                INSERT INTO ""PI_Entity"" VALUES (50, 'North site'), (51, 'South site');
                INSERT INTO ""PI_EntityProduct"" VALUES (50, 3), (51, 3);
                INSERT INTO ""CH_tblProjectBasics"" (""ProjectId"", ""ClientId"", ""PIServiceTypeID"", ""EntityId_PI_Entity"") VALUES (100, 7, 3, 50), (101, 7, 3, 51);
                INSERT INTO ""TM_Task"" (""TaskTitle"", ""DueDate"", ""StatusType"", ""NotificationFor"", ""ProjectId"") VALUES
                    ('Broken valve', '2026-12-01', 'Open', 'NC', 100), ('Loose rail', '2026-12-02', 'Open', 'NC', 101), ('Old leak', '2026-11-01', 'Closed', 'NC', 100);
                INSERT INTO ""PI_EmailTemplates"" (""ID"", ""NotificationType"", ""MAIL_SUBJECT"", ""MAIL_MESSAGE"") VALUES (5, 'EML', 'Open items', 'The report is attached.')");
            workFlow = Db.Id(@"INSERT INTO ""PI_EscalationWorkFlow"" (""Name"", ""ClientID_CH_tblClientBasic"") VALUES ('Summary', 7)");
            step = Db.Id(@"INSERT INTO ""PI_EscalationWorkFlowDetails"" (""ID_PI_EscalationWorkFlow"", ""NotificationCategory"", ""PIServiceTypeId"", ""DurationType"", ""DurationValues"",
                ""NotificationTime"") VALUES (@w, 'NC', 3, 'H', '1', '09:00')", "w", workFlow);
            Db.Run(@"INSERT INTO ""PI_EscalationNotificationType"" (""ID_PI_EscalationWorkFlowDetails"", ""NotificationType"", ""ID_PI_EmailTemplates"") VALUES (@s, 'EML', 5);
                INSERT INTO ""PI_EscalationAudience"" (""ID_PI_EscalationWorkFlowDetails"", ""Recipient"", ""RecipientType"", ""ID_PI_UserGroup"") VALUES
                    (@s, 'User', 'TO', '10'), (@s, 'User', 'CC', '20')", "s", step);
        }

        /// <summary>
        /// Runs the external pdftotext tool in layout mode with '-' as output, so the text comes
        /// back on standard output. Backslashes become slashes so Windows-style paths still
        /// resolve. The output is read to the end before WaitForExit, so a full pipe cannot stall
        /// the child process.
        /// </summary>
        static string PdfText(string path)
        {
            var pdftotext = Process.Start(new ProcessStartInfo("pdftotext", "-layout " + path.Replace('\\', '/') + " -") { RedirectStandardOutput = true, UseShellExecute = false });
            string text = pdftotext.StandardOutput.ReadToEnd();
            pdftotext.WaitForExit();
            return text;
        }

        [Fact]
        public void RunMailsSharedAndRemainingEntitiesAsPdfReports()
        {
            Db.Run(@"INSERT INTO ""PI_EscalationNotificationRule"" (""ID_PI_EscalationWorkFlowDetails"", ""NotificationFor"") VALUES (@s, 'NC');
                INSERT INTO ""PI_EscalationExecution"" (""ID_PI_EscalationWorkFlow"", ""ID_PI_EscalationWorkFlowDetails"", ""AlertDate"") VALUES (@w, @s, @a)",
                "s", step, "w", workFlow, "a", DateTime.Now.AddMinutes(-1));

            Assert.True(run.ExecuteEscalationData());

            DataRow[] mails = Mails();
            // The first mail covers entity 50, which both recipients can see, so employee 2 is the
            // CC. Its report lists only the open task of project 100. The closed task is left out.
            Assert.Equal(new object[] { "tom@example.com", "cara@example.com", "Open items" }, new[] { mails[0]["MailTo"], mails[0]["MailCC"], mails[0]["Subject"] });
            string shared = PdfText((string)mails[0]["AttachmentPath"]);
            Assert.Contains("Broken valve", shared);
            Assert.DoesNotContain("Loose rail", shared);
            Assert.DoesNotContain("Old leak", shared);
            // The second mail covers entity 51, which only the TO recipient is mapped to, so it
            // has an empty CC and lists project 101's task.
            Assert.Equal("", mails[1]["MailCC"]);
            Assert.Contains("Loose rail", PdfText((string)mails[1]["AttachmentPath"]));
            Assert.Equal(2, mails.Length);
        }

        [Fact]
        public void EveryToGroupIsMailed()
        {
            // Employee 4 joins as the only member of group 30 and is mapped to entity 51. The TO
            // audience becomes groups '30,10', in that order.
            Db.Run(@"INSERT INTO ""CH_tblEmployeeBasics"" VALUES (4, 'dan@example.com', 'Dan');
                INSERT INTO ""PI_EmployeeUserGroups"" VALUES (30, 4);
                INSERT INTO ""PI_EmployeeEntityMapping"" VALUES (4, 51, 3);
                UPDATE ""PI_EscalationAudience"" SET ""ID_PI_UserGroup"" = '30,10' WHERE ""RecipientType"" = 'TO';
                INSERT INTO ""PI_EscalationNotificationRule"" (""ID_PI_EscalationWorkFlowDetails"", ""NotificationFor"") VALUES (@s, 'NC');
                INSERT INTO ""PI_EscalationExecution"" (""ID_PI_EscalationWorkFlow"", ""ID_PI_EscalationWorkFlowDetails"", ""AlertDate"") VALUES (@w, @s, @a)",
                "s", step, "w", workFlow, "a", DateTime.Now.AddMinutes(-1));

            Assert.True(run.ExecuteEscalationData());

            // Each TO group is handled separately, in list order. Group 30 gets entity 51 with no
            // CC, because employee 2 cannot see it. Group 10 then gets entity 50 with the CC and
            // entity 51 alone.
            Assert.Equal(new object[] { "dan@example.com", "", "tom@example.com", "cara@example.com", "tom@example.com", "" },
                Mails().SelectMany(m => new[] { m["MailTo"], m["MailCC"] }));
        }

        /// <summary>
        /// An NC step without a matching rule sends nothing. An INS step sends both entity mails
        /// with or without a rule, and adding the rule does not double them.
        /// </summary>
        [Theory]
        [InlineData("NC", false, 0)]
        [InlineData("INS", false, 2)]
        [InlineData("INS", true, 2)]
        public void SummariesGoOutOnceForTheirRulesOrForInspections(string category, bool rule, int expectedMails)
        {
            Db.Run(@"UPDATE ""PI_EscalationWorkFlowDetails"" SET ""NotificationCategory"" = @c;
                INSERT INTO ""PI_EscalationExecution"" (""ID_PI_EscalationWorkFlow"", ""ID_PI_EscalationWorkFlowDetails"", ""AlertDate"") VALUES (@w, @s, @a)",
                "c", category, "s", step, "w", workFlow, "a", DateTime.Now.AddMinutes(-1));
            if (rule)
            {
                Db.Run(@"INSERT INTO ""PI_EscalationNotificationRule"" (""ID_PI_EscalationWorkFlowDetails"", ""NotificationFor"") VALUES (@s, @c)", "s", step, "c", category);
            }

            run.ExecuteEscalationData();

            Assert.Equal(expectedMails, Mails().Length);
        }

        [Fact]
        public void GroupedSummarySendsOneReportPerEntityOfTheProduct()
        {
            // The call's result is replaced at once by audiences built by hand, so only the call
            // itself is exercised.
            var audiences = run.GetEscalationWorkFlowDetailInspection(workFlow, step);
            audiences = new[] { new EscalationWorkFlowDetail { Recipient = "User", RecipientType = "TO", UserGroupIDs = "10" },
                new EscalationWorkFlowDetail { Recipient = "User", RecipientType = "CC", UserGroupIDs = "20" } }.ToList();
            // With GroupBy set, the summary is expected to send one report per entity of product
            // 3. Entity 50 goes with the CC, and entity 51 goes without it because employee 2 is
            // not mapped there.
            var detail = new EscalationExecutionDetail { ClientId = 7, ProductID = 3, NotificationFor = "NC", EscaltionWorkflowDetailID = step, GroupBy = true };

            Assert.True(run.ExecuteSummarizedEscalation(audiences, detail, step));

            DataRow[] mails = Mails();
            Assert.Equal(new object[] { "tom@example.com", "cara@example.com", "tom@example.com", "" }, mails.SelectMany(m => new[] { m["MailTo"], m["MailCC"] }));
            Assert.Contains("Broken valve", PdfText((string)mails[0]["AttachmentPath"]));
            Assert.Contains("Loose rail", PdfText((string)mails[1]["AttachmentPath"]));
        }

        [Fact]
        public void ReportPagesCarryItemsLinksAndFootersAndOldFilesAreRemoved()
        {
            Directory.CreateDirectory(ReportFolder);
            string old = ReportFolder + "old.pdf";
            File.WriteAllText(old, "old");
            File.SetLastWriteTime(old, DateTime.Now.AddDays(-2));
            // Sixty more open NC tasks on project 100 make the report run to two pages.
            Db.Run(@"INSERT INTO ""TM_Task"" (""TaskTitle"", ""DueDate"", ""StatusType"", ""NotificationFor"", ""ProjectId"")
                SELECT 'Item ' || n, '2026-12-03', 'Open', 'NC', 100 FROM generate_series(1, 60) n");

            // Builds the report for client 7, this step, product 3 and entities 50 and 51, for
            // category NC, and returns the file path.
            string path = run.ViewSummarizedReport(7, step, 3, "50,51", 0, "NC", null, 1);

            string text = PdfText(path);
            Assert.StartsWith(ReportFolder, path.Replace('\\', '/'));
            Assert.Contains("Open items: NC", text);
            Assert.Contains("Item 60", text);
            Assert.Contains("Loose rail", text);
            // Each item is expected to link to its task's details page. Task 1 is the first seeded
            // task.
            Assert.Contains("http://localhost/pi/Task/Details/1", text);
            Assert.Contains("Page 1 of 2", text);
            Assert.Contains("Page 2 of 2", text);
            // A file last written two days ago is gone after the report is generated.
            Assert.False(File.Exists(old));
        }
    }
}

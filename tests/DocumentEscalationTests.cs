/*
 * Checks document escalations for client 7. The constructor seeds three employees, group 10,
 * template 4 and a one-step workflow whose step mails group 10 plus a fixed address. Each test
 * adds a document row and an execution entry that is already due, runs the escalation, and reads
 * back the stored mails and the entry row. The tests expect each run to mail the step's recipients
 * and then move the entry on to the next step. After the last step, the entry is closed.
 */
using System;
using System.Data;
using System.Linq;
using Xunit;

namespace PI.EscalationBusiness.Tests
{
    public class DocumentEscalationTests : DatabaseTest
    {
        /// <summary>
        /// One id serves as both the document row's key and the entry's ID_PI_Documents, and that
        /// shared value is what links the entry to its document.
        /// </summary>
        static readonly Guid Document = new Guid("6f9619ff-8b86-d011-b42d-00c04fc964ff");
        readonly BLEscalationExecutionDetails run = new BLEscalationExecutionDetails();
        /// <summary>
        /// Ids of the seeded workflow and its first step. The constructor sets them, and Entry and
        /// the tests read them.
        /// </summary>
        readonly long workFlow, step;

        public DocumentEscalationTests()
        {
            Db.Run(@"INSERT INTO ""CH_tblEmployeeBasics"" VALUES (1, 'alan@example.com', 'Alan'), (3, 'gina@example.com', 'Gina'), (5, 'qa@example.com', 'Quinn');
                INSERT INTO ""PI_EmployeeUserGroups"" VALUES (10, 3);
                INSERT INTO ""PI_EmailTemplates"" (""ID"", ""NotificationType"", ""MAIL_SUBJECT"", ""MAIL_MESSAGE"") VALUES
                    (4, 'EML', '##Name## expires', 'Dear ##UserName##, ##Description## (##FileName##) is valid until ##ValidityDate##.')");
            // Client 7 on the workflow is the value the first test later expects in every mail's
            // ClientID column.
            workFlow = Db.Id(@"INSERT INTO ""PI_EscalationWorkFlow"" (""Name"", ""ClientID_CH_tblClientBasic"") VALUES ('Documents', 7)");
            // First step: recipient 'Allocator', user group 10 (employee 3), employee 5's address
            // as a fixed EmailId, and template 4. The EML row inserted next gives this step a mail
            // channel.
            step = Db.Id(@"INSERT INTO ""PI_EscalationWorkFlowDetails"" (""ID_PI_EscalationWorkFlow"", ""Recipient"", ""ID_PI_UserGroup"", ""EmailId"", ""ID_PI_EmailTemplates"")
                VALUES (@w, 'Allocator', 10, 'qa@example.com', 4)", "w", workFlow);
            Db.Run(@"INSERT INTO ""PI_EscalationNotificationType"" (""ID_PI_EscalationWorkFlowDetails"", ""NotificationType"") VALUES (@s, 'EML')", "s", step);
        }

        /// <summary>
        /// Creates an entry at the first step for the document, with AlertDate one minute in the
        /// past so the next run treats it as due.
        /// </summary>
        long Entry()
        {
            return Db.Id(@"INSERT INTO ""PI_EscalationExecution"" (""ID_PI_EscalationWorkFlow"", ""ID_PI_EscalationWorkFlowDetails"", ""ID_PI_Documents"", ""AlertDate"")
                VALUES (@w, @s, @d, @a)", "w", workFlow, "s", step, "d", Document, "a", DateTime.Now.AddMinutes(-1));
        }

        [Fact]
        public void RunMailsEachRecipientTheDocumentThenTheNextStepsRecipientsAndCloses()
        {
            // Employee 6 in group 20 will be the group recipient of the second step.
            Db.Run(@"INSERT INTO ""CH_tblEmployeeBasics"" VALUES (6, 'hank@example.com', 'Hank'); INSERT INTO ""PI_EmployeeUserGroups"" VALUES (20, 6)");
            // The second step is inserted after the first, so it follows it in the workflow. The
            // first run is expected to move the entry here.
            long next = Db.Id(@"INSERT INTO ""PI_EscalationWorkFlowDetails"" (""ID_PI_EscalationWorkFlow"", ""Recipient"", ""ID_PI_UserGroup"", ""ID_PI_EmailTemplates"")
                VALUES (@w, 'Allocator', 20, 4)", "w", workFlow);
            Db.Run(@"INSERT INTO ""PI_EscalationNotificationType"" (""ID_PI_EscalationWorkFlowDetails"", ""NotificationType"") VALUES (@s, 'EML');
                INSERT INTO ""PI_Documents"" VALUES (@d, @w, 'Permit', 'Fire permit', 'permit.pdf', '2026-12-31', null, 1)", "s", next, "d", Document, "w", workFlow);
            long entry = Entry();

            Assert.True(run.ExecuteEscalationData());

            DataRow[] mails = Mails();
            // Expected order: the group member first, then employee 1 from the document, then the
            // step's own EmailId.
            Assert.Equal(new object[] { "gina@example.com", "alan@example.com", "qa@example.com" }, mails.Select(m => m["MailTo"]));
            Assert.Equal("Permit expires", mails[0]["Subject"]);
            Assert.StartsWith("Dear Gina, Fire permit (permit.pdf) is valid until 12/31/2026", (string)mails[0]["Body"]);
            Assert.StartsWith("Dear Quinn,", (string)mails[2]["Body"]);
            Assert.All(mails, m => Assert.Equal(7, m["ClientID"]));
            DataRow row = Execution(entry);
            // After one run, the entry points at the next step and keeps the id of the last mail
            // sent. ActionDate is still empty, so the entry remains open.
            Assert.Equal(next, row["ID_PI_EscalationWorkFlowDetails"]);
            Assert.Equal(mails[2]["ID"], row["MAIL_ID_tblMail"]);
            Assert.Equal(DBNull.Value, row["ActionDate"]);

            // The second run finds the entry still due. Step two has no EmailId, so only the group
            // 20 member and employee 1 are mailed.
            Assert.True(run.ExecuteEscalationData());

            Assert.Equal(new object[] { "hank@example.com", "alan@example.com" }, Mails().Skip(3).Select(m => m["MailTo"]));
            row = Execution(entry);
            // With no step after the second one, the step id becomes 0 and AlertDate is cleared,
            // which is how a closed entry looks.
            Assert.Equal(0L, row["ID_PI_EscalationWorkFlowDetails"]);
            Assert.Equal(DBNull.Value, row["AlertDate"]);
        }

        [Fact]
        public void ProjectDocumentForTheConsultantMailsItsAlertAddressAndClosesAfterTheLastStep()
        {
            // Turns the only step into a Consultant step with no fixed address. The project
            // document's alert address column supplies the second recipient.
            Db.Run(@"UPDATE ""PI_EscalationWorkFlowDetails"" SET ""Recipient"" = 'Consultant', ""EmailId"" = null;
                INSERT INTO ""CH_tblProjectDocuments"" VALUES (@d, @w, 'Survey', 'Roof survey', 'roof.pdf', '2027-01-15', 'ext@partner.com', 1)", "d", Document, "w", workFlow);
            long entry = Entry();

            Assert.True(run.ExecuteEscalationData());

            DataRow[] mails = Mails();
            Assert.Equal(new object[] { "gina@example.com", "ext@partner.com" }, mails.Select(m => m["MailTo"]));
            // The consultant has no employee name, so ##UserName## is filled with "Sir/Madam".
            Assert.StartsWith("Dear Sir/Madam, Roof survey (roof.pdf)", (string)mails[1]["Body"]);
            DataRow row = Execution(entry);
            Assert.Equal(0L, row["ID_PI_EscalationWorkFlowDetails"]);
            Assert.Equal(DBNull.Value, row["AlertDate"]);
            // Once the only step has run, the closed entry is no longer returned as pending.
            Assert.Empty(run.GetAllEscalationExecution());
        }
    }
}

/*
 * Checks inspection escalations for project 100. The seed data give the project a service type, an
 * entity, a checklist, an agendamentor and one activity assigning employee 2, with escalation
 * enabled. The single step targets the immediate supervisor and carries a fixed CC address. Each
 * test attaches mail and/or push channels with NotificationType, creates an entry with Entry, and
 * runs either the whole escalation or the inspection path. The tests expect template placeholders
 * filled from the project, mails in tblMail, pushes in Notification, and an ExecutionStatus of 0
 * after sending or 1 when escalation is off. Recurrent entries instead send a reminder to the
 * group audience and schedule a follow-up.
 */
using System;
using System.Data;
using System.Linq;
using Xunit;

namespace PI.EscalationBusiness.Tests
{
    public class InspectionEscalationTests : DatabaseTest
    {
        static readonly Guid Audit = new Guid("0f8fad5b-d9cb-469f-a165-70867728950e");
        readonly BLEscalationExecutionDetails run = new BLEscalationExecutionDetails();
        readonly long workFlow, step;

        public InspectionEscalationTests()
        {
            // Employee 2 is the assigned staff and employee 3 is their supervisor. Employees 4 and
            // 5 form groups 10 and 20 and are both mapped to entity 50 with service type 3.
            // Template 1 is the normal mail, 2 the push and 3 the reminder mail.
            Db.Run(@"INSERT INTO ""CH_tblEmployeeBasics"" VALUES (1, 'uma@example.com', 'Uma'), (2, 'sam@example.com', 'Sam'), (3, 'vic@example.com', 'Vic'),
                    (4, 'gus@example.com', 'Gus'), (5, 'cleo@example.com', 'Cleo');
                INSERT INTO ""PI_SUPERVISORMAPPING"" VALUES (2, 3);
                INSERT INTO ""PI_EmployeeUserGroups"" VALUES (10, 4), (20, 5);
                INSERT INTO ""PI_EmployeeEntityMapping"" VALUES (4, 50, 3), (5, 50, 3);
                INSERT INTO ""BUSINESSVERTICALS"" VALUES (31, 7);
                INSERT INTO ""PI_TblMasterServiceType"" VALUES (3, 'AUD', 'Audit');
                INSERT INTO ""PI_Entity"" VALUES (50, 'North site');
                INSERT INTO ""CH_tblChecklist"" VALUES (8, 'Fire safety');
                INSERT INTO ""CH_tblProjectBasics"" (""ProjectId"", ""ClientId"", ""ProjectCode"", ""ProjectName"", ""CreatorUserId"", ""AuditRedirectGUID"", ""StatusID_PI_StatusInformation"",
                    ""PIServiceTypeID"", ""EntityId_PI_Entity"", ""AgendamentorId"", ""ChecklistId"", ""IsEscalationEnabled"") VALUES (100, 7, 'P-1', 'Plant', 1, @guid, 1, 3, 50, 9, 8, true);
                INSERT INTO ""PI_BPMActivitiesExecution"" (""ProjectId_CH_tblProjectBasics"", ""EmployeeId_CH_tblEmployeeBasics"", ""Type"", ""StartDate"",
                    ""AgendamentorId_CH_tblagendamentor"", ""ID_PI_BPMDefinitionActivites"") VALUES (100, 2, 'T', '2026-12-05', 9, 77);
                INSERT INTO ""PI_EmailTemplates"" (""ID"", ""NotificationType"", ""MAIL_SUBJECT"", ""MAIL_MESSAGE"") VALUES
                    (1, 'EML', 'Inspection ##ProjectCode## overdue', '##MailContent## Open it: ##Link## (##EntityName##, ##ProductName##)'),
                    (2, 'PSH', '##ChecklistName## overdue', '##EntityName## since ##BPMDate##'),
                    (3, 'EML', 'Reminder ##ProjectCode##', '##MailContent##')", "guid", Audit);
            // This workflow has no client id, unlike the document and summary workflows.
            workFlow = Db.Id(@"INSERT INTO ""PI_EscalationWorkFlow"" (""Name"") VALUES ('Inspection flow')");
            // The step goes one supervisor level up, as a TO recipient, copies a fixed address,
            // and schedules its next alert 1 hour after 07:00, i.e. 08:00, as the recurrent test
            // expects.
            step = Db.Id(@"INSERT INTO ""PI_EscalationWorkFlowDetails"" (""ID_PI_EscalationWorkFlow"", ""Recipient"", ""RecipientType"", ""ImmediateSupervisorLevel"",
                ""EmailId"", ""DurationType"", ""DurationValues"", ""NotificationTime"") VALUES (@w, 'Supervisor', 'TO', 1, 'esc@example.com', 'H', '1', '07:00')", "w", workFlow);
        }

        /// <summary>
        /// Gives the step a channel ('EML' or 'PSH') together with the template that channel uses.
        /// Tests call it once per channel they need.
        /// </summary>
        void NotificationType(string type, int template)
        {
            Db.Run(@"INSERT INTO ""PI_EscalationNotificationType"" (""ID_PI_EscalationWorkFlowDetails"", ""NotificationType"", ""ID_PI_EmailTemplates"") VALUES (@s, @t, @e)",
                "s", step, "t", type, "e", template);
        }

        /// <summary>
        /// Entry for project 100, due one minute ago. With recurrent set to true, the run takes the
        /// reminder path instead of the one-off escalation.
        /// </summary>
        long Entry(bool recurrent)
        {
            return Db.Id(@"INSERT INTO ""PI_EscalationExecution"" (""ID_PI_EscalationWorkFlow"", ""ID_PI_EscalationWorkFlowDetails"", ""ProjectID_CH_tblProjectBasics"", ""AlertDate"",
                ""IsRecurrent"") VALUES (@w, @s, 100, @a, @r)", "w", workFlow, "s", step, "a", DateTime.Now.AddMinutes(-1), "r", recurrent);
        }

        [Fact]
        public void RunMailsTheSupervisorAndTheStepAddressAndRecordsTheMail()
        {
            NotificationType("EML", 1);
            long entry = Entry(false);

            run.ExecuteEscalationData();

            DataRow mail = Mails().Single();
            Assert.Equal("vic@example.com", mail["MailTo"]);
            Assert.Equal("esc@example.com", mail["MailCC"]);
            Assert.Equal("Inspection P-1 overdue", mail["Subject"]);
            // ##MailContent## becomes a generated sentence built from the checklist, the project
            // code and name, and the activity's start date, written day first (2026-12-05 becomes
            // 05/12/2026). ##Link## becomes a login link that carries the project's
            // AuditRedirectGUID.
            Assert.Equal("Inspection Fire safety of project P-1 - Plant was assigned on 05/12/2026 and is not completed. Open it: http://localhost/pi/Login?UniqueId="
                + Audit + " (North site, Audit)", mail["Body"]);
            // After sending, the entry holds status 0, the id of the mail, and IsActive false.
            Assert.Equal(0, Execution(entry)["ExecutionStatus"]);
            Assert.Equal(mail["ID"], Execution(entry)["MAIL_ID_tblMail"]);
            Assert.False((bool)Execution(entry)["IsActive"]);
        }

        [Fact]
        public void PushesGoToTheAssignedStaffAndTheStepsUserGroup()
        {
            NotificationType("PSH", 2);
            // A Manager step with group 10, so the push audience is group 10 plus the assigned
            // staff.
            Db.Run(@"UPDATE ""PI_EscalationWorkFlowDetails"" SET ""Recipient"" = 'Manager', ""ID_PI_UserGroup"" = 10");
            long entry = Entry(false);

            // Runs only the inspection path, on the single pending entry.
            run.InspectionEsclationWorkflow(run.GetAllEscalationExecution().Single());

            var pushes = Db.Rows(@"SELECT * FROM ""Notification"" ORDER BY ""UserId""").Rows.Cast<DataRow>().ToList();
            // Only a push channel is configured, so pushes go to the assigned employee 2 and to
            // group member 4, and no mail is written.
            Assert.Equal(new object[] { 2, 4 }, pushes.Select(p => p["UserId"]));
            Assert.All(pushes, p => Assert.Equal("Fire safety overdue", p["Subject"]));
            Assert.Equal("North site since 05/12/2026", pushes[0]["Message"]);
            // The push carries business vertical 31 of client 7, and agendamentor 9 and activity
            // definition 77 taken from the activity row, plus the fixed codes INS and INSCRE.
            Assert.Equal(new object[] { 31L, 9, 77L, "INS", "INSCRE" }, new[] { "BusinessVerticalId", "AgendamentorId", "ID_PI_BPMDefinitionActivites", "NotificationCode", "Type" }
                .Select(c => pushes[0][c]));
            Assert.Equal(0L, Db.Value(@"SELECT count(*) FROM ""tblMail"""));
            Assert.Equal(0, Execution(entry)["ExecutionStatus"]);
        }

        /// <summary>
        /// The Supervisor row expects the supervisor followed by the group 10 member. The User row
        /// with group 0 expects employee 1, the project's creator in the seed data.
        /// </summary>
        [Theory]
        [InlineData("Supervisor", 10, "vic@example.com,gus@example.com")]
        [InlineData("User", 0, "uma@example.com")]
        public void EachRowAddsItsRecipientsOnceWithSeparators(string recipient, long group, string expectedTo)
        {
            NotificationType("EML", 1);
            NotificationType("PSH", 2);
            Db.Run(@"UPDATE ""PI_EscalationWorkFlowDetails"" SET ""Recipient"" = @r, ""ID_PI_UserGroup"" = @g", "r", recipient, "g", group);
            Entry(false);

            run.ExecuteEscalationData();

            // Even with a push channel also set, exactly one mail is written. Its TO addresses are
            // comma separated, and the step address is the CC.
            Assert.Equal(new object[] { expectedTo, "esc@example.com" }, new[] { Mails().Single()["MailTo"], Mails().Single()["MailCC"] });
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void PushStepWithoutAnActiveActivityStillMailsAndIsRecorded(bool configuredActivity)
        {
            NotificationType("EML", 1);
            NotificationType("PSH", 2);
            // Deactivating the only activity leaves the project with no active assigned staff.
            Db.Run(@"UPDATE ""PI_EscalationWorkFlowDetails"" SET ""ID_PI_UserGroup"" = 10; UPDATE ""PI_BPMActivitiesExecution"" SET ""Active"" = false");
            long entry = Entry(false);
            if (configuredActivity)
            {
                // Points the entry at an activity and adds a second activity for employee 5. With
                // this set, one push is expected; without it, none. The mail goes out either way.
                Db.Run(@"UPDATE ""PI_EscalationExecution"" SET ""ID_PI_BPMActivitiesExecution"" = 1;
                    INSERT INTO ""PI_BPMActivitiesExecution"" (""ProjectId_CH_tblProjectBasics"", ""EmployeeId_CH_tblEmployeeBasics"", ""Type"", ""StartDate"") VALUES (100, 5, 'T', '2026-12-06')");
            }

            run.ExecuteEscalationData();

            Assert.Equal("vic@example.com,gus@example.com", Mails().Single()["MailTo"]);
            Assert.Equal(0, Execution(entry)["ExecutionStatus"]);
            Assert.Equal(configuredActivity ? 1L : 0L, Db.Value(@"SELECT count(*) FROM ""Notification"""));
        }

        [Fact]
        public void ConfiguredActivityWithoutStaffIsRecorded()
        {
            NotificationType("EML", 1);
            NotificationType("PSH", 2);
            Db.Run(@"UPDATE ""PI_EscalationWorkFlowDetails"" SET ""Recipient"" = 'Manager'");
            long entry = Entry(false);
            // Id 2 refers to the activity row added here, which has no employee.
            Db.Run(@"UPDATE ""PI_EscalationExecution"" SET ""ID_PI_BPMActivitiesExecution"" = 2;
                INSERT INTO ""PI_BPMActivitiesExecution"" (""ProjectId_CH_tblProjectBasics"", ""Type"", ""StartDate"") VALUES (100, 'T', '2026-12-06')");

            run.ExecuteEscalationData();

            // Having no staff to push to still counts as handled, with status 0.
            Assert.Equal(0, Execution(entry)["ExecutionStatus"]);
        }

        [Fact]
        public void DisabledEscalationSendsNothingAndRecordsIt()
        {
            NotificationType("EML", 1);
            Db.Run(@"UPDATE ""CH_tblProjectBasics"" SET ""IsEscalationEnabled"" = false");
            long entry = Entry(false);

            run.ExecuteEscalationData();

            Assert.Equal(0L, Db.Value(@"SELECT count(*) FROM ""tblMail"""));
            // Status 1 records that the entry was skipped because escalation is disabled on the
            // project.
            Assert.Equal(1, Execution(entry)["ExecutionStatus"]);
        }

        [Fact]
        public void RecurrentReminderMailsThePendingProjectsGroupsAndSchedulesTheNext()
        {
            NotificationType("EML", 3);
            // Group ids are stored as text. Group 20 is both a TO and a CC audience, so its member
            // is expected on both lines.
            Db.Run(@"INSERT INTO ""PI_EscalationAudience"" (""ID_PI_EscalationWorkFlowDetails"", ""Recipient"", ""RecipientType"", ""ID_PI_UserGroup"") VALUES
                (@s, 'User', 'TO', '10'), (@s, 'User', 'TO', '20'), (@s, 'User', 'CC', '20')", "s", step);
            long entry = Entry(true);

            Assert.True(run.ExecuteEscalationData());

            DataRow mail = Mails().Single();
            Assert.Equal(new object[] { "gus@example.com,cleo@example.com", "cleo@example.com", "Reminder P-1" }, new[] { mail["MailTo"], mail["MailCC"], mail["Subject"] });
            // For reminders, ##MailContent## reports how many assignments are still open. The
            // single seeded activity gives 1.
            Assert.Equal("Inspection Fire safety of project P-1 - Plant is still pending: 1 open assignment(s).", mail["Body"]);
            // The follow-up is the only execution row besides the original entry.
            DataRow next = Db.Rows(@"SELECT * FROM ""PI_EscalationExecution"" WHERE ""ID"" <> @id", "id", entry).Rows[0];
            Assert.True((bool)next["IsActive"]);
            // The follow-up is due at today 07:00 plus the step's 1 hour, which is 08:00.
            Assert.Equal(DateTime.Today.AddHours(8), next["AlertDate"]);
        }

        [Fact]
        public void ReminderOfAProjectNoLongerPendingDeactivatesTheEntry()
        {
            NotificationType("EML", 3);
            // Status 2 makes the project no longer pending. The run then sends nothing, returns
            // false and deactivates the entry.
            Db.Run(@"UPDATE ""CH_tblProjectBasics"" SET ""StatusID_PI_StatusInformation"" = 2");
            long entry = Entry(true);

            Assert.False(run.ExecuteEscalationData());

            Assert.False((bool)Execution(entry)["IsActive"]);
            Assert.Equal(0L, Db.Value(@"SELECT count(*) FROM ""tblMail"""));
        }

        [Fact]
        public void ChecksFindTheInspectionEntryAndTheActivitySetting()
        {
            long entry = Entry(false);
            Db.Run(@"UPDATE ""PI_EscalationExecution"" SET ""ID_PI_BPMActivitiesExecution"" = 1;
                INSERT INTO ""PI_BPMDefinitionActivites"" VALUES (77, true), (78, false)");

            // isInspectionAlreayExists returns the entry id when the project, step and activity id
            // all match, and 0 otherwise.
            Assert.Equal(entry, run.isInspectionAlreayExists(100, step, 1));
            Assert.Equal(0, run.isInspectionAlreayExists(100, step, 2));
            // IsEscalationActivityEnable is expected to return 1 for an entry that names an
            // activity. IsActivityEscalationEnable reads the flag on the activity definition (77
            // true, 78 false).
            Assert.Equal(1, run.IsEscalationActivityEnable(entry));
            Assert.True(run.IsActivityEscalationEnable(77));
            Assert.False(run.IsActivityEscalationEnable(78));
        }
    }
}

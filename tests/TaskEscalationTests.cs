/*
 * Checks non-conformity task escalations and the scheduling helpers of
 * BLEscalationExecutionDetails. The seed data give a workflow flagged IsNonConformity and one step
 * with a fixed CC address, mail and push channels, and Allocator and Responsible audiences. The
 * templates are found by mail type, since the step's own template id is 0. The task is owned by
 * employee 2 and created by employee 1. Tests cover a full run of due entries, the next AlertDate
 * from DurationType, NotificationDays and NotificationTime, recurrent entries saved as new rows,
 * recipient lookup across groups, and stepping an entry through the workflow until it closes.
 */
using System;
using System.Data;
using System.Linq;
using PI.Escalation.Model;
using Xunit;

namespace PI.EscalationBusiness.Tests
{
    public class TaskEscalationTests : DatabaseTest
    {
        readonly BLEscalationExecutionDetails run = new BLEscalationExecutionDetails();
        readonly long workFlow, step, task;

        public TaskEscalationTests()
        {
            Db.Run(@"INSERT INTO ""CH_tblEmployeeBasics"" VALUES (1, 'alan@example.com', 'Alan'), (2, 'rita@example.com', 'Rita'), (3, 'gina@example.com', 'Gina'),
                (4, 'carl@example.com', 'Carl'), (5, 'boss@example.com', 'Boss');
                INSERT INTO ""PI_EmployeeUserGroups"" VALUES (10, 3), (20, 4);
                INSERT INTO ""BUSINESSVERTICALS"" VALUES (31, 7);
                INSERT INTO ""PI_TblMasterServiceType"" VALUES (3, 'AUD', 'Audit');
                INSERT INTO ""CH_tblProjectBasics"" (""ProjectId"", ""ClientId"", ""ProjectCode"", ""ProjectName"", ""PIServiceTypeID"", ""EntityId_PI_Entity"") VALUES (100, 7, 'P-1', 'Plant', 3, 50);
                INSERT INTO ""PI_MailType"" VALUES (1, 'TASK_ESCALATION'), (2, 'TASK_NOTIFICATION');
                INSERT INTO ""PI_EmailTemplates"" (""ID_PI_MailType"", ""NotificationType"", ""MAIL_SUBJECT"", ""MAIL_MESSAGE"") VALUES
                    (1, 'EML', 'Escalation: ##TaskTitle##', 'Hello ##UserName##, ##NCDetail## (##StatusType##)'),
                    (2, 'PSH', '##TaskTitle## overdue', '##ProjectName##: task of ##AllocatorName##');
                INSERT INTO ""PI_Resources"" VALUES ('lbl_DearAll', 'all');");
            // Only a workflow with IsNonConformity true is escalated for tasks, as the second test
            // checks by clearing it.
            workFlow = Db.Id(@"INSERT INTO ""PI_EscalationWorkFlow"" (""Name"", ""IsNonConformity"") VALUES ('NC flow', true)");
            // Template id 0 leaves the choice to the mail-type templates. DurationType H with
            // value 2 from 09:30 gives a next alert at 11:30.
            step = Db.Id(@"INSERT INTO ""PI_EscalationWorkFlowDetails"" (""ID_PI_EscalationWorkFlow"", ""EmailId"", ""ID_PI_EmailTemplates"", ""DurationType"", ""DurationValues"",
                ""NotificationTime"") VALUES (@w, 'boss@example.com', 0, 'H', '2', '09:30')", "w", workFlow);
            // Allocator is a TO audience with group 10, and Responsible is a CC audience with
            // group 20.
            Db.Run(@"INSERT INTO ""PI_EscalationNotificationType"" (""ID_PI_EscalationWorkFlowDetails"", ""NotificationType"") VALUES (@s, 'EML'), (@s, 'PSH');
                INSERT INTO ""PI_EscalationAudience"" (""ID_PI_EscalationWorkFlowDetails"", ""Recipient"", ""RecipientType"", ""ID_PI_UserGroup"") VALUES
                    (@s, 'Allocator', 'TO', '10'), (@s, 'Responsible', 'CC', '20')", "s", step);
            // The task links back to the workflow through ID_PI_EscalationNCWorkFlow. Its owner,
            // employee 2, and creator, employee 1, are the Responsible and Allocator people.
            task = Db.Id(@"INSERT INTO ""TM_Task"" (""TaskTitle"", ""DueDate"", ""ID_User_Internal_Owner"", ""CreateUserId"", ""StatusType"", ""NCDescription"", ""ProjectId"",
                ""ID_PI_EscalationNCWorkFlow"") VALUES ('Fix leak', '2026-12-01', 2, 1, 'Open', 'Leak found', 100, @w)", "w", workFlow);
        }

        /// <summary>
        /// Creates a non-recurrent entry for the task, due at the given time.
        /// </summary>
        long Entry(DateTime alertDate)
        {
            return Db.Id(@"INSERT INTO ""PI_EscalationExecution"" (""ID_PI_EscalationWorkFlow"", ""ID_PI_EscalationWorkFlowDetails"", ""ID_TM_Task"", ""AlertDate"", ""IsRecurrent"")
                VALUES (@w, @s, @t, @a, false)", "w", workFlow, "s", step, "t", task, "a", alertDate);
        }

        [Fact]
        public void RunMailsAndPushesTheDueTaskEscalationAndSchedulesIt()
        {
            // Adds group 20 as a plain TO audience as well, so employee 4 appears in both TO and
            // CC.
            Db.Run(@"INSERT INTO ""PI_EscalationAudience"" (""ID_PI_EscalationWorkFlowDetails"", ""Recipient"", ""RecipientType"", ""ID_PI_UserGroup"") VALUES (@s, 'User', 'TO', '20')",
                "s", step);
            long due = Entry(DateTime.Now.AddMinutes(-5));
            // This entry is due tomorrow, so the run has to leave it active and untouched.
            long later = Entry(DateTime.Now.AddDays(1));

            Assert.True(run.ExecuteEscalationData());

            DataRow mail = Mails().Single();
            // TO holds the group 10 member, then the creator as Allocator, then the group 20
            // member. CC holds the group 20 member, then the owner as Responsible, then the step's
            // EmailId.
            Assert.Equal("gina@example.com,alan@example.com,carl@example.com", mail["MailTo"]);
            Assert.Equal("carl@example.com,rita@example.com,boss@example.com", mail["MailCC"]);
            Assert.Equal("Escalation: Fix leak", mail["Subject"]);
            // With several recipients, ##UserName## is filled from the lbl_DearAll resource.
            Assert.Equal("Hello all, Leak found (Open)", mail["Body"]);
            // The UserId > 0 filter keeps only pushes that are tied to a user.
            var pushes = Db.Rows(@"SELECT * FROM ""Notification"" WHERE ""UserId"" > 0 ORDER BY ""UserId""").Rows.Cast<DataRow>().ToList();
            // Pushes go to the TO users 1, 3 and 4.
            Assert.Equal(new object[] { 1, 3, 4 }, pushes.Select(p => p["UserId"]));
            Assert.Equal("Fix leak overdue", pushes[0]["Subject"]);
            Assert.Equal("Plant: task of Alan", pushes[0]["Message"]);
            Assert.Equal(31L, pushes[0]["BusinessVerticalId"]);
            DataRow entry = Execution(due);
            Assert.False((bool)entry["IsActive"]);
            // The handled entry is deactivated and rescheduled: 09:30 plus 2 hours is 11:30 today.
            Assert.Equal(DateTime.Today.AddHours(11.5), entry["AlertDate"]);
            Assert.True((bool)Execution(later)["IsActive"]);
            Assert.Equal(DBNull.Value, Execution(later)["ActionDate"]);
        }

        [Fact]
        public void NothingIsSentWhenTheWorkflowIsNoNonConformityWorkflow()
        {
            Db.Run(@"UPDATE ""PI_EscalationWorkFlow"" SET ""IsNonConformity"" = false");
            long due = Entry(DateTime.Now.AddMinutes(-5));

            // With the flag off, the run returns false, no mail is written, and the entry keeps
            // IsActive and an empty ActionDate.
            Assert.False(run.ExecuteEscalationData());

            Assert.Equal(0L, Db.Value(@"SELECT count(*) FROM ""tblMail"""));
            Assert.True((bool)Execution(due)["IsActive"]);
            Assert.Equal(DBNull.Value, Execution(due)["ActionDate"]);
        }

        /// <summary>
        /// The duration is added to NotificationTime 09:30. H 2 gives 9.5 + 2 = 11.5 hours, and M
        /// 45 gives 9.5 + 0.75 = 10.25 hours.
        /// </summary>
        [Theory]
        [InlineData("H", "2", 11.5)]
        [InlineData("M", "45", 10.25)]
        public void HoursAndMinutesAreAddedToTheNotificationTime(string durationType, string values, double expectedHour)
        {
            long id = Entry(DateTime.Now);
            var entry = new EscalationExecution { ID = id, ID_PI_EscalationWorkFlow = workFlow, ID_PI_EscalationWorkFlowDetails = step, DurationType = durationType,
                NotificationDays = values, NotificationTime = new TimeSpan(9, 30, 0), IsRecurrent = false };

            // The call returns the entry id and stores the new time of day as NotificationTime. A
            // non-recurrent entry is also deactivated.
            Assert.Equal(id, run.UpdateEscalationExecutionInfo(entry));

            DataRow row = Execution(id);
            Assert.Equal(DateTime.Today.AddHours(expectedHour), row["AlertDate"]);
            Assert.Equal(TimeSpan.FromHours(expectedHour), row["NotificationTime"]);
            Assert.False((bool)row["IsActive"]);
        }

        [Theory]
        [InlineData(new[] { 1 }, 1)]
        [InlineData(new[] { 0 }, 7)]
        [InlineData(new[] { 5, 6 }, 5)]
        public void WeeklyEntryIsDueOnTheNextListedWeekday(int[] daysFromToday, int expectedDays)
        {
            long id = Entry(DateTime.Now);
            // Turns day offsets into sorted DayOfWeek numbers (0 to 6). Offset 1 is due tomorrow.
            // Offset 0 names today, which is skipped, so it is due in 7 days. Offsets 5 and 6 pick
            // the nearer one, 5.
            string weekdays = string.Join(",", daysFromToday.Select(d => ((int)DateTime.Today.AddDays(d).DayOfWeek)).OrderBy(d => d));
            // The DurationType value keeps its trailing space, as the weekly case is written here.
            var entry = new EscalationExecution { ID = id, ID_PI_EscalationWorkFlow = workFlow, ID_PI_EscalationWorkFlowDetails = step, DurationType = "W ",
                NotificationDays = weekdays, IsRecurrent = false };

            run.UpdateEscalationExecutionInfo(entry);

            Assert.Equal(DateTime.Today.AddDays(expectedDays), ((DateTime)Execution(id)["AlertDate"]).Date);
        }

        [Fact]
        public void RecipientsOfSeveralGroupsAreListedOnce()
        {
            // Groups 10 and 30 for an Allocator with user 1. Employee 3 and user 1 are each listed
            // once. The third entry is expected to carry id 0 and no address.
            UserItemDetails recipients = run.GetUserDetails("Allocator", "10,30", 1, 0, null, null, null);

            Assert.Equal(new[] { 3, 1, 0 }, recipients.UserIds);
            Assert.Equal(new[] { "gina@example.com", "alan@example.com", null }, recipients.emailIDs);
        }

        [Fact]
        public void RecurrentEntryIsSavedAsANewActiveRow()
        {
            long id = Entry(DateTime.Now);
            // A recurrent entry with minutes 30 from 08:00 is saved as a new active row due at
            // 08:30 for the same task. The returned id belongs to that new row.
            var entry = new EscalationExecution { ID = id, ID_PI_EscalationWorkFlow = workFlow, ID_PI_EscalationWorkFlowDetails = step, ID_TM_Task = task,
                DurationType = "M", NotificationDays = "30", NotificationTime = new TimeSpan(8, 0, 0), IsRecurrent = true };

            long next = run.UpdateEscalationExecutionInfo(entry);

            Assert.NotEqual(id, next);
            DataRow row = Execution(next);
            Assert.True((bool)row["IsActive"]);
            Assert.Equal(task, row["ID_TM_Task"]);
            Assert.Equal(DateTime.Today.AddHours(8.5), row["AlertDate"]);
            // The original entry is deactivated once its successor exists.
            Assert.False((bool)Execution(id)["IsActive"]);
        }

        [Fact]
        public void MovingOnArmsTheNextStepThenClosesAfterTheLast()
        {
            // Adds a second step so the entry has somewhere to move before it closes.
            long last = Db.Id(@"INSERT INTO ""PI_EscalationWorkFlowDetails"" (""ID_PI_EscalationWorkFlow"") VALUES (@w)", "w", workFlow);
            long id = Entry(DateTime.Now.AddDays(-1));
            var entry = new EscalationExecution { ID = id, ID_PI_EscalationWorkFlow = workFlow, ID_PI_EscalationWorkFlowDetails = step };

            // The first call moves the entry to the next step, makes it due now, and keeps it
            // pending. The second call finds no later step, so it sets the step to 0, clears
            // AlertDate and stamps ActionDate.
            run.UpdateEscalationExecution(entry);
            DataRow moved = Execution(id);
            Assert.Equal(id, run.GetAllEscalationExecution().Single().ID);
            run.UpdateEscalationExecution(entry);
            DataRow closed = Execution(id);

            Assert.Equal(last, moved["ID_PI_EscalationWorkFlowDetails"]);
            Assert.InRange((DateTime)moved["AlertDate"], DateTime.Now.AddMinutes(-1), DateTime.Now);
            Assert.Equal(0L, closed["ID_PI_EscalationWorkFlowDetails"]);
            Assert.Equal(DBNull.Value, closed["AlertDate"]);
            Assert.NotEqual(DBNull.Value, closed["ActionDate"]);
        }
    }
}

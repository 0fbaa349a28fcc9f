/*
 * Seeds a PostgreSQL database through the inherited Execute, then uses the business classes to
 * create one non-conformity workflow with a single step. It then links that step to audiences, an
 * overdue task and a pending execution entry, calls ExecuteEscalationData once, and prints the
 * rows of tblMail, Notification and PI_EscalationExecution. The order of steps is fixed. The
 * workflow and step IDs returned by the Save calls are bound as parameters into the second SQL
 * batch, so those rows must exist before it runs. All dates come from one captured now, so the
 * task is two days past due and the entry's alert time is one minute in the past.
 */
using System;
using System.Data;
using PI.Data;
using PI.Entity;
using PI.Escalation.Model;
using PI.EscalationBusiness;

namespace Example
{
    /// <summary>
    /// Inserts demo rows, creates an NC workflow and its step through the business layer, runs
    /// the escalation once and prints the mails and push notifications it queued.
    /// </summary>
    class Program : DLADOConnection
    {
        static void Main()
        {
            // Run needs an instance because Execute and Query are protected instance members
            // inherited from DLADOConnection.
            new Program().Run();
        }

        void Run()
        {
            // One multi-statement batch with no parameters, and VALUES lists without column names
            // rely on each table's column order. The two templates differ by NotificationType: EML
            // for mail and PSH for push. These match the two types registered on the step below,
            // and their ##Name## placeholders are what EmailBusiness.Fill replaces.
            Execute(@"INSERT INTO ""CH_tblEmployeeBasics"" VALUES (1, 'alan@example.com', 'Alan'), (2, 'rita@example.com', 'Rita'), (3, 'gina@example.com', 'Gina');
                INSERT INTO ""PI_EmployeeUserGroups"" VALUES (10, 3);
                INSERT INTO ""BUSINESSVERTICALS"" VALUES (31, 7);
                INSERT INTO ""PI_TblMasterServiceType"" VALUES (3, 'AUD', 'Audit');
                INSERT INTO ""CH_tblProjectBasics"" (""ProjectId"", ""ClientId"", ""ProjectCode"", ""ProjectName"", ""PIServiceTypeID"") VALUES (100, 7, 'P-1', 'Plant', 3);
                INSERT INTO ""PI_MailType"" VALUES (1, 'TASK_ESCALATION'), (2, 'TASK_NOTIFICATION');
                INSERT INTO ""PI_EmailTemplates"" (""ID_PI_MailType"", ""NotificationType"", ""MAIL_SUBJECT"", ""MAIL_MESSAGE"") VALUES
                    (1, 'EML', 'Escalation: ##TaskTitle##', 'Dear ##UserName##, the task ""##TaskTitle##"" due ##DueDate## is still open: ##NCDetail##'),
                    (2, 'PSH', '##TaskTitle## is overdue', '##ProjectName##: task created by ##AllocatorName##')");

            // Captured once, so the creation, modified, due and alert times all share one
            // reference point.
            DateTime now = DateTime.Now;
            long workFlow = new BLEscalationWorkFlow().Save(new EscalationWorkFlow { Name = "Leak NC", Description = "Escalates open leak NCs", IsNonConformity = true,
                IsObservation = false, CreatorUserId = 1, CreationDate = now, ModifierUserId = 1, ModifiedDate = now });
            var steps = new BLEscalationWorkFlowDetail();
            // Ties the step to the new workflow through the ID returned by the previous Save.
            long step = steps.Save(new EscalationWorkFlowDetail { ID_PI_EscalationWorkFlow = workFlow, Name = "First reminder", Description = "To the allocator",
                EmailId = "quality@example.com", EmailTemplates = 0, CreatorUserId = 1, CreationDate = now, ModifierUserId = 1, ModifiedDate = now });
            // EML and PSH match the NotificationType values of the two seeded templates.
            steps.NotificationTypeSave(new EscalationNotificationType { ID_PI_EscalationWorkFlowDetails = step, NotificationType = "EML", CreatorUserId = 1, CreationDate = now });
            steps.NotificationTypeSave(new EscalationNotificationType { ID_PI_EscalationWorkFlowDetails = step, NotificationType = "PSH", CreatorUserId = 1, CreationDate = now });

            // Name, value pairs follow the SQL, and @step and @workFlow are each bound once but
            // used in several statements. The audience rows give one TO and one CC recipient, and
            // the CC one points at user group 10 seeded above. The task has employee 2 as owner
            // and employee 1 as creator, links to project 100 and to the workflow, and was due two
            // days ago.
            Execute(@"UPDATE ""PI_EscalationWorkFlowDetails"" SET ""DurationType"" = 'H', ""DurationValues"" = '4', ""NotificationTime"" = '08:00' WHERE ""ID"" = @step;
                INSERT INTO ""PI_EscalationAudience"" (""ID_PI_EscalationWorkFlowDetails"", ""Recipient"", ""RecipientType"", ""ID_PI_UserGroup"") VALUES
                    (@step, 'Allocator', 'TO', '0'), (@step, 'Responsible', 'CC', '10');
                INSERT INTO ""TM_Task"" (""ID"", ""TaskTitle"", ""DueDate"", ""ID_User_Internal_Owner"", ""CreateUserId"", ""StatusType"", ""NCDescription"", ""ProjectId"",
                    ""ID_PI_EscalationNCWorkFlow"") VALUES (500, 'Fix the leak in hall 2', @due, 2, 1, 'Open', 'Water on the floor near pump 4', 100, @workFlow);
                INSERT INTO ""PI_EscalationExecution"" (""ID_PI_EscalationWorkFlow"", ""ID_PI_EscalationWorkFlowDetails"", ""ID_TM_Task"", ""AlertDate"", ""IsRecurrent"")
                    VALUES (@workFlow, @step, 500, @alert, false)", "step", step, "workFlow", workFlow, "due", now.AddDays(-2), "alert", now.AddMinutes(-1));

            // Prints whatever ExecuteEscalationData returns, before reading back the rows it may
            // have written.
            Console.WriteLine("ExecuteEscalationData: " + new BLEscalationExecutionDetails().ExecuteEscalationData());
            // Queued mails are listed in ID order with recipients, subject and filled body.
            foreach (DataRow mail in Query(@"SELECT * FROM ""tblMail"" ORDER BY ""ID""").Rows)
            {
                Console.WriteLine("Mail to {0}, cc {1}\n  {2}\n  {3}", mail["MailTo"], mail["MailCC"], mail["Subject"], mail["Body"]);
            }
            foreach (DataRow push in Query(@"SELECT * FROM ""Notification"" ORDER BY ""ID""").Rows)
            {
                Console.WriteLine("Push to user {0}: {1} - {2}", push["UserId"], push["Subject"], push["Message"]);
            }
            // Shows each entry's IsActive and AlertDate after the run, so any change made to the
            // seeded entry is visible.
            foreach (DataRow entry in Query(@"SELECT * FROM ""PI_EscalationExecution""").Rows)
            {
                Console.WriteLine("Entry {0}: active {1}, next alert {2}", entry["ID"], entry["IsActive"], entry["AlertDate"]);
            }
        }
    }
}

/*
 * Exercises the escalation workflow step business class against a database. The constructor
 * inserts one parent workflow row, and Step builds steps under it. Save and NotificationTypeSave
 * insert when ID is unset and update when it is set, and both return the row ID. Updates keep the
 * original creator fields. A step must be saved before a notification type can reference its ID.
 */
using System;
using System.Data;
using System.Linq;
using PI.Entity;
using PI.Escalation.Model;
using Xunit;

namespace PI.EscalationBusiness.Tests
{
    public class WorkFlowDetailTests : DatabaseTest
    {
        readonly BLEscalationWorkFlowDetail details = new BLEscalationWorkFlowDetail();
        /// <summary>
        /// ID of the parent workflow row. xUnit builds a new instance per test, so every test gets
        /// its own parent.
        /// </summary>
        readonly long workFlow;

        public WorkFlowDetailTests()
        {
            workFlow = Db.Id(@"INSERT INTO ""PI_EscalationWorkFlow"" (""Name"") VALUES ('Flow')");
        }

        EscalationWorkFlowDetail Step(string name)
        {
            // Creator 3, user group 4 and these dates are the values the assertions below compare
            // against, so changing them here changes those expectations.
            return new EscalationWorkFlowDetail { ID_PI_EscalationWorkFlow = workFlow, Name = name, Description = name + " step", EmailId = "boss@example.com",
                ID_PI_UserGroup = 4, Recipient = "Manager", RecipientType = "TO", CreatorUserId = 3, CreationDate = new DateTime(2026, 2, 1), ModifierUserId = 3,
                ModifiedDate = new DateTime(2026, 2, 1) };
        }

        [Fact]
        public void SaveInsertsAndUpdatesKeepingCreator()
        {
            long id = details.Save(Step("First"));
            var update = Step("Renamed");
            update.ID = id;
            // The update carries a different creator and creation date. The asserts show both are
            // ignored, and creator 3 and the original creation date remain.
            update.CreatorUserId = 9;
            update.CreationDate = new DateTime(2030, 1, 1);

            Assert.Equal(id, details.Save(update));
            // Single fails unless the table holds exactly one row, which shows the update did not
            // insert a second step.
            DataRow row = Db.Rows(@"SELECT * FROM ""PI_EscalationWorkFlowDetails""").Rows.Cast<DataRow>().Single();
            Assert.Equal("Renamed", row["Name"]);
            Assert.Equal(3, row["CreatorUserId"]);
            Assert.Equal(new DateTime(2026, 2, 1), row["CreationDate"]);
        }

        [Fact]
        public void NotificationTypesAreStoredAndReadBackWithTheStep()
        {
            long id = details.Save(Step("First"));

            long eml = details.NotificationTypeSave(new EscalationNotificationType { ID_PI_EscalationWorkFlowDetails = id, NotificationType = "EML", ID_PI_EmailTemplates = 12 });
            details.NotificationTypeSave(new EscalationNotificationType { ID_PI_EscalationWorkFlowDetails = id, NotificationType = "PSH" });

            Assert.Equal(12L, Db.Value(@"SELECT ""ID_PI_EmailTemplates"" FROM ""PI_EscalationNotificationType"" WHERE ""ID"" = @id", "id", eml));
            var step = details.GetEscalationWorkflowDetailsById(id);
            // The step exposes its notification codes as a sequence, expected as EML then PSH, the
            // order they were saved.
            Assert.Equal(new[] { "EML", "PSH" }, step.NotificationType);
            Assert.Equal(4, step.ID_PI_UserGroup);
            Assert.Equal(workFlow, step.ID_PI_EscalationWorkFlow);
            // No other step exists, so the next ID finds nothing and the lookup returns null.
            Assert.Null(details.GetEscalationWorkflowDetailsById(id + 1));
        }

        [Fact]
        public void UpdatingANotificationTypeKeepsItsOwnCreator()
        {
            long id = details.Save(Step("First"));
            details.NotificationTypeSave(new EscalationNotificationType { ID_PI_EscalationWorkFlowDetails = id, NotificationType = "EML" });
            long psh = details.NotificationTypeSave(new EscalationNotificationType { ID_PI_EscalationWorkFlowDetails = id, NotificationType = "PSH", CreatorUserId = 6,
                CreationDate = new DateTime(2026, 3, 1) });

            Assert.Equal(psh, details.NotificationTypeSave(new EscalationNotificationType { ID = psh, ID_PI_EscalationWorkFlowDetails = id, NotificationType = "PSH",
                ID_PI_EmailTemplates = 14, CreatorUserId = 9, CreationDate = new DateTime(2030, 1, 1) }));
            DataRow row = Db.Rows(@"SELECT * FROM ""PI_EscalationNotificationType"" WHERE ""ID"" = @id", "id", psh).Rows[0];
            // Each element's type must match its column's type: the template ID reads back as a
            // long and the creator as an int. The update sets template 14, while creator 6 and the
            // first creation date survive.
            Assert.Equal(new object[] { 14L, 6, new DateTime(2026, 3, 1) }, new[] { row["ID_PI_EmailTemplates"], row["CreatorUserId"], row["CreationDate"] });
        }

        [Fact]
        public void AllStepsOfAWorkflowAreListed()
        {
            details.Save(Step("First"));
            details.Save(Step("Second"));

            Assert.Equal(new[] { "First", "Second" }, details.GetAllEscalationWorkflowDetails(workFlow).AllEscalationWorkFlowDetails.Select(d => d.Name));
            // A workflow with no steps yields a result whose list is null, not empty.
            Assert.Null(details.GetAllEscalationWorkflowDetails(workFlow + 1).AllEscalationWorkFlowDetails);
        }

        [Fact]
        public void DeleteRemovesTheStep()
        {
            long id = details.Save(Step("First"));

            // Delete returns the number of removed rows, 1 here.
            Assert.Equal(1, details.DeleteEscalationWorkFlowDetailById(id));
            Assert.Null(details.GetEscalationWorkflowDetailsById(id));
        }
    }
}

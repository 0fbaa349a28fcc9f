/*
 * Tests the escalation workflow business class against a database, seeding rows with direct SQL
 * through Insert. The tests cover client listing, paged search, lookup by ID, save, delete, the
 * name check and the fault raised on a failed update. Listing is scoped to a client ID. Save
 * inserts or updates depending on ID and keeps creator fields. Deleting a workflow also removes
 * its steps.
 */
using System;
using System.Linq;
using System.ServiceModel.Web;
using CH.Business;
using PI.Entity;
using Xunit;

namespace PI.EscalationBusiness.Tests
{
    public class WorkFlowTests : DatabaseTest
    {
        readonly BLEscalationWorkFlow workFlows = new BLEscalationWorkFlow();

        long Insert(int client, string name, string description)
        {
            // Every seeded row is a nonconformity but not an observation, with creator 5 and
            // modifier 6; later assertions read these values back.
            return Db.Id(@"INSERT INTO ""PI_EscalationWorkFlow"" (""ClientID_CH_tblClientBasic"", ""Name"", ""Description"", ""IsNonConformity"", ""IsObservation"",
                ""CreatorUserId"", ""CreationDate"", ""ModifierUserId"", ""ModifiedDate"") VALUES (@c, @n, @d, true, false, 5, '2026-01-02', 6, '2026-01-03')",
                "c", client, "n", name, "d", description);
        }

        [Fact]
        public void PagedListFiltersTheClientsWorkflowsAndCountsAllMatches()
        {
            Insert(7, "Alpha audit", "first");
            Insert(7, "Beta", "second audit");
            Insert(7, "Gamma", "third");
            Insert(8, "Other audit", "other client");
            long count = 0;

            // Client 8's row is excluded, and the search text matches name or description
            // regardless of case: "Alpha audit" by name and "Beta" by description. count receives
            // the total of 2 matches, while with these arguments the returned page holds only
            // Beta.
            var page = workFlows.GetAllEscalationWorkFlow(7, 1, 1, 1, "AUDIT", 1, 1, ref count);

            Assert.Equal(2, count);
            Assert.Equal("Beta", Assert.Single(page).Name);
            Assert.True(page[0].IsNonConformity);
        }

        [Fact]
        public void ClientListReturnsEveryWorkflowOrAnEmptyList()
        {
            long id = Insert(7, "Alpha", "first");
            // Inserted with only client and name, so its other columns stay null.
            Db.Run(@"INSERT INTO ""PI_EscalationWorkFlow"" (""ClientID_CH_tblClientBasic"", ""Name"") VALUES (7, 'Bare')");

            var list = workFlows.GetAllEscalationWorkFlow(7);

            Assert.Equal(new[] { "Alpha", "Bare" }, list.Select(w => w.Name));
            Assert.Equal(id, list[0].ID);
            Assert.Equal(5, list[0].CreatorUserId);
            // The unset flag reads back as null, so IsObservation is nullable.
            Assert.Null(list[1].IsObservation);
            // A client with no workflows gets an empty list, unlike the step listing, which
            // returns null.
            Assert.Empty(workFlows.GetAllEscalationWorkFlow(99));
        }

        [Fact]
        public void GetByIdReturnsTheWorkflowOrNull()
        {
            long id = Insert(7, "Alpha", "first");

            var workFlow = workFlows.GetEscalationWorkflow(id);

            Assert.Equal("first", workFlow.Description);
            Assert.Equal(new DateTime(2026, 1, 3), workFlow.ModifiedDate);
            // Only one workflow exists, so the next ID returns null.
            Assert.Null(workFlows.GetEscalationWorkflow(id + 1));
        }

        [Fact]
        public void SaveInsertsAndUpdatesKeepingCreator()
        {
            long id = workFlows.Save(new EscalationWorkFlow { Name = "New", Description = "d", IsNonConformity = true, IsObservation = false, CreatorUserId = 3,
                CreationDate = new DateTime(2026, 2, 1), ModifierUserId = 3, ModifiedDate = new DateTime(2026, 2, 1), ClientID_CH_tblClientBasic = 7 });
            Assert.Equal(id, Assert.Single(workFlows.GetAllEscalationWorkFlow(7)).ID);

            // This update omits the client ID. The asserts show that client 7, creator 3 and the
            // original creation date are kept, while the modifier changes to 4.
            long updated = workFlows.Save(new EscalationWorkFlow { ID = id, Name = "Renamed", Description = "d2", IsNonConformity = false, IsObservation = true,
                CreatorUserId = 9, CreationDate = new DateTime(2030, 1, 1), ModifierUserId = 4, ModifiedDate = new DateTime(2026, 3, 1) });

            Assert.Equal(id, updated);
            var row = Db.Rows(@"SELECT * FROM ""PI_EscalationWorkFlow""").Rows.Cast<System.Data.DataRow>().Single();
            Assert.Equal("Renamed", row["Name"]);
            Assert.Equal(3, row["CreatorUserId"]);
            Assert.Equal(new DateTime(2026, 2, 1), row["CreationDate"]);
            Assert.Equal(4, row["ModifierUserId"]);
            Assert.Equal(7, row["ClientID_CH_tblClientBasic"]);
        }

        [Fact]
        public void DeleteRemovesTheWorkflowWithItsSteps()
        {
            long id = Insert(7, "Alpha", "first");
            Db.Run(@"INSERT INTO ""PI_EscalationWorkFlowDetails"" (""ID_PI_EscalationWorkFlow"") VALUES (@w)", "w", id);

            // The return value is the number of workflows deleted: 1 the first time, then 0 once
            // the row is gone. The step row is removed with it.
            Assert.Equal(1, workFlows.DeleteEscalationWorkFlow(id));
            Assert.Equal(0L, Db.Value(@"SELECT count(*) FROM ""PI_EscalationWorkFlowDetails"""));
            Assert.Equal(0, workFlows.DeleteEscalationWorkFlow(id));
        }

        [Fact]
        public void NameCheckIgnoresCaseAndTheRecordItself()
        {
            long id = Insert(7, "Alpha", "first");

            // True means the name is free. For a new record (ID 0), ALPHA collides with Alpha
            // regardless of case. It passes when the given ID is the record holding that name, and
            // an unused name also passes.
            Assert.False(workFlows.isEscalationNameExist(0, "ALPHA"));
            Assert.True(workFlows.isEscalationNameExist(id, "alpha"));
            Assert.True(workFlows.isEscalationNameExist(0, "Beta"));
        }

        [Fact]
        public void UpdatingAMissingWorkflowFaultsWithItsTitle()
        {
            // ID 404 matches no row, so Save throws a web fault whose detail title names the save
            // operation.
            var fault = Assert.Throws<WebFaultException<ExceptionContainer>>(() => workFlows.Save(new EscalationWorkFlow { ID = 404, Name = "x" }));

            Assert.Equal("Save Escalation Workflow", fault.Detail.Title);
        }
    }
}

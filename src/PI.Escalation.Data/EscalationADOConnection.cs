/*
 * Reads and writes the escalation tables of a PostgreSQL database through DLADOConnection's Query,
 * Scalar and Execute, to which each method passes its SQL followed by parameter names and values
 * in pairs. An entry that GetAllEscalationExecutionItems lists as due drops out of that list once
 * updateEscalationExecution sets its ActionDate and clears IsActive. UpdateEscalationExecution
 * with an ID of 0 inserts the next occurrence, first retiring any still active, already due entry
 * for the same subject and step. The other queries fetch what a notification needs: the task, the
 * step's notification types, group members, template content and report rows.
 */
using System;
using System.Data;
using System.Linq;
using System.Net;
using System.Text;
using PI.Data;
using PI.Escalation.Model;

namespace PI.Escalation.Data
{
    /// <summary>
    /// ADO.NET access to escalation entries, tasks, audiences and reports.
    /// </summary>
    public class EscalationADOConnection : DLADOConnection
    {
        /// <summary>
        /// Saves a workflow step: an ID above 0 updates that row and anything else inserts a new
        /// one, and both statements give back the row's ID through RETURNING.
        /// </summary>
        public long SaveEscalationWorkFlowDetails(EscalationWorkFlowDetail detail)
        {
            // The update also overwrites CreatorUserId and CreationDate, so a caller editing a
            // step must pass the stored values back or they are replaced.
            string sql = detail.ID > 0
                ? @"UPDATE ""PI_EscalationWorkFlowDetails"" SET ""ID_PI_EscalationWorkFlow"" = @workflow, ""Name"" = @name, ""Description"" = @description, ""EmailId"" = @email,
                    ""ID_PI_UserGroup"" = @group, ""Recipient"" = @recipient, ""RecipientType"" = @recipientType, ""ImmediateSupervisorLevel"" = @level,
                    ""ID_PI_EmailTemplates"" = @template, ""IsReCurrent"" = @recurrent, ""CreatorUserId"" = @creator, ""CreationDate"" = @created,
                    ""ModifierUserId"" = @modifier, ""ModifiedDate"" = @modified WHERE ""ID"" = @id RETURNING ""ID"""
                : @"INSERT INTO ""PI_EscalationWorkFlowDetails"" (""ID_PI_EscalationWorkFlow"", ""Name"", ""Description"", ""EmailId"", ""ID_PI_UserGroup"", ""Recipient"",
                    ""RecipientType"", ""ImmediateSupervisorLevel"", ""ID_PI_EmailTemplates"", ""IsReCurrent"", ""CreatorUserId"", ""CreationDate"", ""ModifierUserId"", ""ModifiedDate"")
                    VALUES (@workflow, @name, @description, @email, @group, @recipient, @recipientType, @level, @template, @recurrent, @creator, @created, @modifier, @modified)
                    RETURNING ""ID""";
            // The "id" parameter is passed even to the insert, which does not use it.
            // EmailTemplates goes to the ID_PI_EmailTemplates column. NotificationType,
            // UserGroupIDs and NotificationTypeInspection are not written here. The unboxing cast
            // needs the returned ID to be a 64-bit value.
            return (long)Scalar(sql, "id", detail.ID, "workflow", detail.ID_PI_EscalationWorkFlow, "name", detail.Name, "description", detail.Description,
                "email", detail.EmailId, "group", detail.ID_PI_UserGroup, "recipient", detail.Recipient, "recipientType", detail.RecipientType,
                "level", detail.ImmediateSupervisorLevel, "template", detail.EmailTemplates, "recurrent", detail.IsRecurrent, "creator", detail.CreatorUserId,
                "created", detail.CreationDate, "modifier", detail.ModifierUserId, "modified", detail.ModifiedDate);
        }

        /// <summary>
        /// The active entries whose alert date has come and that are not actioned yet, with their
        /// step's schedule and category.
        /// </summary>
        public DataTable GetAllEscalationExecutionItems()
        {
            // The entry's own IsRecurrent and NotificationTime win over the step's through
            // coalesce. The LEFT JOIN keeps entries without a step, whose step columns come back
            // null. An entry with AlertDate 09:00 is listed at 10:00 by the local clock, but not
            // once ActionDate is set or IsActive is false or null.
            return Query(@"SELECT e.""ID"", e.""ID_TM_Task"", e.""ProjectID_CH_tblProjectBasics"", e.""ID_PI_Documents"", e.""AlertDate"", e.""ID_PI_EscalationWorkFlowDetails"",
                coalesce(e.""IsRecurrent"", d.""IsReCurrent"") AS ""IsRecurrent"", e.""ActionDate"", e.""ID_PI_EscalationWorkFlow"", d.""NotificationCategory"", d.""DurationValues"",
                coalesce(e.""NotificationTime"", d.""NotificationTime"") AS ""NotificationTime"", d.""DurationType""
                FROM ""PI_EscalationExecution"" e LEFT JOIN ""PI_EscalationWorkFlowDetails"" d ON d.""ID"" = e.""ID_PI_EscalationWorkFlowDetails""
                WHERE e.""IsActive"" AND e.""ActionDate"" IS NULL AND e.""AlertDate"" <= @now ORDER BY e.""ID""", "now", DateTime.Now);
        }

        /// <summary>
        /// The task with its project, product, client, business vertical, entity and NC workflow.
        /// </summary>
        public DataTable GetEscalationExecutionItem(long taskId)
        {
            // The inner join to the project yields an empty table when the task or its project is
            // missing. Product, entity and business vertical come back as 0 when absent, and the
            // vertical is the lowest ID among the client's verticals. The task's NC workflow is
            // returned under the name ID_PI_EscalationWorkFlow.
            return Query(@"SELECT t.""ID"" AS ""ID_TM_Task"", t.""TaskTitle"", t.""DueDate"", t.""ID_User_Internal_Owner"", t.""ID_User_External_Owner"", t.""CreateUserId"",
                t.""StatusType"", t.""AgendamentorId_CH_tblAgendamentor"", t.""ProjectId"", p.""ProjectName"", coalesce(p.""PIServiceTypeID"", 0) AS ""ProductID"", s.""ProductCode"",
                t.""ID_PI_EscalationNCWorkFlow"" AS ""ID_PI_EscalationWorkFlow"", p.""ClientId"",
                coalesce((SELECT min(b.""ID"") FROM ""BUSINESSVERTICALS"" b WHERE b.""ID_CLIENTBASIC"" = p.""ClientId""), 0) AS ""businessVerticalId"",
                coalesce(p.""EntityId_PI_Entity"", 0) AS ""EntityId_PI_Entity"", t.""CreationDate"" AS ""TaskCreatedDate""
                FROM ""TM_Task"" t JOIN ""CH_tblProjectBasics"" p ON p.""ProjectId"" = t.""ProjectId""
                LEFT JOIN ""PI_TblMasterServiceType"" s ON s.""ID"" = p.""PIServiceTypeID"" WHERE t.""ID"" = @id", "id", taskId);
        }

        /// <summary>
        /// True when the task escalates on the NC workflow of this step and that workflow is for
        /// non-conformities.
        /// </summary>
        public bool ChecklistEscalationRequiredForNC(long escalationWorkflowDetailsID, long taskId)
        {
            // EXISTS always yields true or false, so the cast cannot meet a null. It yields false
            // when the task has no NC workflow, when the step belongs to another workflow, or when
            // IsNonConformity is false or null.
            return (bool)Scalar(@"SELECT EXISTS (SELECT 1 FROM ""TM_Task"" t
                JOIN ""PI_EscalationWorkFlowDetails"" d ON d.""ID_PI_EscalationWorkFlow"" = t.""ID_PI_EscalationNCWorkFlow""
                JOIN ""PI_EscalationWorkFlow"" w ON w.""ID"" = d.""ID_PI_EscalationWorkFlow""
                WHERE t.""ID"" = @task AND d.""ID"" = @step AND w.""IsNonConformity"")", "task", taskId, "step", escalationWorkflowDetailsID);
        }

        /// <summary>
        /// The workflow's step, one row for each of its notification types.
        /// </summary>
        public DataTable GetEscalationWorkFlowDetails(long escalationWorkflowID, long escalationWorkflowDetailsID)
        {
            // The inner join drops a step that has no notification types. A step with EML and SMS
            // types gives two rows that repeat the step's columns, in notification-type ID order.
            // A step ID outside the given workflow gives no rows.
            return Query(@"SELECT coalesce(d.""ID_PI_UserGroup"", 0) AS ""ID_PI_UserGroup"", d.""EmailId"", d.""ID"" AS ""ID_PI_EscalationWorkFlowDetails"", d.""IsReCurrent"",
                d.""ID_PI_EmailTemplates"", d.""Recipient"", d.""RecipientType"", n.""NotificationType"", d.""ImmediateSupervisorLevel""
                FROM ""PI_EscalationWorkFlowDetails"" d JOIN ""PI_EscalationNotificationType"" n ON n.""ID_PI_EscalationWorkFlowDetails"" = d.""ID""
                WHERE d.""ID_PI_EscalationWorkFlow"" = @workflow AND d.""ID"" = @step ORDER BY n.""ID""", "workflow", escalationWorkflowID, "step", escalationWorkflowDetailsID);
        }

        /// <summary>
        /// Updates the entry (keeping its stored IsActive when none is given), or, when its ID is 0,
        /// inserts it as the next occurrence and retires the due occurrence of the same subject and
        /// step that it replaces; returns its ID.
        /// </summary>
        public long UpdateEscalationExecution(EscalationExecution execution)
        {
            // When updating, a null IsActive or CreationDate keeps the stored value, but every
            // other column, ActionDate included, is overwritten even with null. When inserting, IS
            // NOT DISTINCT FROM lets null match null, so an entry with no task retires another
            // entry with no task. Only entries due by @modified are retired, and entries with a
            // later AlertDate stay active.
            string sql = execution.ID > 0
                ? @"UPDATE ""PI_EscalationExecution"" SET ""ID_PI_EscalationWorkFlowDetails"" = @step, ""AlertDate"" = @alert, ""ActionDate"" = @action, ""IsRecurrent"" = @recurrent,
                    ""NotificationTime"" = @time, ""MAIL_ID_tblMail"" = @mail, ""IsUpdate"" = @isUpdate, ""IsActive"" = coalesce(@active, ""IsActive""), ""ModifiedDate"" = @modified,
                    ""CreationDate"" = coalesce(@created, ""CreationDate"") WHERE ""ID"" = @id RETURNING ""ID"""
                : @"UPDATE ""PI_EscalationExecution"" SET ""IsActive"" = false, ""ModifiedDate"" = @modified WHERE ""IsActive"" AND ""AlertDate"" <= @modified
                    AND ""ID_PI_EscalationWorkFlow"" = @workflow AND ""ID_PI_EscalationWorkFlowDetails"" IS NOT DISTINCT FROM @step AND ""ID_TM_Task"" IS NOT DISTINCT FROM @task
                    AND ""ProjectID_CH_tblProjectBasics"" IS NOT DISTINCT FROM @project AND ""ID_PI_Documents"" IS NOT DISTINCT FROM @document;
                    INSERT INTO ""PI_EscalationExecution"" (""ID_PI_EscalationWorkFlow"", ""ID_PI_EscalationWorkFlowDetails"", ""ID_TM_Task"", ""ProjectID_CH_tblProjectBasics"",
                    ""ID_PI_Documents"", ""AlertDate"", ""ActionDate"", ""IsRecurrent"", ""NotificationTime"", ""MAIL_ID_tblMail"", ""IsUpdate"", ""IsActive"", ""ModifiedDate"", ""CreationDate"")
                    VALUES (@workflow, @step, @task, @project, @document, @alert, @action, @recurrent, @time, @mail, @isUpdate, @active, @modified, coalesce(@created, @modified))
                    RETURNING ""ID""";
            // An empty document ID is sent as null, and any other text must parse as a Guid or the
            // constructor throws. A null ModifiedDate becomes now, and that value is also the
            // cutoff for retiring due entries and the default CreationDate of an insert.
            object id = Scalar(sql, "id", execution.ID, "workflow", execution.ID_PI_EscalationWorkFlow, "step", execution.ID_PI_EscalationWorkFlowDetails,
                "task", execution.ID_TM_Task, "project", (int?)execution.ProjectID_CH_tblProjectBasics,
                "document", string.IsNullOrEmpty(execution.ID_PI_Documents) ? (Guid?)null : new Guid(execution.ID_PI_Documents),
                "alert", execution.AlertDate, "action", execution.ActionDate, "recurrent", execution.IsRecurrent, "time", execution.NotificationTime,
                "mail", execution.MAIL_ID_tblMail, "isUpdate", execution.IsUpdate, "active", execution.IsActive, "modified", execution.ModifiedDate ?? DateTime.Now,
                "created", execution.CreationDate);
            // A null from Scalar becomes 0 instead of failing the cast.
            return id == null ? 0 : (long)id;
        }

        /// <summary>
        /// Records the outcome of a run on the entry (status 0 ran, 1 escalation disabled) and
        /// closes it.
        /// </summary>
        public int updateEscalationExecution(long escalationExecutionId, int status, long? mailId)
        {
            // Returns the number of rows changed, so 0 means no entry has that ID. A null mailId
            // clears any mail ID already stored.
            return Execute(@"UPDATE ""PI_EscalationExecution"" SET ""ExecutionStatus"" = @status, ""MAIL_ID_tblMail"" = @mail, ""ActionDate"" = @now, ""ModifiedDate"" = @now,
                ""IsUpdate"" = true, ""IsActive"" = false WHERE ""ID"" = @id", "id", escalationExecutionId, "status", status, "mail", mailId, "now", DateTime.Now);
        }

        /// <summary>
        /// Lists every entry of the project and step, active or not and actioned or not, oldest ID
        /// first. projectId is converted to int for the comparison.
        /// </summary>
        public DataTable GetEscalationInspectionExecutionItems(long projectId, long escalationWorkflowDetailsID)
        {
            return Query(@"SELECT ""ID"", ""AlertDate"", ""ActionDate"" FROM ""PI_EscalationExecution""
                WHERE ""ProjectID_CH_tblProjectBasics"" = @project AND ""ID_PI_EscalationWorkFlowDetails"" = @step ORDER BY ""ID""",
                "project", (int)projectId, "step", escalationWorkflowDetailsID);
        }

        /// <summary>
        /// The text of an inspection escalation mail: the project, its checklist and since when
        /// its assignments run.
        /// </summary>
        public string BPMCreationMail(int projectId)
        {
            // format prints a null checklist name as empty text, and likewise the date when the
            // project has no activities of type 'T'. Otherwise the date is the earliest StartDate
            // of those activities, written as DD/MM/YYYY.
            return (string)Scalar(@"SELECT format('Inspection %s of project %s - %s was assigned on %s and is not completed.', c.""ChecklistName"", p.""ProjectCode"", p.""ProjectName"",
                to_char((SELECT min(b.""StartDate"") FROM ""PI_BPMActivitiesExecution"" b WHERE b.""ProjectId_CH_tblProjectBasics"" = p.""ProjectId"" AND b.""Type"" = 'T'), 'DD/MM/YYYY'))
                FROM ""CH_tblProjectBasics"" p LEFT JOIN ""CH_tblChecklist"" c ON c.""ChecklistId"" = p.""ChecklistId"" WHERE p.""ProjectId"" = @id", "id", projectId);
        }

        /// <summary>
        /// The members of a user group; with a product (and entity), only those mapped to it.
        /// </summary>
        public DataTable GetUserDetailsDetails(long userGroupId, long? taskId, long? inspectionId, Guid? documentId, int? productId, long? entityId)
        {
            // A null or 0 product returns every member of the group. With product 3 and entity 0,
            // only members mapped to product 3 are returned, for any entity. EXISTS keeps a member
            // from repeating when they have several mappings.
            return Query(@"SELECT e.""EmployeeId"", e.""EmailId"", e.""EmployeeName"" FROM ""PI_EmployeeUserGroups"" g
                JOIN ""CH_tblEmployeeBasics"" e ON e.""EmployeeId"" = g.""EmployeeId_CH_tblEmployeeBasics""
                WHERE g.""ID_PI_UserGroup"" = @group AND (@product = 0 OR EXISTS (SELECT 1 FROM ""PI_EmployeeEntityMapping"" m
                    WHERE m.""EmployeeId_CH_tblEmployeeBasics"" = e.""EmployeeId"" AND m.""PIServiceTypeId"" = @product AND (@entity = 0 OR m.""ID_PI_Entity"" = @entity)))
                ORDER BY e.""EmployeeId""", "group", userGroupId, "product", productId ?? 0, "entity", entityId ?? 0);
        }

        /// <summary>
        /// Returns the step's notification types with their template IDs in ID order, and an empty
        /// table when the step has none.
        /// </summary>
        public DataTable GetEscalationNotificationTemplate(long escalationWorkflowDetailsID)
        {
            return Query(@"SELECT ""NotificationType"", ""ID_PI_EmailTemplates"" FROM ""PI_EscalationNotificationType""
                WHERE ""ID_PI_EscalationWorkFlowDetails"" = @step ORDER BY ""ID""", "step", escalationWorkflowDetailsID);
        }

        public DataTable getEscalationTemplateContent(int projectId)
        {
            // The left joins keep the project when its product, checklist or entity is missing:
            // their names come back null while the IDs are coalesced to 0. An unknown project
            // gives no row.
            return Query(@"SELECT p.""ProjectCode"", coalesce(p.""EntityId_PI_Entity"", 0) AS ""EntityID"", coalesce(p.""PIServiceTypeID"", 0) AS ""ProductId"", s.""ProductName"",
                c.""ChecklistName"", coalesce(p.""AgendamentorId"", 0) AS ""AgendamentorId"", p.""ClientId"", coalesce(p.""ChecklistId"", 0) AS ""ChecklistId"", n.""EntityName""
                FROM ""CH_tblProjectBasics"" p LEFT JOIN ""PI_TblMasterServiceType"" s ON s.""ID"" = p.""PIServiceTypeID""
                LEFT JOIN ""CH_tblChecklist"" c ON c.""ChecklistId"" = p.""ChecklistId"" LEFT JOIN ""PI_Entity"" n ON n.""ID"" = p.""EntityId_PI_Entity""
                WHERE p.""ProjectId"" = @id", "id", projectId);
        }

        /// <summary>
        /// The non-conformity text of a task.
        /// </summary>
        public string NCEmailcontent(long? taskId)
        {
            // A null taskId, a missing task or a null NCDescription gives an empty string, since
            // `as string` also turns DBNull into null.
            return Scalar(@"SELECT ""NCDescription"" FROM ""TM_Task"" WHERE ""ID"" = @id", "id", taskId) as string ?? "";
        }

        /// <summary>
        /// Comma list of the entities the TO employee is mapped to for the product; with a CC
        /// employee, only those both are mapped to.
        /// </summary>
        public string GetEntityIds(int toEmployeeId, int ccEmployeeId, int productId)
        {
            // When the TO employee is mapped to entities 4, 7 and 9 for the product and the CC
            // employee to 7 and 9, the result holds 7 and 9 in no set order. A ccEmployeeId of 0
            // skips the CC filter, and no match gives an empty string.
            return (string)Scalar(@"SELECT coalesce(string_agg(DISTINCT m.""ID_PI_Entity""::text, ','), '') FROM ""PI_EmployeeEntityMapping"" m
                WHERE m.""EmployeeId_CH_tblEmployeeBasics"" = @to AND m.""PIServiceTypeId"" = @product AND (@cc = 0 OR EXISTS (SELECT 1 FROM ""PI_EmployeeEntityMapping"" c
                    WHERE c.""EmployeeId_CH_tblEmployeeBasics"" = @cc AND c.""ID_PI_Entity"" = m.""ID_PI_Entity"" AND c.""PIServiceTypeId"" = @product))",
                "to", toEmployeeId, "cc", ccEmployeeId, "product", productId);
        }

        /// <summary>
        /// The summarized report as HTML-encoded header and body: the client's open tasks of the
        /// category and product for the entities (entityIds, or else entityId), linked from siteURL.
        /// </summary>
        public Tuple<string, string> ViewSummarizedReport(int clientId, long activityId, long productId, string entityIds, long entityId, string notificationFor, string siteURL,
            string storeProcedureName, int employeeId)
        {
            // "4,7" gives {4, 7} and an empty or null list gives {entityId}. long.Parse accepts
            // surrounding spaces but throws on an empty piece, as a trailing comma produces.
            long[] entities = string.IsNullOrEmpty(entityIds) ? new[] { entityId } : entityIds.Split(',').Select(long.Parse).ToArray();
            // The long array is bound to ANY(@entities). A null category becomes "" and so matches
            // only tasks whose NotificationFor is empty. Closed tasks are left out, and rows are
            // ordered by due date and then ID.
            DataTable items = Query(@"SELECT t.""ID"", t.""TaskTitle"", t.""DueDate"", t.""StatusType"", n.""EntityName"" FROM ""TM_Task"" t
                JOIN ""CH_tblProjectBasics"" p ON p.""ProjectId"" = t.""ProjectId"" LEFT JOIN ""PI_Entity"" n ON n.""ID"" = p.""EntityId_PI_Entity""
                WHERE p.""ClientId"" = @client AND p.""PIServiceTypeID"" = @product AND t.""NotificationFor"" = @category AND t.""StatusType"" <> 'Closed'
                AND p.""EntityId_PI_Entity"" = ANY(@entities) ORDER BY t.""DueDate"", t.""ID""",
                "client", clientId, "product", (int)productId, "category", notificationFor ?? "", "entities", entities);
            // The header counts the rows found and carries today's date from the local clock.
            string header = "<h2>Open items: " + WebUtility.HtmlEncode(notificationFor) + "</h2><p>" + items.Rows.Count + " open item(s) on " + DateTime.Now.ToString("dd/MM/yyyy") + "</p>";
            StringBuilder body = new StringBuilder("<table><tr><th>Item</th><th>Entity</th><th>Due date</th><th>Status</th><th>Link</th></tr>");
            foreach (DataRow item in items.Rows)
            {
                // Every listed task must have a DueDate, because Field<DateTime> cannot read a
                // null. The link is siteURL followed directly by Task/Details/ and the ID, so for
                // task 42 siteURL must end in a slash to give a path ending Task/Details/42.
                body.Append("<tr><td>").Append(WebUtility.HtmlEncode(item.Field<string>("TaskTitle")))
                    .Append("</td><td>").Append(WebUtility.HtmlEncode(item.Field<string>("EntityName")))
                    .Append("</td><td>").Append(item.Field<DateTime>("DueDate").ToString("dd/MM/yyyy"))
                    .Append("</td><td>").Append(WebUtility.HtmlEncode(item.Field<string>("StatusType")))
                    .Append("</td><td>").Append(string.Format("<a href=\"{0}\">{0}</a>", WebUtility.HtmlEncode(siteURL + "Task/Details/" + item.Field<long>("ID")))).Append("</td></tr>");
            }
            body.Append("</table>");
            // Each cell was already encoded, and encoding the whole header and body again turns
            // "<h2>" into "&lt;h2&gt;" and a title "A&B" into "A&amp;amp;B". A receiver must
            // decode once to get the HTML back.
            return Tuple.Create(WebUtility.HtmlEncode(header), WebUtility.HtmlEncode(body.ToString()));
        }

        /// <summary>
        /// The alert date days and hours after baseDate, or after now when baseDate is null.
        /// </summary>
        public DateTime? GetAlterDate(int days, int hours, DateTime? baseDate)
        {
            // The result is never null. With days 2 and hours 3 from a base of Monday 10:00 it
            // gives Wednesday 13:00, and negative values move the date back.
            return (baseDate ?? DateTime.Now).AddDays(days).AddHours(hours);
        }
    }
}

/*
 * Gives the escalation code direct SQL access to PostgreSQL next to the Entity Framework context,
 * sharing its connection string. Query, Scalar and Execute each open their own connection, build
 * the command through Command, and dispose both before returning. The public methods read or
 * change workflows, steps, notification types, audiences, execution entries and project data. The
 * two Save methods choose UPDATE or INSERT by whether ID is above 0, and return the row's ID
 * through RETURNING and Scalar.
 */
using System;
using System.Data;
using Npgsql;
using NpgsqlTypes;
using PI.Entity;

namespace PI.Data
{
    /// <summary>
    /// ADO.NET access to the program's database: each method runs one parameterized query.
    /// </summary>
    public class DLADOConnection
    {
        /// <summary>
        /// Runs sql with the parameters given as name, value pairs and returns its rows.
        /// </summary>
        protected DataTable Query(string sql, params object[] parameters)
        {
            // Connection and command are disposed together when the block ends.
            using (NpgsqlConnection connection = new NpgsqlConnection(pidevEntities.ConnectionString))
            using (NpgsqlCommand command = Command(connection, sql, parameters))
            {
                DataTable table = new DataTable();
                connection.Open();
                using (NpgsqlDataReader reader = command.ExecuteReader())
                {
                    // Load reads every row before the reader closes, so the returned table stays
                    // usable after the connection is disposed.
                    table.Load(reader);
                }
                return table;
            }
        }

        /// <summary>
        /// Returns the first column of the first row. It returns null when there are no rows and
        /// DBNull when that value is NULL, so casts by callers depend on the query always yielding
        /// a value.
        /// </summary>
        protected object Scalar(string sql, params object[] parameters)
        {
            using (NpgsqlConnection connection = new NpgsqlConnection(pidevEntities.ConnectionString))
            using (NpgsqlCommand command = Command(connection, sql, parameters))
            {
                connection.Open();
                return command.ExecuteScalar();
            }
        }

        /// <summary>
        /// Returns the number of rows the statement affected.
        /// </summary>
        protected int Execute(string sql, params object[] parameters)
        {
            using (NpgsqlConnection connection = new NpgsqlConnection(pidevEntities.ConnectionString))
            using (NpgsqlCommand command = Command(connection, sql, parameters))
            {
                connection.Open();
                return command.ExecuteNonQuery();
            }
        }

        static NpgsqlCommand Command(NpgsqlConnection connection, string sql, object[] parameters)
        {
            NpgsqlCommand command = new NpgsqlCommand(sql, connection);
            for (int i = 0; i + 1 < parameters.Length; i += 2)
            {
                // A null value becomes DBNull so the parameter binds as SQL NULL instead of
                // failing.
                object value = parameters[i + 1] ?? DBNull.Value;
                NpgsqlParameter parameter = command.Parameters.AddWithValue((string)parameters[i], value);
                // Npgsql maps TimeSpan to interval by default, so TimeSpan values are forced to
                // the time type.
                if (value is TimeSpan)
                {
                    parameter.NpgsqlDbType = NpgsqlDbType.Time;
                }
            }
            return command;
        }

        /// <summary>
        /// Ends with a space so a WHERE clause can be appended directly.
        /// </summary>
        const string WorkFlowColumns = @"SELECT ""ID"", ""Name"", ""Description"", ""IsNonConformity"", ""IsObservation"", ""CreatorUserId"", ""CreationDate"", ""ModifierUserId"", ""ModifiedDate""
            FROM ""PI_EscalationWorkFlow"" ";

        /// <summary>
        /// The count and the page use the same filter, so recordCount is the total before paging.
        /// An empty filter matches every row whose Name or Description is not null. With jtPageSize
        /// 10 and jtStartIndex 20, rows 21 to 30 in ID order are returned.
        /// </summary>
        public DataTable GetAllEscalationWorkFlow(int clientID, int languageID, int verticalId, int loginUserID, string filterText, int jtPageSize, int jtStartIndex, ref long recordCount)
        {
            const string filter = @" FROM ""PI_EscalationWorkFlow"" WHERE ""ClientID_CH_tblClientBasic"" = @client
                AND (""Name"" ILIKE '%' || @filter || '%' OR ""Description"" ILIKE '%' || @filter || '%')";
            // count(*) yields bigint, which unboxes directly to long.
            recordCount = (long)Scalar("SELECT count(*)" + filter, "client", clientID, "filter", filterText ?? "");
            // coalesce makes NULL flags read as false.
            return Query(@"SELECT ""ID"", ""Name"", ""Description"", coalesce(""IsNonConformity"", false) AS ""IsNonConformity"",
                coalesce(""IsObservation"", false) AS ""IsObservation""" + filter + @" ORDER BY ""ID"" LIMIT @size OFFSET @start",
                "client", clientID, "filter", filterText ?? "", "size", jtPageSize, "start", jtStartIndex);
        }

        public DataTable GetAllEscalationWorkFlow(int clientId)
        {
            return Query(WorkFlowColumns + @"WHERE ""ClientID_CH_tblClientBasic"" = @client ORDER BY ""ID""", "client", clientId);
        }

        public DataTable GetEscalationWorkFlow(long escalationWorkflowID)
        {
            return Query(WorkFlowColumns + @"WHERE ""ID"" = @id", "id", escalationWorkflowID);
        }

        public long SaveEscalationWorkFlow(EscalationWorkFlow workFlow)
        {
            // An ID above 0 updates that row and leaves its client unchanged; 0 or less inserts a
            // new row for the given client.
            string sql = workFlow.ID > 0
                ? @"UPDATE ""PI_EscalationWorkFlow"" SET ""Name"" = @name, ""Description"" = @description, ""IsNonConformity"" = @nc, ""IsObservation"" = @observation,
                    ""CreatorUserId"" = @creator, ""CreationDate"" = @created, ""ModifierUserId"" = @modifier, ""ModifiedDate"" = @modified WHERE ""ID"" = @id RETURNING ""ID"""
                : @"INSERT INTO ""PI_EscalationWorkFlow"" (""Name"", ""Description"", ""IsNonConformity"", ""IsObservation"", ""CreatorUserId"", ""CreationDate"", ""ModifierUserId"", ""ModifiedDate"",
                    ""ClientID_CH_tblClientBasic"") VALUES (@name, @description, @nc, @observation, @creator, @created, @modifier, @modified, @client) RETURNING ""ID""";
            // When an UPDATE matches no row, RETURNING yields nothing and the cast of the null
            // result throws.
            return (long)Scalar(sql, "id", workFlow.ID, "name", workFlow.Name, "description", workFlow.Description, "nc", workFlow.IsNonConformity,
                "observation", workFlow.IsObservation, "creator", workFlow.CreatorUserId, "created", workFlow.CreationDate, "modifier", workFlow.ModifierUserId,
                "modified", workFlow.ModifiedDate, "client", workFlow.ClientID_CH_tblClientBasic);
        }

        /// <summary>
        /// Returns the number of rows deleted, 0 when the ID is unknown.
        /// </summary>
        public int DeleteEscalationWorkFlow(long escalationWorkflowID)
        {
            return Execute(@"DELETE FROM ""PI_EscalationWorkFlow"" WHERE ""ID"" = @id", "id", escalationWorkflowID);
        }

        /// <summary>
        /// The step, one row for each of its notification types.
        /// </summary>
        public DataTable GetEscalationWorkflowDetailsById(long escalationWorkFlowDetailId)
        {
            // The LEFT JOIN keeps a step without notification types as one row with a NULL
            // NotificationTypes. A step with two types yields two rows in notification type ID
            // order.
            return Query(@"SELECT d.""ID"", d.""Name"", d.""Description"", d.""EmailId"", d.""ID_PI_UserGroup"", d.""CreatorUserId"", d.""CreationDate"", d.""ModifierUserId"",
                d.""ModifiedDate"", d.""ID_PI_EscalationWorkFlow"", n.""NotificationType"" AS ""NotificationTypes""
                FROM ""PI_EscalationWorkFlowDetails"" d LEFT JOIN ""PI_EscalationNotificationType"" n ON n.""ID_PI_EscalationWorkFlowDetails"" = d.""ID""
                WHERE d.""ID"" = @id ORDER BY n.""ID""", "id", escalationWorkFlowDetailId);
        }

        /// <summary>
        /// Steps of one workflow in ID order, without notification types.
        /// </summary>
        public DataTable GetAllEscalationWorkflowDetails(long escalationWorkFlowID)
        {
            return Query(@"SELECT ""ID"", ""Name"", ""Description"", ""ID_PI_UserGroup"" FROM ""PI_EscalationWorkFlowDetails""
                WHERE ""ID_PI_EscalationWorkFlow"" = @id ORDER BY ""ID""", "id", escalationWorkFlowID);
        }

        public int DeleteEscalationWorkFlowDetailById(long escalationWorkFlowDetailId)
        {
            return Execute(@"DELETE FROM ""PI_EscalationWorkFlowDetails"" WHERE ""ID"" = @id", "id", escalationWorkFlowDetailId);
        }

        /// <summary>
        /// Empty table when no notification type has that ID.
        /// </summary>
        public DataTable GetEscalationNotificationTypeById(long notificationTypeId)
        {
            return Query(@"SELECT ""CreatorUserId"", ""CreationDate"" FROM ""PI_EscalationNotificationType"" WHERE ""ID"" = @id", "id", notificationTypeId);
        }

        public long SaveEscalationWorkFlowNotificationDetails(EscalationNotificationType notificationType)
        {
            // Same rule as SaveEscalationWorkFlow: an ID above 0 updates, otherwise a new row is
            // inserted and its ID returned.
            string sql = notificationType.ID > 0
                ? @"UPDATE ""PI_EscalationNotificationType"" SET ""ID_PI_EscalationWorkFlowDetails"" = @step, ""NotificationType"" = @type, ""ID_PI_EmailTemplates"" = @template,
                    ""CreatorUserId"" = @creator, ""CreationDate"" = @created WHERE ""ID"" = @id RETURNING ""ID"""
                : @"INSERT INTO ""PI_EscalationNotificationType"" (""ID_PI_EscalationWorkFlowDetails"", ""NotificationType"", ""ID_PI_EmailTemplates"", ""CreatorUserId"", ""CreationDate"")
                    VALUES (@step, @type, @template, @creator, @created) RETURNING ""ID""";
            return (long)Scalar(sql, "id", notificationType.ID, "step", notificationType.ID_PI_EscalationWorkFlowDetails, "type", notificationType.NotificationType,
                "template", notificationType.ID_PI_EmailTemplates, "creator", notificationType.CreatorUserId, "created", notificationType.CreationDate);
        }

        /// <summary>
        /// The active escalation entry of this project, step and BPM activity.
        /// </summary>
        public DataTable isInspectionAlreayExists(int projectID, long EscActivityID, long BPMExecutionId)
        {
            // LIMIT 1 with ORDER BY keeps the earliest matching entry, and an empty table means
            // none is active.
            return Query(@"SELECT ""ID"" FROM ""PI_EscalationExecution"" WHERE ""ProjectID_CH_tblProjectBasics"" = @project
                AND ""ID_PI_EscalationWorkFlowDetails"" = @step AND ""ID_PI_BPMActivitiesExecution"" = @activity AND ""IsActive"" ORDER BY ""ID"" LIMIT 1",
                "project", projectID, "step", EscActivityID, "activity", BPMExecutionId);
        }

        public DataTable GetProjectNewStatusByProjectId(long projectId)
        {
            // ProjectId is cast to int to match the int key column; a value outside the int range
            // wraps instead of failing.
            return Query(@"SELECT ""ProjectId"", ""ClientId"", ""StatusID_PI_StatusInformation"", ""PIServiceTypeID"", ""EntityId_PI_Entity"", ""ProjectCode""
                FROM ""CH_tblProjectBasics"" WHERE ""ProjectId"" = @id", "id", (int)projectId);
        }

        /// <summary>
        /// The product and client of a project entry, with its step.
        /// </summary>
        public DataTable GetEscalationExecutionById(long escalationExecutionId)
        {
            // The inner join drops entries without a matching project, and ProductId is 0 when the
            // project has no service type.
            return Query(@"SELECT coalesce(p.""PIServiceTypeID"", 0) AS ""ProductId"", p.""ClientId"", e.""ID_PI_EscalationWorkFlowDetails""
                FROM ""PI_EscalationExecution"" e JOIN ""CH_tblProjectBasics"" p ON p.""ProjectId"" = e.""ProjectID_CH_tblProjectBasics"" WHERE e.""ID"" = @id",
                "id", escalationExecutionId);
        }

        /// <summary>
        /// The audiences of a workflow's step; ID_PI_UserGroup is a comma list of user groups.
        /// </summary>
        public DataTable GetEscalationWorkFlowDetailsAndAudiences(long escalationWorkflowID, long escalationWorkflowDetailsID)
        {
            // Filtering on both IDs returns nothing when the step belongs to another workflow.
            return Query(@"SELECT a.""ID_PI_UserGroup"", a.""Recipient"", a.""EmailId"", d.""ID"", a.""RecipientType""
                FROM ""PI_EscalationAudience"" a JOIN ""PI_EscalationWorkFlowDetails"" d ON d.""ID"" = a.""ID_PI_EscalationWorkFlowDetails""
                WHERE d.""ID_PI_EscalationWorkFlow"" = @workflow AND d.""ID"" = @step ORDER BY a.""ID""", "workflow", escalationWorkflowID, "step", escalationWorkflowDetailsID);
        }

        /// <summary>
        /// The reminder text of a pending project: its project, checklist and open assignments.
        /// </summary>
        public string InspectionEscalationMail(int projectId)
        {
            // PostgreSQL format prints NULL as an empty text, so a project without a checklist
            // still gets a sentence. The count covers only active, not deleted activities of type
            // 'T', and NULL flags exclude a row. An unknown projectId returns null.
            return (string)Scalar(@"SELECT format('Inspection %s of project %s - %s is still pending: %s open assignment(s).', c.""ChecklistName"", p.""ProjectCode"", p.""ProjectName"",
                (SELECT count(*) FROM ""PI_BPMActivitiesExecution"" b WHERE b.""ProjectId_CH_tblProjectBasics"" = p.""ProjectId"" AND b.""Type"" = 'T' AND b.""Active"" AND NOT b.""IsDeleted""))
                FROM ""CH_tblProjectBasics"" p LEFT JOIN ""CH_tblChecklist"" c ON c.""ChecklistId"" = p.""ChecklistId"" WHERE p.""ProjectId"" = @id", "id", projectId);
        }

        /// <summary>
        /// Product, category, client and step of a summarized entry.
        /// </summary>
        public DataTable GetSummarizedEscalationExecutionItem(long escalationExecutionId)
        {
            // IsRecurrent comes from the entry when set, else from its step.
            return Query(@"SELECT d.""PIServiceTypeId"" AS ""ProductId"", d.""NotificationCategory"" AS ""NotificationFor"", w.""ClientID_CH_tblClientBasic"" AS ""ClientId"",
                coalesce(e.""IsRecurrent"", d.""IsReCurrent"") AS ""IsRecurrent"", e.""ID_PI_EscalationWorkFlowDetails""
                FROM ""PI_EscalationExecution"" e JOIN ""PI_EscalationWorkFlowDetails"" d ON d.""ID"" = e.""ID_PI_EscalationWorkFlowDetails""
                JOIN ""PI_EscalationWorkFlow"" w ON w.""ID"" = d.""ID_PI_EscalationWorkFlow"" WHERE e.""ID"" = @id", "id", escalationExecutionId);
        }

        public bool CheckNotificationRulesConfigured(long escalationWorkflowDetailsID, string notificationFor)
        {
            // EXISTS always yields one boolean, so the cast cannot meet null; a null category is
            // compared as an empty text.
            return (bool)Scalar(@"SELECT EXISTS (SELECT 1 FROM ""PI_EscalationNotificationRule"" WHERE ""ID_PI_EscalationWorkFlowDetails"" = @step AND ""NotificationFor"" = @category)",
                "step", escalationWorkflowDetailsID, "category", notificationFor ?? "");
        }

        /// <summary>
        /// A row when escalation is on for the project and the entry is on that step.
        /// </summary>
        public DataTable GetEnableEscalation(int projectId, long ActivityID, long EsaclationId)
        {
            // An empty table when escalation is off for the project or the entry is not on that
            // step.
            return Query(@"SELECT e.""ID"" FROM ""PI_EscalationExecution"" e JOIN ""CH_tblProjectBasics"" p ON p.""ProjectId"" = e.""ProjectID_CH_tblProjectBasics""
                WHERE e.""ID"" = @entry AND e.""ID_PI_EscalationWorkFlowDetails"" = @step AND p.""ProjectId"" = @project AND p.""IsEscalationEnabled""",
                "entry", EsaclationId, "step", ActivityID, "project", projectId);
        }

        /// <summary>
        /// The BPM activity an entry escalates, when it names one.
        /// </summary>
        public DataTable GetEnableActivityEscalation(long escalationExecutionId)
        {
            // Entries whose activity ID is NULL or 0 give an empty table.
            return Query(@"SELECT ""ID_PI_BPMActivitiesExecution"" FROM ""PI_EscalationExecution"" WHERE ""ID"" = @id AND ""ID_PI_BPMActivitiesExecution"" > 0",
                "id", escalationExecutionId);
        }

        /// <summary>
        /// The address configured on a step.
        /// </summary>
        public DataTable getEscalationEmailID(long escalationWorkflowDetailsID)
        {
            return Query(@"SELECT ""EmailId"" FROM ""PI_EscalationWorkFlowDetails"" WHERE ""ID"" = @id", "id", escalationWorkflowDetailsID);
        }

        /// <summary>
        /// A row when task escalation is on for the BPM definition activity.
        /// </summary>
        public DataTable IsActivityEscalationEnable(long activityId)
        {
            // The boolean column is the condition itself, so NULL or false yields no row.
            return Query(@"SELECT ""ID"" FROM ""PI_BPMDefinitionActivites"" WHERE ""ID"" = @id AND ""IsEscalationEnabled""", "id", activityId);
        }
    }
}

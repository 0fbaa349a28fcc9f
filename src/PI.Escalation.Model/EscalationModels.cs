/*
 * Plain property classes that carry escalation data between the data layer and its callers,
 * holding no logic of their own. EscalationWorkFlowDetail feeds SaveEscalationWorkFlowDetails and
 * EscalationExecution feeds UpdateEscalationExecution, and for both an ID of 0 makes the save an
 * insert rather than an update.
 */
using System;
using System.Collections.Generic;

namespace PI.Escalation.Model
{
    /// <summary>
    /// A step of an escalation workflow, with the recipient it escalates to.
    /// </summary>
    public class EscalationWorkFlowDetail
    {
        public long ID { get; set; }
        public long ID_PI_EscalationWorkFlow { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string EmailId { get; set; }
        public long? ID_PI_UserGroup { get; set; }
        public string UserGroupIDs { get; set; }
        /// <summary>
        /// Stored as text in the Recipient column, with RecipientType beside it.
        /// </summary>
        public string Recipient { get; set; }
        public string RecipientType { get; set; }
        public int ImmediateSupervisorLevel { get; set; }
        /// <summary>
        /// Saved into the ID_PI_EmailTemplates column.
        /// </summary>
        public long? EmailTemplates { get; set; }
        public bool? IsRecurrent { get; set; }
        /// <summary>
        /// Not written by SaveEscalationWorkFlowDetails: a step's notification types are rows of
        /// PI_EscalationNotificationType, read back one row per type.
        /// </summary>
        public string[] NotificationType { get; set; }
        public string NotificationTypeInspection { get; set; }
        public int CreatorUserId { get; set; }
        public DateTime CreationDate { get; set; }
        public int ModifierUserId { get; set; }
        public DateTime ModifiedDate { get; set; }
    }

    public class EscalationWorkFlowDetailList
    {
        public List<EscalationWorkFlowDetail> AllEscalationWorkFlowDetails { get; set; }
    }

    /// <summary>
    /// An escalation entry: a task, project, document or summary that is due at AlertDate.
    /// </summary>
    public class EscalationExecution
    {
        /// <summary>
        /// At 0, UpdateEscalationExecution inserts the entry and retires the active, due entry it
        /// replaces.
        /// </summary>
        public long ID { get; set; }
        public long? ID_TM_Task { get; set; }
        /// <summary>
        /// Sent to the database as an int?.
        /// </summary>
        public long? ProjectID_CH_tblProjectBasics { get; set; }
        /// <summary>
        /// GUID text: empty or null is stored as null, and any other value must parse as a Guid.
        /// </summary>
        public string ID_PI_Documents { get; set; }
        public long ID_PI_EscalationWorkFlow { get; set; }
        public long? ID_PI_EscalationWorkFlowDetails { get; set; }
        public DateTime? AlertDate { get; set; }
        public DateTime? ActionDate { get; set; }
        public bool? IsRecurrent { get; set; }
        /// <summary>
        /// NotificationCategory, NotificationDays and DurationType are not written by
        /// UpdateEscalationExecution.
        /// </summary>
        public string NotificationCategory { get; set; }
        public string NotificationDays { get; set; }
        public string DurationType { get; set; }
        public TimeSpan? NotificationTime { get; set; }
        public long? MAIL_ID_tblMail { get; set; }
        public bool IsUpdate { get; set; }
        /// <summary>
        /// On update, null keeps the stored value. On insert it is written as given, and the
        /// due-entries query returns only entries whose IsActive is true.
        /// </summary>
        public bool? IsActive { get; set; }
        /// <summary>
        /// On update, null keeps the stored date. On insert, null falls back to ModifiedDate.
        /// </summary>
        public DateTime? CreationDate { get; set; }
        /// <summary>
        /// Null becomes the current time, which is also the cutoff deciding which earlier entries
        /// are retired on insert.
        /// </summary>
        public DateTime? ModifiedDate { get; set; }
    }

    /// <summary>
    /// What an escalation entry is about: its task, project, product and client.
    /// </summary>
    public class EscalationExecutionDetail
    {
        public long? ID_TM_Task { get; set; }
        public string TaskTitle { get; set; }
        public DateTime DueDate { get; set; }
        public DateTime TaskCreatedDate { get; set; }
        public string StatusType { get; set; }
        public long ResponsibleID { get; set; }
        public long AllocatorID { get; set; }
        public long? ID_User_External_Owner { get; set; }
        public long? ID_PI_EscalationNCWorkFlow { get; set; }
        public int AgendamentorId_CH_tblAgendamentor { get; set; }
        public int ProjectId { get; set; }
        public string ProjectName { get; set; }
        public int ProductID { get; set; }
        public string ProductCode { get; set; }
        public int ClientId { get; set; }
        public long businessVerticalId { get; set; }
        public long EntityId_PI_Entity { get; set; }
        public string NotificationFor { get; set; }
        public string EmailId { get; set; }
        public bool? IsRecurrent { get; set; }
        public bool? GroupBy { get; set; }
        public long EscaltionWorkflowDetailID { get; set; }
        public long ID_PI_BPMDefinitionActivites { get; set; }
    }

    public class EscalationAudience
    {
        public string Recipient { get; set; }
        public string RecipientType { get; set; }
        public string UserGroupIDs { get; set; }
        public string EmailId { get; set; }
    }

    public class EscalationNotificationDetails
    {
        public string Notificationcode { get; set; }
        public long ID_PI_EmailTemplate { get; set; }
    }

    public class EscalationTemplateDetail
    {
        public string ProjectCode { get; set; }
        public long EntityID { get; set; }
        public string EntityName { get; set; }
        public int ProductId { get; set; }
        public string ProductName { get; set; }
        public int ChecklistId { get; set; }
        public string ChecklistName { get; set; }
        public int AgendamentorId { get; set; }
        public int clientId { get; set; }
        public string EstablishmentName { get; set; }
    }
}

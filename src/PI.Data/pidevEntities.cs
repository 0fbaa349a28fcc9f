/*
 * Maps the escalation tables for Entity Framework Core on PostgreSQL through Npgsql. Each DbSet
 * property names its table, and each entity property names a column, which is why the raw SQL
 * elsewhere quotes the same mixed-case names. Properties called ID are keys by convention, [Key]
 * marks the others, and PI_EntityProduct is keyless and can only be queried. Each entity lists
 * only the columns the code reads or writes through the context. Business methods create and
 * dispose one context per call.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Configuration;
using Microsoft.EntityFrameworkCore;

namespace PI.Data
{
    /// <summary>
    /// The program's database (db/pidev.sql), reached through the connection string "pidevEntities".
    /// </summary>
    public class pidevEntities : DbContext
    {
        /// <summary>
        /// Read from configuration on each access; when the "pidevEntities" entry is missing the
        /// indexer returns null and the property throws.
        /// </summary>
        public static string ConnectionString
        {
            get { return ConfigurationManager.ConnectionStrings["pidevEntities"].ConnectionString; }
        }

        public DbSet<PI_EscalationWorkFlow> PI_EscalationWorkFlow { get; set; }
        public DbSet<PI_EscalationWorkFlowDetails> PI_EscalationWorkFlowDetails { get; set; }
        public DbSet<PI_Documents> PI_Documents { get; set; }
        public DbSet<CH_tblProjectDocuments> CH_tblProjectDocuments { get; set; }
        public DbSet<CH_tblProjectBasics> CH_tblProjectBasics { get; set; }
        public DbSet<PI_BPMActivitiesExecution> PI_BPMActivitiesExecution { get; set; }
        public DbSet<CH_tblEmployeeBasics> CH_tblEmployeeBasics { get; set; }
        public DbSet<PI_SUPERVISORMAPPING> PI_SUPERVISORMAPPING { get; set; }
        public DbSet<BUSINESSVERTICALS> BUSINESSVERTICALS { get; set; }
        public DbSet<PI_EntityProduct> PI_EntityProduct { get; set; }
        /// <summary>
        /// Mapped through the PI_EmailTemplates subclass, so CH.Data.PI_EmailTemplate gets its
        /// columns from that subclass.
        /// </summary>
        public DbSet<PI_EmailTemplates> PI_EmailTemplates { get; set; }
        public DbSet<PI_MailType> PI_MailType { get; set; }
        public DbSet<PI_Resources> PI_Resources { get; set; }
        /// <summary>
        /// Rows added here by EmailBusiness.QueueMail get their ID generated by the database.
        /// </summary>
        public DbSet<tblMail> tblMail { get; set; }
        /// <summary>
        /// BLPushNotification adds rows here, one per user and message.
        /// </summary>
        public DbSet<Notification> Notification { get; set; }

        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            // Runs for each new context, so every context opens its own connection from the shared
            // string.
            optionsBuilder.UseNpgsql(ConnectionString);
        }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            // Required because PI_EntityProduct has no ID or [Key] property; without it model
            // building fails.
            modelBuilder.Entity<PI_EntityProduct>().HasNoKey();
        }
    }

    public class PI_EscalationWorkFlow
    {
        /// <summary>
        /// A long key named ID is generated by the database on insert.
        /// </summary>
        public long ID { get; set; }
        public string Name { get; set; }
        public int? ClientID_CH_tblClientBasic { get; set; }
    }

    public class PI_EscalationWorkFlowDetails
    {
        public long ID { get; set; }
        public long ID_PI_EscalationWorkFlow { get; set; }
    }

    public class PI_Documents
    {
        /// <summary>
        /// A Guid key, generated by EF Core on the client when a row is added.
        /// </summary>
        public Guid ID { get; set; }
        public long? ID_PI_EscalationWorkFlow { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string FileName { get; set; }
        public DateTime? ValidityDate { get; set; }
        public string AlertEmailTo { get; set; }
        public int? CreatorUserId { get; set; }
    }

    public class CH_tblProjectDocuments
    {
        /// <summary>
        /// Needed because the key name DocumentID does not follow the ID convention.
        /// </summary>
        [Key]
        public Guid DocumentID { get; set; }
        public long? ID_PI_EscalationWorkFlow { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string DocumentName { get; set; }
        public DateTime? ValidityDate { get; set; }
        public string AlertEmailTo { get; set; }
        public int? CreatorUserId { get; set; }
    }

    public class CH_tblProjectBasics
    {
        /// <summary>
        /// Needed because ProjectId does not follow the key naming convention.
        /// </summary>
        [Key]
        public int ProjectId { get; set; }
        public int ClientId { get; set; }
        public string ProjectCode { get; set; }
        public int? CreatorUserId { get; set; }
        public Guid? AuditRedirectGUID { get; set; }
        public int? StatusID_PI_StatusInformation { get; set; }
        public int? PIServiceTypeID { get; set; }
        public long? EntityId_PI_Entity { get; set; }
    }

    public class PI_BPMActivitiesExecution
    {
        public long ID { get; set; }
        public int? ProjectId_CH_tblProjectBasics { get; set; }
        public int? EmployeeId_CH_tblEmployeeBasics { get; set; }
        public string Type { get; set; }
        public bool? IsDeleted { get; set; }
        public bool? Active { get; set; }
        /// <summary>
        /// Not nullable, so a NULL in this column fails when the row is read.
        /// </summary>
        public DateTime StartDate { get; set; }
        public int AgendamentorId_CH_tblagendamentor { get; set; }
        public long ID_PI_BPMDefinitionActivites { get; set; }
    }

    public class CH_tblEmployeeBasics
    {
        /// <summary>
        /// Marked explicitly because EmployeeId does not follow the key naming convention.
        /// </summary>
        [Key]
        public int EmployeeId { get; set; }
        public string EmailId { get; set; }
        public string EmployeeName { get; set; }
    }

    public class PI_SUPERVISORMAPPING
    {
        /// <summary>
        /// The employee ID is the key, so each employee has at most one mapping row.
        /// </summary>
        [Key]
        public int EmployeeId_CH_tblEmployeeBasics { get; set; }
        public int ImmediateSupervisorID { get; set; }
    }

    public class BUSINESSVERTICALS
    {
        public long ID { get; set; }
        public int? ID_CLIENTBASIC { get; set; }
    }

    /// <summary>
    /// Keyless, so EF Core cannot track, update or delete these rows.
    /// </summary>
    public class PI_EntityProduct
    {
        public long ID_PI_Entity { get; set; }
        public int PIServiceTypeId_PI_TblMasterServiceType { get; set; }
    }

    /// <summary>
    /// The stored templates; the columns are those of CH.Data.PI_EmailTemplate.
    /// </summary>
    public class PI_EmailTemplates : CH.Data.PI_EmailTemplate
    {
    }

    public class PI_MailType
    {
        public long ID { get; set; }
        /// <summary>
        /// The seeded codes are TASK_ESCALATION and TASK_NOTIFICATION.
        /// </summary>
        public string EmailTemplateCode { get; set; }
    }

    /// <summary>
    /// A stored text by key (labels such as lbl_DearAll).
    /// </summary>
    public class PI_Resources
    {
        /// <summary>
        /// The key is the text itself, so each key has one value.
        /// </summary>
        [Key]
        public string ResourceKey { get; set; }
        public string ResourceValue { get; set; }
    }

    /// <summary>
    /// A queued mail: the hand-off to the mail service.
    /// </summary>
    public class tblMail
    {
        /// <summary>
        /// Read back by QueueMail after saving.
        /// </summary>
        public long ID { get; set; }
        public int ClientID { get; set; }
        public string MailTo { get; set; }
        public string MailCC { get; set; }
        public string Subject { get; set; }
        public string Body { get; set; }
        /// <summary>
        /// Null for every sender except the summarized mail.
        /// </summary>
        public string AttachmentPath { get; set; }
        public DateTime CreationDate { get; set; }
    }

    /// <summary>
    /// A push notification for one user.
    /// </summary>
    public class Notification
    {
        /// <summary>
        /// Generated by the database when SavePushNotification saves the row.
        /// </summary>
        public long ID { get; set; }
        public int UserId { get; set; }
        public string Subject { get; set; }
        /// <summary>
        /// Null when the content given to SavePushNotification had a single element.
        /// </summary>
        public string Message { get; set; }
        public string NotificationCode { get; set; }
        public string Status { get; set; }
        public string Type { get; set; }
        public long BusinessVerticalId { get; set; }
        public int AgendamentorId { get; set; }
        public long EntityId { get; set; }
        public int ProjectId { get; set; }
        public long ProductId { get; set; }
        public long ID_PI_BPMDefinitionActivites { get; set; }
        public long ID_PI_BPMActivitiesExecution { get; set; }
        public DateTime CreationDate { get; set; }
    }
}

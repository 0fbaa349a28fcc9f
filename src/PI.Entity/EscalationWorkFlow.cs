using System;

namespace PI.Entity
{
    public class EscalationWorkFlow
    {
        public long ID { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public bool? IsNonConformity { get; set; }
        public bool? IsObservation { get; set; }
        public int? CreatorUserId { get; set; }
        public DateTime? CreationDate { get; set; }
        public int? ModifierUserId { get; set; }
        public DateTime? ModifiedDate { get; set; }
        public int? ClientID_CH_tblClientBasic { get; set; }
    }

    /// <summary>
    /// One notification type (EML, PSH, SMS) of a workflow step, with the template it sends.
    /// </summary>
    public class EscalationNotificationType
    {
        public long ID { get; set; }
        public long ID_PI_EscalationWorkFlowDetails { get; set; }
        public string NotificationType { get; set; }
        public long ID_PI_EmailTemplates { get; set; }
        public int? CreatorUserId { get; set; }
        public DateTime? CreationDate { get; set; }
    }

    /// <summary>
    /// Who a workflow step escalates to; the names are the stored Recipient values.
    /// </summary>
    public enum Recipient
    {
        User,
        Manager,
        Supervisor,
        Consultant,
        Allocator,
        ActionExecutor,
        Responsible
    }
}

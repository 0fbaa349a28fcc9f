/*
 * Carries one template's subject and body text with ##Name## placeholders, plus keys to its mail
 * type and scope; PI.Data.PI_EmailTemplates inherits these columns.
 */
namespace CH.Data
{
    /// <summary>
    /// A mail or push template as the mail business fills it.
    /// </summary>
    public class PI_EmailTemplate
    {
        /// <summary>
        /// EmailBusiness treats 0 as no template.
        /// </summary>
        public long ID { get; set; }
        public long ID_PI_MailType { get; set; }
        /// <summary>
        /// The seeded rows hold EML or PSH here.
        /// </summary>
        public string NotificationType { get; set; }
        public string LanguageCode { get; set; }
        public string Description { get; set; }
        public string MAIL_SUBJECT { get; set; }
        public string MAIL_MESSAGE { get; set; }
        public int? PIServiceTypeId_PI_TblMasterServiceType { get; set; }
        public int? ServiceTypeId_CH_tblMastserviceType { get; set; }
        public string FileAttachment { get; set; }
        public int? Id_PI_EntityType { get; set; }
        public int? ClientID { get; set; }
    }
}

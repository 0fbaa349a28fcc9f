/*
 * Turns escalation data into mail or push text. Each public method flattens its arguments into
 * alternating placeholder names and values and hands them to one of two paths. QueueMail stores a
 * filled tblMail row and returns its ID. FillNotification returns the filled subject and message
 * without storing anything. The template is either passed in or loaded by ID through GetTemplate.
 * A missing template, or one whose ID is 0, yields 0 or a pair of nulls instead of an exception.
 */
using System;
using System.Linq;
using CH.Data;
using PI.Data;

namespace CH.Business
{
    /// <summary>
    /// Fills the stored templates and queues mails as rows of tblMail for the mail service. A
    /// template placeholder is written ##Name## and is replaced by the value of that name.
    /// </summary>
    public class EmailBusiness
    {
        public long SendEscalationNotificationMail(int clientId, string to, string cc, string productCode, string statusType, int languageId, int productId, PI_EmailTemplate template,
            string userName, string dueDate, string taskTitle, bool mailSentAlready, string comment, string taskCreatedDate, string ncDetail, long? taskId)
        {
            // Convert.ToString on a null taskId gives an empty text, so ##TaskId## then disappears
            // from the mail.
            return QueueMail(clientId, to, cc, template, null, "UserName", userName, "ProductCode", productCode, "StatusType", statusType, "DueDate", dueDate,
                "TaskTitle", taskTitle, "Comment", comment, "TaskCreatedDate", taskCreatedDate, "NCDetail", ncDetail, "TaskId", Convert.ToString(taskId));
        }

        public string[] SendEscalationWorkflowStatusNotification(int clientId, string projectName, int languageId, int productId, string taskTitle, string dueDate, string subject,
            string statusType, PI_EmailTemplate template, bool isInspection, string allocatorName, string inspectionDate, string loadDetail)
        {
            // Returns the filled subject at index 0 and message at index 1, the shape
            // SavePushNotification reads from its content argument.
            return FillNotification(template, "ProjectName", projectName, "TaskTitle", taskTitle, "DueDate", dueDate, "Subject", subject, "StatusType", statusType,
                "AllocatorName", allocatorName, "InspectionDate", inspectionDate, "LoadDetail", loadDetail);
        }

        public string[] SendEscalationNotification(int clientId, string projectCode, int agendamentorId, int languageId, string userName, string checklistName, string bpmDate,
            string establishmentName, string entityName, long templateId)
        {
            // The template is looked up by templateId on each call; an unknown ID gives two nulls.
            return FillNotification(GetTemplate(templateId), "ProjectCode", projectCode, "UserName", userName, "ChecklistName", checklistName, "BPMDate", bpmDate,
                "EstablishmentName", establishmentName, "EntityName", entityName);
        }

        public long SendEscalationMail(string to, string cc, int clientId, int projectId, string projectCode, int agendamentorId, int languageId, string userName, string mailContent,
            string productName, string checklistName, string establishmentName, string entityName, string link, long templateId)
        {
            // An unknown templateId, or an empty to, makes QueueMail return 0 without writing a
            // row.
            return QueueMail(clientId, to, cc, GetTemplate(templateId), null, "ProjectCode", projectCode, "UserName", userName, "MailContent", mailContent,
                "ProductName", productName, "ChecklistName", checklistName, "EstablishmentName", establishmentName, "EntityName", entityName, "Link", link);
        }

        public long SendInspectionEscalationEmail(string to, string cc, int clientId, string projectCode, int serviceTypeId, string mailContent, long templateId)
        {
            return QueueMail(clientId, to, cc, GetTemplate(templateId), null, "ProjectCode", projectCode, "MailContent", mailContent);
        }

        public long SendDocumentEscalationMail(int clientId, string name, string description, string fileName, string validityDate, string userName, string emailId, string cc,
            PI_EmailTemplate template)
        {
            return QueueMail(clientId, emailId, cc, template, null, "Name", name, "Description", description, "FileName", fileName, "ValidityDate", validityDate,
                "UserName", userName);
        }

        public long SendSummarizedEscalationmail(int clientId, string to, string cc, PI_EmailTemplate template, string reportPath, string userName)
        {
            // The only sender that passes an attachment path, which is stored as given; only
            // ##UserName## is filled.
            return QueueMail(clientId, to, cc, template, reportPath, "UserName", userName);
        }

        /// <summary>
        /// Returns null when no row has that ID. The entity is materialized before the context is
        /// disposed, so callers can still read its texts.
        /// </summary>
        static PI_EmailTemplate GetTemplate(long templateId)
        {
            using (pidevEntities db = new pidevEntities())
            {
                return db.PI_EmailTemplates.FirstOrDefault(a => a.ID == templateId);
            }
        }

        /// <summary>
        /// Applies each name, value pair in turn; for example "Dear ##UserName##" with {
        /// "UserName", "Ops team" } becomes "Dear Ops team". A trailing unpaired element is
        /// ignored, placeholders with no pair stay as written, and a null value removes its
        /// placeholder. Null text becomes "" only when at least one pair exists. Because
        /// replacements run in sequence, a value that contains a later ##Name## is replaced too.
        /// </summary>
        static string Fill(string text, string[] values)
        {
            for (int i = 0; i + 1 < values.Length; i += 2)
            {
                text = (text ?? "").Replace("##" + values[i] + "##", values[i + 1] ?? "");
            }
            return text;
        }

        static string[] FillNotification(PI_EmailTemplate template, params string[] values)
        {
            // ID 0 counts as no template, the same rule QueueMail uses.
            if (template == null || template.ID == 0)
            {
                // Two null slots, so callers reading [0] and [1] still succeed.
                return new string[2];
            }
            return new[] { Fill(template.MAIL_SUBJECT, values), Fill(template.MAIL_MESSAGE, values) };
        }

        static long QueueMail(int clientId, string to, string cc, PI_EmailTemplate template, string attachmentPath, params string[] values)
        {
            // Nothing is queued without a template or a recipient; cc may be null or empty.
            if (template == null || template.ID == 0 || string.IsNullOrEmpty(to))
            {
                return 0;
            }
            using (pidevEntities db = new pidevEntities())
            {
                var mail = new tblMail
                {
                    ClientID = clientId,
                    MailTo = to,
                    MailCC = cc,
                    Subject = Fill(template.MAIL_SUBJECT, values),
                    Body = Fill(template.MAIL_MESSAGE, values),
                    AttachmentPath = attachmentPath,
                    CreationDate = DateTime.Now
                };
                db.tblMail.Add(mail);
                // Saving before the return lets EF Core write the database-generated key back into
                // mail.ID.
                db.SaveChanges();
                return mail.ID;
            }
        }
    }
}

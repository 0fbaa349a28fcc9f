/*
 * Sends task escalation notices and moves escalation executions through their workflow steps and
 * schedules. SendEscalationNotification is the send path: it picks a mail template with
 * GetMailTemplate, has EmailBusiness send the message, gathers TO and CC recipients per audience,
 * and records one push notification per distinct TO user through SaveNotification.
 * UpdateEscalationExecution advances an execution to the next workflow detail by ID order or
 * closes it. UpdateEscalationExecutionInfo computes the next alert time from weekly, hourly or
 * minute duration settings. The workflow detail readers and GetUserIds turn data-layer tables from
 * the shared loData member into model objects, and entity contexts live only inside using blocks.
 * Methods with try blocks log failures through Logger and return a default value instead of
 * throwing.
 */
using PI.Data;
using PI.Escalation.Data;
using PI.Escalation.Model;
using PI.Entity;
using CH.Business;
using CH.Data;
using WELMERIA.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;

namespace PI.EscalationBusiness
{
    public partial class BLEscalationExecutionDetails
    {
        /// <summary>
        /// Returns false for a null workflow detail, for a template without a positive ID, or for
        /// any exception. An empty audience list fails on the index into its first element and ends
        /// in the catch, so it also returns false.
        /// </summary>
        public bool SendEscalationNotification(EscalationWorkFlowDetail escalationWorkFlowDetail, List<EscalationAudience> lstEscalationAudiences,
            EscalationExecutionDetail escalationExecutionDetail)
        {
            bool isSuccess = false;
            try
            {
                if (escalationWorkFlowDetail != null)
                {
                    string subject = "", loadDetail = "";
                    UserItemDetails userItemDetailsTO = new UserItemDetails();
                    UserItemDetails userItemDetailsCC = new UserItemDetails ();
                    string NotificationType = "TASK_NOTIFICATION";
                    bool isInspection = false;
                    // The local named NotificationType is passed as the template code, and "PSH"
                    // is matched against the template's notification type. The workflow's
                    // EmailTemplates value, when non-zero, selects a template directly.
                    PI_EmailTemplate mailTemplate = GetMailTemplate(NotificationType, "PSH", escalationWorkFlowDetail.EmailTemplates);
                    // GetMailTemplate returns a bare template object when nothing matches or the
                    // lookup throws, so a positive ID is what separates a real template from that
                    // fallback.
                    if (mailTemplate != null && mailTemplate.ID > 0)
                    {
                        using (pidevEntities pideventities = new pidevEntities())
                        {
                            EmailBusiness emailBusiness = new EmailBusiness();
                            // FirstOrDefault leaves the allocator name null when no employee has
                            // the AllocatorID.
                            string AllocatorName = pideventities.CH_tblEmployeeBasics.Where(a => a.EmployeeId == escalationExecutionDetail.AllocatorID)
                                .Select(a => a.EmployeeName).FirstOrDefault();
                            // The task creation date fills the inspection-date slot of the
                            // message, in the text its default ToString produces.
                            string inspectionDate = escalationExecutionDetail.TaskCreatedDate.ToString();
                            // The returned string array is what SaveNotification later persists
                            // for each user, and its first element must be non-null for anything
                            // to be saved. The subject and load detail are passed empty,
                            // isInspection is false, and 0 fills the third argument.
                            string[] result = emailBusiness.SendEscalationWorkflowStatusNotification(escalationExecutionDetail.ClientId,
                            escalationExecutionDetail.ProjectName,
                            0,
                            escalationExecutionDetail.ProductID, escalationExecutionDetail.TaskTitle,
                            Convert.ToString(escalationExecutionDetail.DueDate), subject, escalationExecutionDetail.StatusType, mailTemplate,
                            isInspection, AllocatorName, inspectionDate, loadDetail);
                            GetUserIds(lstEscalationAudiences[0].Recipient, 0, escalationExecutionDetail.AllocatorID, escalationExecutionDetail.ResponsibleID,
                                escalationExecutionDetail.ID_TM_Task, null, null, escalationWorkFlowDetail.EmailId);
                            // Audiences that share a RecipientType add up.
                            foreach (EscalationAudience audience in lstEscalationAudiences)
                            {
                                // The TO branch calls GetUserDetails without an email ID, while
                                // the CC branch also passes the execution's EmailId. An audience
                                // whose RecipientType is neither "TO" nor "CC" adds nobody.
                                if (audience.RecipientType == "TO")
                                {
                                    userItemDetailsTO = AddRecipients(userItemDetailsTO, GetUserDetails(audience.Recipient, audience.UserGroupIDs,
                                escalationExecutionDetail.AllocatorID, escalationExecutionDetail.ResponsibleID,
                                escalationExecutionDetail.ID_TM_Task, null, null));
                                }
                                if (audience.RecipientType == "CC")
                                {
                                    userItemDetailsCC = AddRecipients(userItemDetailsCC, GetUserDetails(audience.Recipient, audience.UserGroupIDs,
                                escalationExecutionDetail.AllocatorID, escalationExecutionDetail.ResponsibleID,
                                escalationExecutionDetail.ID_TM_Task, null, null, escalationExecutionDetail.EmailId));
                                }
                            }

                            List<int> UserIds = new List<int>();
                            
                            // Only TO recipients get push notifications here, and Distinct keeps a
                            // user reached through several audiences from being notified twice.
                            if (userItemDetailsTO != null)
                            {
                                UserIds = userItemDetailsTO.UserIds.Distinct().ToList();
                                for (int j = 0; j < UserIds.Count; j++)
                                {
                                    // Each iteration overwrites isSuccess, so the method returns
                                    // the outcome of the save for the last user in the list.
                                    // Example: saves returning true, false, true give true.
                                    isSuccess = SaveNotification(result, escalationExecutionDetail, UserIds[j], "Task ESCALATION");
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.ErrorLog("Function Error in SendEscalationNotification()" + ex.Message, "");
            }
            return isSuccess;
        }

        /// <summary>
        /// Stores one push notification for a single user from the send result. Returns false for a
        /// null execution, a null first result element, or an exception, including a null result
        /// array, which fails on indexing.
        /// </summary>
        public bool SaveNotification(string[] result, EscalationExecutionDetail escalationExecutionDetail, int userID, string inspectionType)
        {
            bool isSuccess = false;
            try
            {
                if (escalationExecutionDetail != null)
                {
                    // A null first element means there is nothing to persist, so no notification
                    // record is written.
                    if (result[0] != null)
                    {
                        // The BPM activity ID fills two consecutive parameters, and the class's
                        // NotificationCode and NotificationUnReadStatus values fill the code and
                        // read-status slots. The save's own boolean becomes the return value.
                        isSuccess = BLPushNotification.SavePushNotification(result, escalationExecutionDetail.businessVerticalId,
                            escalationExecutionDetail.AgendamentorId_CH_tblAgendamentor,
                            escalationExecutionDetail.EntityId_PI_Entity, escalationExecutionDetail.ProjectId, userID, escalationExecutionDetail.ProductID,
                            NotificationCode, NotificationUnReadStatus, escalationExecutionDetail.ID_PI_BPMDefinitionActivites, escalationExecutionDetail.ID_PI_BPMDefinitionActivites,
                            inspectionType);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.ErrorLog("Function Error in SaveNotification()" + ex.Message, "");
            }
            return isSuccess;
        }

        public bool SendEscalationSMS()
        {
            return true;
        }

        /// <summary>
        /// Returns the data layer's result for the saved execution, or 0 for null input or an
        /// exception.
        /// </summary>
        public long UpdateEscalationExecution(EscalationExecution escalationExecution)
        {
            long returnValue = 0;
            try
            {
                if (escalationExecution != null)
                {
                    List<PI_EscalationWorkFlowDetails> escalationWorkFlowDetails = new List<PI_EscalationWorkFlowDetails>();
                    PI_EscalationWorkFlowDetails escalationWorkFlowDetail = new PI_EscalationWorkFlowDetails();
                    bool isNextDetailInWorkFlow = false;
                    using (pidevEntities pidev = new pidevEntities())
                    {
                        // Workflow details are ordered by ID, so ID order is taken as step order:
                        // the next step is the next higher ID within this workflow.
                        escalationWorkFlowDetails = pidev.PI_EscalationWorkFlowDetails.Where(a => a.ID_PI_EscalationWorkFlow == escalationExecution.ID_PI_EscalationWorkFlow)
                        .OrderBy(a => a.ID).ToList();
                        bool currentStepFound = false;
                        if (escalationWorkFlowDetails != null)
                        {
                            for (int i = 0; i < escalationWorkFlowDetails.Count; i++)
                            {
                                if (escalationWorkFlowDetails[i].ID == escalationExecution.ID_PI_EscalationWorkFlowDetails)
                                {
                                    currentStepFound = true;
                                }
                                // Once the current step is seen, the following index is taken and
                                // the loop stops. Example: with IDs 10, 20, 30, a current step of
                                // 20 picks 30. A current step of 30 ends the loop without a next
                                // step, and so does a current ID that is not in the list.
                                if (currentStepFound && i + 1 != escalationWorkFlowDetails.Count)
                                {
                                    isNextDetailInWorkFlow = true;
                                    escalationWorkFlowDetail = escalationWorkFlowDetails[i + 1];
                                    break;
                                }
                            }
                        }
                    }
                    // With a next step, the execution is reopened at that step with a new alert
                    // date from the data layer, no action date and a fresh creation date.
                    if (isNextDetailInWorkFlow)
                    {
                        escalationExecution.ID_PI_EscalationWorkFlowDetails = escalationWorkFlowDetail.ID;
                        escalationExecution.AlertDate = loData.GetAlterDate(0, 0, null);
                        escalationExecution.ActionDate = null;
                        escalationExecution.CreationDate = DateTime.Now;
                    }
                    else
                    {
                        // With no next step, the execution is closed: step ID 0, no alert date,
                        // and the action date set to now.
                        escalationExecution.ID_PI_EscalationWorkFlowDetails = 0;
                        escalationExecution.AlertDate = null;
                        escalationExecution.ActionDate = DateTime.Now;
                    }

                    // Persisted through the same data-layer update that
                    // UpdateEscalationExecutionInfo uses.
                    returnValue = loData.UpdateEscalationExecution(escalationExecution);
                    return returnValue;
                }
            }
            catch (Exception ex)
            {
                Logger.ErrorLog("Function Error in UpdateEscalationExecution()" + ex.Message, "");
            }
            return returnValue;
        }

        /// <summary>
        /// Recomputes the next alert for an execution and saves it. DurationType "W" schedules the
        /// next listed weekday, while "H" and "M" shift the stored notification time by
        /// NotificationDays hours or minutes. Any other case leaves AlertDate unchanged. A null
        /// DurationType or IsRecurrent, or a non-numeric NotificationDays entry, throws into the
        /// catch, and the method returns 0.
        /// </summary>
        public long UpdateEscalationExecutionInfo(EscalationExecution escalationExecution)
        {
            long returnValue = 0;
            try
            {
                if (escalationExecution != null)
                {
                    // Seven days is the upper bound. The weekly search only lowers it or replaces
                    // it with a direct later-day distance, and it stays the answer when only
                    // today's weekday is listed.
                    int days = 7;
                    escalationExecution.ActionDate = DateTime.Now;
                    escalationExecution.IsUpdate = true;
                    escalationExecution.IsActive = false;
                    if (escalationExecution.DurationType.Trim().Equals("W"))
                    {
                        DateTime alertDate = DateTime.Now;
                        // NotificationDays holds day numbers compared against DayOfWeek values, 0
                        // for Sunday through 6 for Saturday, separated by commas.
                        string[] arrDays = escalationExecution.NotificationDays.Split(',');
                        int[] arr = { 0, 1, 2, 3, 4, 5, 6 };
                        bool dayFound = false;
                        // List order matters, because the first listed day later in the week than
                        // today ends the whole search. Example: today Wednesday (3) with "6,4"
                        // gives 3 days to Saturday, while "4,6" gives 1 day to Thursday.
                        foreach (string v in arrDays)
                        {
                            foreach (int i in arr)
                            {
                                // This test can only hold when v is later than today; it first
                                // holds at i = today + 1, and then v minus today is the exact
                                // distance. Example: today Wednesday (3) and v 5 make the test
                                // hold at i 4, so days becomes 2, which is Friday. On a Saturday
                                // it never holds.
                                if (Convert.ToInt32(v) >= i && i > (int)alertDate.DayOfWeek)
                                {
                                    days = Convert.ToInt32(v) - (int)alertDate.DayOfWeek;
                                    dayFound = true;
                                    break;
                                }
                                else
                                {
                                    if (Convert.ToInt32(v) < (int)alertDate.DayOfWeek)
                                    {
                                        // A listed day earlier in the week wraps to next week.
                                        // Example: today Friday (5), list "1" gives (1 - 5 + 7) %
                                        // 7 = 3 days, so Monday. The nearest such day is kept.
                                        days = Math.Min(days, ((Convert.ToInt32(v) - (int)alertDate.DayOfWeek) + 7) % 7);
                                        break;
                                    }
                                    else
                                    {
                                        // Today itself recurs in 7 days; a later day is found
                                        // above once i reaches it.
                                        days = Math.Min(days, ((Convert.ToInt32(v) - (int)alertDate.DayOfWeek) + 6) % 7 + 1);
                                    }
                                }
                            }
                            // Stops scanning the rest of the list once a later day this week has
                            // been found.
                            if (dayFound)
                            {
                                break;
                            }
                        }
                        // The alert keeps the current time of day and moves only the date.
                        escalationExecution.AlertDate = alertDate.AddDays(days);
                    }
                    else if (escalationExecution.DurationType.Trim().Equals("H") && escalationExecution.NotificationTime!=null)
                    {
                        
                        // The stored time of day is parsed from its text into a DateTime on
                        // today's date, and NotificationDays is read as a whole number of hours.
                        // Example: 22:00 plus "3" gives 01:00, so AlertDate falls on the next day
                        // and NotificationTime becomes 01:00.
                        DateTime newAlertTime = Convert.ToDateTime(escalationExecution.NotificationTime.ToString());
                        newAlertTime = newAlertTime.AddHours(Convert.ToInt32(escalationExecution.NotificationDays));
                        escalationExecution.NotificationTime = newAlertTime.TimeOfDay;
                        escalationExecution.AlertDate = newAlertTime;
                    }
                    else if (escalationExecution.DurationType.Trim().Equals("M") && escalationExecution.NotificationTime != null)
                    {                        
                        // Works like the hourly branch, but in minutes. Example: 09:50 plus "15"
                        // gives an AlertDate of today at 10:05 and a NotificationTime of 10:05.
                        DateTime newAlertTime = Convert.ToDateTime(escalationExecution.NotificationTime.ToString());
                        newAlertTime = newAlertTime.AddMinutes(Convert.ToInt32(escalationExecution.NotificationDays));
                        escalationExecution.NotificationTime = newAlertTime.TimeOfDay;
                        escalationExecution.AlertDate = newAlertTime;
                    }
                    // ActionDate is cleared here regardless of the value set above, so the saved
                    // record carries no action date.
                    escalationExecution.ActionDate = null;
                    escalationExecution.ModifiedDate = DateTime.Now;
                    // IsRecurrent.Value throws when the flag is null, which ends in the catch. A
                    // recurrent execution is saved active, not marked updated and with ID 0; a
                    // one-off execution is saved marked updated and inactive.
                    if (escalationExecution.IsRecurrent.Value)
                    {
                        escalationExecution.IsUpdate = false;
                        escalationExecution.IsActive = true;
                        escalationExecution.ID = 0;
                    }
                    else
                    {
                        escalationExecution.IsUpdate = true;
                        escalationExecution.IsActive = false;
                    }
                    // Returns the data layer's result, or 0 on null input or an exception.
                    returnValue = loData.UpdateEscalationExecution(escalationExecution);
                    return returnValue;
                }
            }
            catch (Exception ex)
            {
                Logger.ErrorLog("Function Error in UpdateEscalationExecutionInfo()" + ex.Message, "");
            }
            return returnValue;
        }

        /// <summary>
        /// Reads all rows for a workflow step and folds them into one object. The scalar fields
        /// come from the first row, while NotificationType collects that column from every row, one
        /// entry per row.
        /// </summary>
        public EscalationWorkFlowDetail GetEscalationWorkFlowDetail(long escalationWorkflowID, long escalationWorkflowDetailsID)
        {
            EscalationWorkFlowDetail escalationWorkFlowDetails = null;
            try
            {
                DataTable dtVale = loData.GetEscalationWorkFlowDetails(escalationWorkflowID, escalationWorkflowDetailsID);
                escalationWorkFlowDetails = new EscalationWorkFlowDetail();
                // An empty table yields null, because FirstOrDefault replaces the object created
                // just above.
                escalationWorkFlowDetails = (from item in dtVale.AsEnumerable()
                                             select new EscalationWorkFlowDetail()
                                             {
                                                 ID_PI_UserGroup = item.Field<long?>("ID_PI_UserGroup"),
                                                 EmailId = item.Field<string>("EmailId"),
                                                 ID = item.Field<long>("ID_PI_EscalationWorkFlowDetails"),
                                                 IsRecurrent = item.Field<bool?>("IsReCurrent"),
                                                 EmailTemplates = item.Field<long?>("ID_PI_EmailTemplates"),
                                                 Recipient = item.Field<string>("Recipient"),
                                                 RecipientType = item.Field<string>("RecipientType"),
                                                 NotificationType = (from r in dtVale.AsEnumerable() select r.Field<string>("NotificationType")).ToArray()
                                             }).FirstOrDefault();
            }
            catch (Exception ex)
            {
                Logger.ErrorLog("Function Error in SendEscalationNotificationMail()" + ex.Message, "");
            }
            return escalationWorkFlowDetails;
        }
        /// <summary>
        /// Unlike GetEscalationWorkFlowDetail, this returns one object per row, each with its own
        /// notification type and supervisor level. ImmediateSupervisorLevel is read as a
        /// non-nullable int, so a null in that column throws, and the method returns the empty list
        /// it started with.
        /// </summary>
        public List<EscalationWorkFlowDetail> GetEscalationWorkFlowDetailInspection(long escalationWorkflowID, long escalationWorkflowDetailsID)
        {
            List<EscalationWorkFlowDetail> escalationWorkFlowDetails = new List<EscalationWorkFlowDetail>();
            try
            {
                DataTable dtVale = loData.GetEscalationWorkFlowDetails(escalationWorkflowID, escalationWorkflowDetailsID);
                escalationWorkFlowDetails = dtVale.AsEnumerable().Select(item => new EscalationWorkFlowDetail()
                {
                    ID_PI_UserGroup = item.Field<long?>("ID_PI_UserGroup"),
                    Recipient = item.Field<string>("Recipient"),
                    EmailId = item.Field<string>("EmailId"),
                    ID = item.Field<long>("ID_PI_EscalationWorkFlowDetails"),                    
                    NotificationTypeInspection = item.Field<string>("NotificationType"),
                    RecipientType = item.Field<string>("RecipientType"),
                    ImmediateSupervisorLevel = item.Field<int>("ImmediateSupervisorLevel")
                }).ToList();
            }
            catch (Exception ex)
            {
                Logger.ErrorLog("Function Error in SendEscalationNotificationMail()" + ex.Message, "");
            }
            return escalationWorkFlowDetails;
        }

        /// <summary>
        /// Resolves a template by ID, or, when the ID is 0, by mail-type code and notification
        /// type. The result is a new PI_EmailTemplate built from the entity's fields. When nothing
        /// matches or the lookup fails, the bare object created at the start is returned instead.
        /// </summary>
        public PI_EmailTemplate GetMailTemplate(string emailTemplateCode, string notificationType, long? emailTemplateId = 0)
        {
            PI_EmailTemplate mailTemplate = new PI_EmailTemplate();
            try
            {
                using (pidevEntities pidevEntity = new pidevEntities())
                {
                    // A null ID is not equal to 0, so the code lookup is skipped. No row matches a
                    // null ID, and reading the missing entity then throws into the catch.
                    if (emailTemplateId == 0)
                    {
                        // FirstOrDefault yields 0 when no template joins to a mail type with this
                        // code and notification type, which leads to the fallback object being
                        // returned. With several matches, the row the query returns first is used,
                        // since no order is given.
                        emailTemplateId = (from a in pidevEntity.PI_EmailTemplates
                                           join b in pidevEntity.PI_MailType
                                           on a.ID_PI_MailType equals b.ID
                                           where (b.EmailTemplateCode == emailTemplateCode) && (a.NotificationType == notificationType)
                                           select a.ID).FirstOrDefault();
                    }
                    // The entity is fetched before the zero check. With a non-zero ID that has no
                    // row, it is null, and the property reads below throw into the catch.
                    PI_EmailTemplates emailTemplate = pidevEntity.PI_EmailTemplates.Where(a => a.ID == emailTemplateId).FirstOrDefault();
                    if (emailTemplateId != 0)
                    {
                        // The entity's fields are read into a new PI_EmailTemplate before the
                        // using block disposes the context.
                        mailTemplate = new PI_EmailTemplate()
                        {

                            ID = emailTemplate.ID,

                            LanguageCode = emailTemplate.LanguageCode,

                            Description = emailTemplate.Description,

                            MAIL_MESSAGE = emailTemplate.MAIL_MESSAGE,

                            MAIL_SUBJECT = emailTemplate.MAIL_SUBJECT,

                            PIServiceTypeId_PI_TblMasterServiceType = emailTemplate.PIServiceTypeId_PI_TblMasterServiceType,

                            ServiceTypeId_CH_tblMastserviceType = emailTemplate.ServiceTypeId_CH_tblMastserviceType,

                            FileAttachment = emailTemplate.FileAttachment,

                            NotificationType = emailTemplate.NotificationType,

                            Id_PI_EntityType = emailTemplate.Id_PI_EntityType,

                            ID_PI_MailType = emailTemplate.ID_PI_MailType,

                            ClientID = emailTemplate.ClientID
                        };
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.ErrorLog("Function Error in GetMailTemplate()" + ex.Message, "");
            }
            return mailTemplate;
        }

        /// <summary>
        /// Builds parallel arrays of email IDs, names and user IDs from a user group's members,
        /// plus the allocator or the responsible person when Recipient names that role. Returns an
        /// empty UserItemDetails with its arrays unassigned when nobody is found. Returns null when
        /// anything throws, for example an allocator or responsible ID too large for
        /// Convert.ToInt32.
        /// </summary>
        public UserItemDetails GetUserIds(string Recipient, long ID_PI_UserGroup, long AllocatorID, long ResponsibleID,
                long? TaskID, long? InspectionID, Guid? DocumentID, string EmailId = "")
        {
            try
            {
                DataTable dt = new DataTable();
                List<CH_tblEmployeeBasics> employees = new List<CH_tblEmployeeBasics>();
                // A group ID of 0 or less skips the group lookup, so only the role-based
                // recipients below can be added.
                if (ID_PI_UserGroup > 0)
                {
                    dt = loData.GetUserDetailsDetails(ID_PI_UserGroup, TaskID, InspectionID, DocumentID, 0, 0);
                    if (dt.Rows.Count > 0)
                    {
                        employees = dt.AsEnumerable().Select(item => new CH_tblEmployeeBasics()
                        {
                            EmployeeId = item.Field<int>("EmployeeId"),
                            EmailId = item.Field<string>("EmailId"),
                            EmployeeName = item.Field<string>("EmployeeName")

                        }).ToList();
                    }
                }
                UserItemDetails userItemDetails = new UserItemDetails();
                using (pidevEntities pidev = new pidevEntities())
                {
                    // Recipient must equal the enum member's name exactly, case included. The role
                    // entries added here carry only an ID; their email and name are looked up
                    // below.
                    if (Recipient == Entity.Recipient.Allocator.ToString() && AllocatorID > 0)
                    {
                        employees.Add(new CH_tblEmployeeBasics() { EmployeeId = Convert.ToInt32(AllocatorID) });
                    }
                    if (Recipient == Entity.Recipient.ActionExecutor.ToString() && ResponsibleID > 0)
                    {
                        employees.Add(new CH_tblEmployeeBasics() { EmployeeId = Convert.ToInt32(ResponsibleID) });
                    }
                    if (employees.Count > 0)
                    {
                        employees = employees.Distinct().ToList();
                        // Each array gets one slot more than there are employees, and the last
                        // slot is reserved for the configured EmailId. Example: two employees give
                        // arrays of length 3, with indexes 0 and 1 for the employees and index 2
                        // for the configured address, or left at null and 0 when none is given.
                        string[] emailIds = new string[employees.Count + 1];
                        string[] userNames = new string[employees.Count + 1];
                        int[] userIDs = new int[employees.Count + 1];
                        for (int i = 0; i < employees.Count; i++)
                        {
                            int userId = employees[i].EmployeeId;
                            userIDs[i] = userId;
                            //User may without email
                            if (String.IsNullOrEmpty(employees[i].EmailId))
                            {
                                // Entries without an email, such as the role-based ones holding
                                // only an ID, are completed from the employee table by ID. An
                                // unknown ID leaves both values null.
                                emailIds[i] = pidev.CH_tblEmployeeBasics.Where(a => a.EmployeeId.Equals(userId)).Select(a => a.EmailId).FirstOrDefault();
                                userNames[i] = pidev.CH_tblEmployeeBasics.Where(a => a.EmployeeId.Equals(userId)).Select(a => a.EmployeeName).FirstOrDefault();
                            }
                            else
                            {
                                emailIds[i] = employees[i].EmailId;
                                userNames[i] = employees[i].EmployeeName;
                            }
                        }
                        userItemDetails.emailIDs = emailIds;
                        userItemDetails.userNames = userNames;
                        userItemDetails.UserIds = userIDs;
                        #region show custom name of recipient if recipient has configured for email in workflow declaration
                        if (userItemDetails != null)
                        {
                            int x = userItemDetails.emailIDs.Length;
                            // The configured address is applied only when at least one employee
                            // was found, since this block sits inside the employee-count check.
                            if (!String.IsNullOrEmpty(EmailId))
                            {
                                x--;
                                userItemDetails.emailIDs[x] = EmailId;
                                // Looks up the employee who owns the configured address. When both
                                // a name and a positive ID are found, they fill the last slot;
                                // otherwise the name becomes a generic salutation and the ID there
                                // stays 0.
                                string customRecipent = pidev.CH_tblEmployeeBasics.Where(a => a.EmailId.Equals(EmailId)).Select(a => a.EmployeeName).FirstOrDefault();
                                int userID = pidev.CH_tblEmployeeBasics.Where(a => a.EmailId.Equals(EmailId)).Select(a => a.EmployeeId).FirstOrDefault();
                                if (!String.IsNullOrEmpty(customRecipent) && userID > 0)
                                {
                                    userItemDetails.userNames[x] = customRecipent;
                                    userItemDetails.UserIds[x] = userID;
                                }
                                else
                                {
                                    userItemDetails.userNames[x] = "Sir/Madam";
                                }
                            }
                        }
                        #endregion

                    }
                    // When no employees were found, the object is returned with no arrays filled,
                    // and EmailId is ignored.
                    return userItemDetails;
                }
            }
            catch (Exception ex)
            {
                Logger.ErrorLog("Function Error in GetUserIds()" + ex.Message, "");
            }
            // Reached only after an exception, which has already been logged.
            return null;
        }
    }
}

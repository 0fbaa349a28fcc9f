/*
 * Loads the pending escalation executions through the shared loData and hands each one to the
 * workflow that matches what it carries. A task ID selects the non-conformance task workflow, a
 * document ID selects the document workflow, and a project ID selects the inspection workflow: the
 * recurring one when IsRecurrent is true and the one-off one otherwise. An entry with none of
 * these three selects the summarized workflow. Each workflow resolves recipients from the
 * escalation workflow details and audiences, sends mail through EmailBusiness, and records the
 * outcome on the execution. Exceptions are logged with Logger.ErrorLog and turned into an empty
 * list or a false result rather than passed on to the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PI.Escalation.Data;
using PI.Escalation.Model;
using PI.Entity.HelperMaster;
using System.Data;
using PI.Data;
using System.Data.Entity;
using System.Web;
using CH.Business;
using WELMERIA.Utilities;

namespace PI.EscalationBusiness
{
    public partial class BLEscalationExecutionDetails
    {
        public const string NotificationUnReadStatus = "U";
        public const string InspectionType = "ESCALATION";
        public const string NotificationCode = "ESE";

        /// <summary>
        /// Get All EscalationExecutionData
        /// </summary>
        /// <returns>List of EscalationExecution</returns>
        public List<EscalationExecution> GetAllEscalationExecution()
        {
            // The list starts empty and is replaced only after ToList has mapped every row. If any
            // row fails to convert, the method returns an empty list, never a partial list or
            // null, so callers can loop over the result without a null check.
            List<EscalationExecution> l_EscalationExecution = new List<EscalationExecution>();
            try
            {
                // Each DataRow becomes one EscalationExecution. A null document Guid becomes "",
                // which is why callers test ID_PI_Documents with string.IsNullOrEmpty. A null
                // IsRecurrent becomes false. NotificationDays is read from the DurationValues
                // column. Field<long> and Field<DateTime> on the non-nullable columns throw on
                // DBNull, and the catch below turns that into an empty result.
                l_EscalationExecution = loData.GetAllEscalationExecutionItems()
                       .AsEnumerable()
                       .Select(item => new EscalationExecution
                       {
                           ID = item.Field<long>("ID"),
                           ID_TM_Task = item.Field<Nullable<long>>("ID_TM_Task"),
                           ProjectID_CH_tblProjectBasics = item.Field<Nullable<int>>("ProjectID_CH_tblProjectBasics"),
                           ID_PI_Documents = item.Field<Nullable<Guid>>("ID_PI_Documents") != null ? item.Field<Nullable<Guid>>("ID_PI_Documents").ToString() : "",
                           AlertDate = item.Field<DateTime>("AlertDate"),
                           ID_PI_EscalationWorkFlowDetails = item.Field<Nullable<long>>("ID_PI_EscalationWorkFlowDetails"),
                           IsRecurrent = item.Field<Nullable<bool>>("IsRecurrent") != null ? item.Field<Nullable<bool>>("IsRecurrent") : false,
                           ActionDate = item.Field<Nullable<DateTime>>("ActionDate"),
                           ID_PI_EscalationWorkFlow = item.Field<long>("ID_PI_EscalationWorkFlow"),
                           NotificationCategory = item.Field<string>("NotificationCategory"),
                           NotificationDays = item.Field<string>("DurationValues"),
                           NotificationTime = item.Field<Nullable<TimeSpan>>("NotificationTime"),
                           DurationType = item.Field<string>("DurationType")
                       }).ToList();
            }
            catch (Exception ex)
            {
                // The exception is swallowed, so to a caller a failed query looks the same as
                // having no pending executions.
                Logger.ErrorLog("Function Error in GetEscalationExecution()" + ex.Message);
            }
            return l_EscalationExecution;
        }

        /// <summary>
        /// Returns the first column of the first row from the inspection lookup for this project,
        /// escalation activity and BPM execution, or 0 when no row comes back. The explicit (long)
        /// cast requires that column to hold a boxed long, and there is no try/catch here.
        /// </summary>
        public long isInspectionAlreayExists(int projectID,long EscActivityID,long BPMExecutionId)
        {
            // A new DLADOConnection is created for each call instead of using the shared loData.
            DLADOConnection loInspectionData = new DLADOConnection();
            DataTable dt = new DataTable();
            long id = 0;
            dt = loInspectionData.isInspectionAlreayExists(projectID, EscActivityID, BPMExecutionId);
            if (dt.Rows.Count >= 1)
            {
                if (dt.Rows[0][0].ToString() != "" && dt.Rows[0][0] != null)
                {
                    id = (long)dt.Rows[0][0];
                }
            }
            return id;
        }
        /// <summary>
        /// Execute EscalationExecutionData
        /// </summary>
        /// <returns>bool</returns>
        public bool ExecuteEscalationData()
        {
            // The task, summarized and recurring-inspection branches only ever set this to true.
            // The document and one-off inspection branches assign their result directly, so a
            // later false can overwrite an earlier true, and the returned value reflects the last
            // assignment made.
            bool isSendExecuted = false;
            try
            {
                List<EscalationExecution> l_EscalationExecution = GetAllEscalationExecution();
                // The branches are not exclusive. They run in the order task, summarized,
                // recurring inspection, document, one-off inspection. An entry that has both a
                // project ID and a document ID runs both its inspection branch and the document
                // branch.
                for (int i = 0; i < l_EscalationExecution.Count; i++)
                {   
                    if (l_EscalationExecution[i].ID_TM_Task != null)
                    {
                        // Only positive task IDs are processed. A sent task escalation is then
                        // recorded through UpdateEscalationExecutionInfo, and only an update count
                        // above 0 counts as executed.
                        if (l_EscalationExecution[i].ID_TM_Task > 0 && l_EscalationExecution[i].ID_TM_Task != null)
                        {
                            if (TaskNCEsclationWorkflow(l_EscalationExecution[i]))
                            {
                                if (UpdateEscalationExecutionInfo(l_EscalationExecution[i]) > 0)
                                {
                                    isSendExecuted = true;
                                }
                            }
                        }
                    }
                    // The summarized branch handles entries with no task, no document and no
                    // project, which are rows that summarize many items for one workflow detail.
                    if (l_EscalationExecution[i].ID_TM_Task == null && string.IsNullOrEmpty(l_EscalationExecution[i].ID_PI_Documents))
                    {
                        if (l_EscalationExecution[i].ProjectID_CH_tblProjectBasics == null)
                        {
                            if (SummarizedEsclationWorkflow(l_EscalationExecution[i]))
                            {
                                if (UpdateEscalationExecutionInfo(l_EscalationExecution[i]) > 0)
                                {
                                    isSendExecuted = true;
                                }
                            }
                        }
                    }
                    if (l_EscalationExecution[i].ProjectID_CH_tblProjectBasics != null)
                    {
                        if (l_EscalationExecution[i].ProjectID_CH_tblProjectBasics > 0 && l_EscalationExecution[i].ProjectID_CH_tblProjectBasics != null)
                        {
                            // Recurring project entries are sent on each run while the project
                            // stays Pending, and they are also recorded through
                            // UpdateEscalationExecutionInfo.
                            if (l_EscalationExecution[i].IsRecurrent == true)
                            {
                                if (InspectionEsclationWorkflowOnHours(l_EscalationExecution[i]))
                                {
                                    if (UpdateEscalationExecutionInfo(l_EscalationExecution[i]) > 0)
                                    {
                                        isSendExecuted = true;
                                    }
                                }
                            }
                        }
                    }
                    if (!string.IsNullOrEmpty(l_EscalationExecution[i].ID_PI_Documents))
                    {   
                        // No UpdateEscalationExecutionInfo follows here, because
                        // DocumentEsclationWorkflow stores the mail ID itself through
                        // UpdateEscalationExecution.
                        isSendExecuted = DocumentEsclationWorkflow(l_EscalationExecution[i]);
                    }
                    if (l_EscalationExecution[i].ProjectID_CH_tblProjectBasics != null)
                    {
                        if (l_EscalationExecution[i].ProjectID_CH_tblProjectBasics > 0 && l_EscalationExecution[i].ProjectID_CH_tblProjectBasics != null )
                        {
                            if (l_EscalationExecution[i].IsRecurrent != true)
                            {
                                // Non-recurring project entries go to InspectionEsclationWorkflow,
                                // and its result replaces whatever isSendExecuted held before.
                                isSendExecuted = InspectionEsclationWorkflow(l_EscalationExecution[i]);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception thrown outside the per-workflow catch blocks stops the loop, so the
                // remaining entries are not processed on this run.
                Logger.ErrorLog("Function Error in ExecuteEscalationDatas()" + ex.Message);
            }
            return isSendExecuted;
        }

        /// <summary>
        /// Sends the escalation for one task. It loads the task row, checks through
        /// ChecklistEscalationRequiredForNC that escalation applies, resolves the audiences and
        /// workflow detail, sends, and then stamps the execution. ID_TM_Task and
        /// ID_PI_EscalationWorkFlowDetails must have values. If either is null, .Value throws, and
        /// the error is logged and false is returned.
        /// </summary>
        public bool TaskNCEsclationWorkflow(EscalationExecution escalationExecution)
        {
            bool isSendExecuted = false;
            try
            {
                // The task data is read before the required-check, and only its first row is
                // mapped below.
                DataTable dtVale = loData.GetEscalationExecutionItem(escalationExecution.ID_TM_Task.Value);
                if (loData.ChecklistEscalationRequiredForNC(escalationExecution.ID_PI_EscalationWorkFlowDetails.Value, escalationExecution.ID_TM_Task.Value))
                {
                    EscalationExecutionDetail escalation = dtVale.AsEnumerable().Select(item => new EscalationExecutionDetail
                    {
                        ID_TM_Task = item.Field<long>("ID_TM_Task"),
                        TaskTitle = item.Field<string>("TaskTitle"),
                        DueDate = item.Field<DateTime>("DueDate"),
                        ResponsibleID = item.Field<long>("ID_User_Internal_Owner"),
                        ID_User_External_Owner = item.Field<Nullable<long>>("ID_User_External_Owner"),
                        AllocatorID = item.Field<long>("CreateUserId"),
                        StatusType = item.Field<string>("StatusType"),
                        AgendamentorId_CH_tblAgendamentor = item.Field<int>("AgendamentorId_CH_tblAgendamentor"),
                        ProjectId = item.Field<int>("ProjectId"),
                        ProjectName = item.Field<string>("ProjectName"),
                        ProductID = item.Field<int>("ProductID"),
                        ProductCode = item.Field<string>("ProductCode"),
                        ID_PI_EscalationNCWorkFlow = item.Field<Nullable<long>>("ID_PI_EscalationWorkFlow"),
                        ClientId = item.Field<int>("ClientId"),
                        businessVerticalId = item.Field<long>("businessVerticalId"),
                        EntityId_PI_Entity = item.Field<long>("EntityId_PI_Entity"),
                        TaskCreatedDate = item.Field<DateTime>("TaskCreatedDate")
                    }).FirstOrDefault();
                    if (escalation != null)
                    {
                        // dtVale is reused for the workflow details. Both lookups use the workflow
                        // ID read from the task row, not the execution's own
                        // ID_PI_EscalationWorkFlow.
                        dtVale = loData.GetEscalationWorkFlowDetails(escalation.ID_PI_EscalationNCWorkFlow.Value, escalationExecution.ID_PI_EscalationWorkFlowDetails.Value);
                        DataTable dtEscalationAudiences = loData.GetEscalationWorkFlowDetailsAndAudiences(escalation.ID_PI_EscalationNCWorkFlow.Value, escalationExecution.ID_PI_EscalationWorkFlowDetails.Value);
                        List<EscalationAudience> escalationAudiences = dtEscalationAudiences.AsEnumerable().Select(item => new EscalationAudience
                        {
                            Recipient = item.Field<string>("Recipient"),
                            EmailId = item.Field<string>("EmailId"),
                            UserGroupIDs = item.Field<string>("ID_PI_UserGroup"),
                            RecipientType = item.Field<string>("RecipientType"),
                        }).ToList();
                        // Recipient, email and template come from the first detail row.
                        // NotificationType gathers that column from every row, so three detail
                        // rows give an array of three entries.
                        EscalationWorkFlowDetail escalationWorkFlowDetail = dtVale.AsEnumerable().Select(item => new EscalationWorkFlowDetail
                        {
                            EmailId = item.Field<string>("EmailId"),
                            EmailTemplates = item.Field<Nullable<long>>("ID_PI_EmailTemplates"),
                            Recipient = item.Field<string>("Recipient"),
                            RecipientType = item.Field<string>("RecipientType"),
                            NotificationType = dtVale.AsEnumerable().Select(r => r.Field<string>("NotificationType")).ToArray()
                        }).FirstOrDefault();
                        // When no workflow detail row exists, nothing is sent, but the execution
                        // is still stamped below.
                        if (escalationWorkFlowDetail != null)
                        {
                            isSendExecuted = SendEscalationExecution(escalationWorkFlowDetail, escalationAudiences, escalation);
                        }
                        // The execution is stamped after the send attempt whether or not a mail
                        // went out, and it is left active.
                        escalationExecution.ActionDate = DateTime.Now;
                        escalationExecution.IsUpdate = true;
                        escalationExecution.IsActive = true;
                        loData.UpdateEscalationExecution(escalationExecution);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.ErrorLog("Function Error in TaskNCEsclationWorkflow()" + ex.Message);
            }
            return isSendExecuted;
        }

        /// <summary>
        /// Handles recurring inspection reminders for a project. It reads the project's current
        /// status and first checks that the project is Pending. It then resolves TO and CC
        /// recipients from the audiences, sends one inspection escalation mail using the first
        /// summarized template, and stores the mail ID on the execution for the caller to persist.
        /// </summary>
        public bool InspectionEsclationWorkflowOnHours(EscalationExecution escalationExecution)
        {
            bool isSendExecuted = false;
            try
            {
                DLADOConnection loData1 = new DLADOConnection();

                // A missing project ID is looked up as 0.
                DataTable dtVale = loData1.GetProjectNewStatusByProjectId(escalationExecution.ProjectID_CH_tblProjectBasics.GetValueOrDefault(0));
                CH_tblProjectBasics ProjectDetails = dtVale.AsEnumerable().Select(item => new CH_tblProjectBasics
                {
                    ProjectId = item.Field<int>("ProjectId"),
                    ClientId = item.Field<int>("ClientId"),
                    StatusID_PI_StatusInformation = item.Field<Nullable<int>>("StatusID_PI_StatusInformation"),
                    PIServiceTypeID = item.Field<Nullable<int>>("PIServiceTypeID"),
                    EntityId_PI_Entity = item.Field<Nullable<long>>("EntityId_PI_Entity"),
                    ProjectCode = item.Field<string>("ProjectCode")
                }).FirstOrDefault();
                // Reminders only go out while the project is still Pending. Any other status, or a
                // missing project, deactivates the entry in the else branch and returns false, so
                // it is not picked up again.
                if (ProjectDetails != null && ProjectDetails.StatusID_PI_StatusInformation != null && ProjectDetails.StatusID_PI_StatusInformation == (int)EntityExecutionStatus.Pending)
                {  
                    // Only ProductID, ClientId and the workflow detail ID are filled from this
                    // row. AllocatorID, ResponsibleID and EmailId on escalation are not set by
                    // this mapping but are still passed to GetUserDetails below.
                    DataTable dt_EscalationActivity = loData1.GetEscalationExecutionById(escalationExecution.ID);
                    EscalationExecutionDetail escalation = dt_EscalationActivity.AsEnumerable().Select(item => new EscalationExecutionDetail
                    {
                        ProductID = item.Field<int>("ProductId"),
                        ClientId = item.Field<int>("ClientId"),
                        EscaltionWorkflowDetailID = item.Field<long>("ID_PI_EscalationWorkFlowDetails")
                    }).FirstOrDefault();

                    List<EscalationWorkFlowDetail> escalationAudiences = loData1.GetEscalationWorkFlowDetailsAndAudiences(escalationExecution.ID_PI_EscalationWorkFlow, escalationExecution.ID_PI_EscalationWorkFlowDetails.Value)
                        .AsEnumerable()
                        .Select(item => new EscalationWorkFlowDetail
                        {
                            UserGroupIDs = item.Field<string>("ID_PI_UserGroup"),
                            Recipient = item.Field<string>("Recipient"),
                            EmailId = item.Field<string>("EmailId"),
                            ID = item.Field<long>("ID"),
                            RecipientType = item.Field<string>("RecipientType")
                        }).ToList();
                    // The template is chosen by the detail ID from this execution row. When no
                    // template exists, nothing is sent and the method falls through to return
                    // false.
                    List<EscalationNotificationDetails> notificationTemplate = getNotificationSummerizedTemplate(escalation.EscaltionWorkflowDetailID);
                    if (notificationTemplate.Count > 0)
                    {
                        UserItemDetails userItemDetailsTo = new UserItemDetails();
                        UserItemDetails userItemDetailsCC = new UserItemDetails();
                        string strTo = "";
                        string strCC = "";
                        EmailBusiness loEmailBusiness = new EmailBusiness();
                        // Each matching row adds its addresses to those of the earlier TO or CC
                        // rows.
                        foreach (EscalationWorkFlowDetail item in escalationAudiences) //Execute Foreach Block For Notification Template TO And CC
                        {

                            if (item.RecipientType == "TO")
                            {
                                // AddRecipients merges the users resolved for each TO row into the
                                // running TO set, and the CC rows are merged into the CC set in
                                // the same way.
                                userItemDetailsTo = AddRecipients(userItemDetailsTo, GetUserDetails(item.Recipient, item.UserGroupIDs, escalation.AllocatorID, escalation.ResponsibleID, null, ProjectDetails.ProjectId, null, "", ProjectDetails.EntityId_PI_Entity, ProjectDetails.PIServiceTypeID));//recipent is to field of emails
                            }
                            if (item.RecipientType == "CC")
                            {
                                userItemDetailsCC = AddRecipients(userItemDetailsCC, GetUserDetails(item.Recipient, item.UserGroupIDs, escalation.AllocatorID, escalation.ResponsibleID, null, ProjectDetails.ProjectId, null, escalation.EmailId, ProjectDetails.EntityId_PI_Entity, ProjectDetails.PIServiceTypeID));
                            }
                        }
                        // Duplicates are removed before joining, and TrimEnd drops trailing commas
                        // left by empty entries. For example, ["a@x","a@x",""] becomes ["a@x",""],
                        // which joins to "a@x," and trims to "a@x".
                        if (((userItemDetailsTo.emailIDs != null) && (userItemDetailsTo.emailIDs.Length != 0)))
                        {
                            userItemDetailsTo.emailIDs = userItemDetailsTo.emailIDs.Distinct().ToArray();
                            strTo = string.Join(",", userItemDetailsTo.emailIDs);
                            strTo = strTo.TrimEnd(',');
                        }
                        if (((userItemDetailsCC.emailIDs != null) && (userItemDetailsCC.emailIDs.Length != 0)))
                        {
                            userItemDetailsCC.emailIDs = userItemDetailsCC.emailIDs.Distinct().ToArray();
                            strCC = string.Join(",", userItemDetailsCC.emailIDs);
                            strCC = strCC.TrimEnd(',');
                        }
                        // When no TO address resolves, nothing is sent but the result is still
                        // true, so the caller records the entry through
                        // UpdateEscalationExecutionInfo.
                        if (!string.IsNullOrEmpty(strTo))
                        {
                            string inspectionMailContent = loData1.InspectionEscalationMail(ProjectDetails.ProjectId);
                            // Only the first template is used, and strCC may be empty. A mail ID
                            // above 0 counts as sent.
                            long MailId = loEmailBusiness.SendInspectionEscalationEmail(strTo, strCC, escalation.ClientId, ProjectDetails.ProjectCode, ProjectDetails.PIServiceTypeID.GetValueOrDefault(), inspectionMailContent, notificationTemplate[0].ID_PI_EmailTemplate);
                            if (MailId > 0)
                            {
                                isSendExecuted = true;
                                // The mail ID is kept only on the object. It reaches the database
                                // when the caller passes this object to
                                // UpdateEscalationExecutionInfo.
                                escalationExecution.MAIL_ID_tblMail = MailId;
                            }
                        }
                        else
                        {
                            isSendExecuted = true;
                        }

                        return isSendExecuted;
                    }
                }
                else
                {
                    // A local EscalationADOConnection is used here, shadowing the shared loData
                    // inside this block.
                    EscalationADOConnection loData = new EscalationADOConnection();
                    escalationExecution.ActionDate = DateTime.Now;
                    escalationExecution.ModifiedDate = DateTime.Now;
                    escalationExecution.IsUpdate = true;
                    escalationExecution.IsActive = false;
                    loData.UpdateEscalationExecution(escalationExecution);
                    return false;
                }

            }
            catch (Exception ex)
            {
                Logger.ErrorLog("Function Error in InspectionEsclationWorkflowOnHours()" + ex.Message);
            }
            // Reached when no template was found or when an exception was caught, and in both
            // cases the result is false.
            return isSendExecuted;
        }

        /// <summary>
        /// Sends summary escalations for one execution. The summarized item query can return
        /// several rows, each with its own NotificationFor category. The audience list is loaded
        /// once and shared by every row. Each qualifying row is sent through
        /// ExecuteSummarizedEscalation with the workflow detail ID, or 0 when that ID is null.
        /// </summary>
        public bool SummarizedEsclationWorkflow(EscalationExecution escalationExecution)
        {
            bool isSendExecuted = false;
            try
            {
                DLADOConnection loData = new DLADOConnection();

                DataTable dt_EscalationActivity = loData.GetSummarizedEscalationExecutionItem(escalationExecution.ID);
                List<EscalationExecutionDetail> ListEscalation = dt_EscalationActivity.AsEnumerable()
                    .Select(item => new EscalationExecutionDetail
                    {
                        ProductID = item.Field<int>("ProductId"),
                        NotificationFor = item.Field<string>("NotificationFor"),
                        ClientId = item.Field<int>("ClientId"),
                        IsRecurrent = item.Field<Nullable<bool>>("IsRecurrent"),
                        EscaltionWorkflowDetailID = item.Field<long>("ID_PI_EscalationWorkFlowDetails")
                    }).ToList();

                // ID_PI_EscalationWorkFlowDetails must have a value here, because .Value on null
                // throws and the method then returns false.
                List<EscalationWorkFlowDetail> escalationAudiences = loData.GetEscalationWorkFlowDetailsAndAudiences(escalationExecution.ID_PI_EscalationWorkFlow, escalationExecution.ID_PI_EscalationWorkFlowDetails.Value)
                    .AsEnumerable()
                    .Select(item => new EscalationWorkFlowDetail
                    {
                        UserGroupIDs = item.Field<string>("ID_PI_UserGroup"),
                        Recipient = item.Field<string>("Recipient"),
                        EmailId = item.Field<string>("EmailId"),
                        ID = item.Field<long>("ID"),
                        RecipientType = item.Field<string>("RecipientType")
                    }).ToList();
                foreach (var escalation in ListEscalation)
                {
                    // With no audience rows, nothing is sent for any category and the result stays
                    // false.
                    if (escalationAudiences.Count > 0)
                    {
                        // A summary is sent when notification rules are configured for this
                        // category. Inspection ("INS") rows are sent regardless of those rules, and
                        // once only when rules are configured as well. The result reflects the
                        // last send.
                        if (loData.CheckNotificationRulesConfigured(escalationExecution.ID_PI_EscalationWorkFlowDetails.GetValueOrDefault(0), escalation.NotificationFor))
                        {
                            isSendExecuted = ExecuteSummarizedEscalation(escalationAudiences, escalation, escalationExecution.ID_PI_EscalationWorkFlowDetails.GetValueOrDefault(0));
                        }
                        else if (escalation.NotificationFor == "INS")
                        {
                            isSendExecuted = ExecuteSummarizedEscalation(escalationAudiences, escalation, escalationExecution.ID_PI_EscalationWorkFlowDetails.GetValueOrDefault(0));
                        }                        
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.ErrorLog("Function Error in SummarizedEsclationWorkflow()" + ex.Message);
            }
            return isSendExecuted;
        }

        /// <summary>
        /// Sends the document escalation mails for one execution. The document is looked up by its
        /// Guid and workflow, first in PI_Documents and then in the project documents. For each
        /// notification type with a valid template, the resolved recipients are mailed one at a
        /// time. The method returns true at the first type whose mails yield an ID that is then
        /// saved through UpdateEscalationExecution.
        /// </summary>
        public bool DocumentEsclationWorkflow(EscalationExecution escalationExecution)
        {
            try
            {
                // The Entity Framework context is disposed when the block ends, after all lookups
                // and sends are done.
                using (pidevEntities db = new pidevEntities())
                {
                    // new Guid throws a FormatException when ID_PI_Documents is not a valid Guid,
                    // and the catch below turns that into false.
                    PI_Documents documents = db.PI_Documents.Where(a => a.ID == new Guid(escalationExecution.ID_PI_Documents) && a.ID_PI_EscalationWorkFlow == escalationExecution.ID_PI_EscalationWorkFlow).FirstOrDefault();
                    if (documents == null)
                    {
                        CH_tblProjectDocuments projectDocument = db.CH_tblProjectDocuments.Where(a => a.DocumentID == new Guid(escalationExecution.ID_PI_Documents) && a.ID_PI_EscalationWorkFlow == escalationExecution.ID_PI_EscalationWorkFlow).FirstOrDefault();
                        // When the document is only in the project documents, its fields are
                        // copied into a new PI_Documents. That object is never added to the
                        // context and serves only to carry the values used for the mail.
                        documents = new PI_Documents();
                        documents.Description = projectDocument.Description;
                        documents.Name = projectDocument.Name;
                        documents.FileName = projectDocument.DocumentName;
                        documents.ValidityDate = projectDocument.ValidityDate;
                        documents.AlertEmailTo = projectDocument.AlertEmailTo;
                        documents.CreatorUserId = projectDocument.CreatorUserId;
                    }
                    if (escalationExecution != null && escalationExecution.ID_PI_EscalationWorkFlow > 0)
                    {
                        EscalationWorkFlowDetail workFlowDetail = GetEscalationWorkFlowDetail(escalationExecution.ID_PI_EscalationWorkFlow, escalationExecution.ID_PI_EscalationWorkFlowDetails.Value);
                        if (workFlowDetail != null && documents != null)
                        {
                            // The client ID comes from the workflow itself. FirstOrDefault gives 0
                            // when no workflow row matches.
                            int ClientID = db.PI_EscalationWorkFlow.Where(a => a.ID == escalationExecution.ID_PI_EscalationWorkFlow).Select(a => a.ClientID_CH_tblClientBasic.Value).FirstOrDefault();
                            string NotificationFileMessage = "";
                            // The types are tried in order. The early return means that once a
                            // type's mails are sent and saved, the remaining types are skipped.
                            for (int i = 0; i < workFlowDetail.NotificationType.Length; i++)
                            {
                                // GetMailTemplate receives an empty message string, and only a
                                // template with an ID above 0 is used.
                                CH.Data.PI_EmailTemplate templatesettings = GetMailTemplate(NotificationFileMessage, workFlowDetail.NotificationType[i], workFlowDetail.EmailTemplates);
                                if (templatesettings != null && templatesettings.ID > 0)
                                {
                                    EmailBusiness loEmailBLL = new EmailBusiness();
                                    // The document creator is passed to GetUserIds, so
                                    // CreatorUserId and ID_PI_UserGroup must have values.
                                    UserItemDetails userItemDetails = GetUserIds(workFlowDetail.Recipient, workFlowDetail.ID_PI_UserGroup.Value, documents.CreatorUserId.Value, 0, null, null, new Guid(escalationExecution.ID_PI_Documents), workFlowDetail.EmailId);
                                    int ArrayLength = userItemDetails.emailIDs.Length;
                                    // For a Consultant recipient with an AlertEmailTo value, the
                                    // last array slot is overwritten with that address and the
                                    // greeting "Sir/Madam". For example, with three resolved
                                    // addresses, index 2 is replaced.
                                    if (workFlowDetail.Recipient == Entity.Recipient.Consultant.ToString())
                                    {
                                        if (!string.IsNullOrEmpty(documents.AlertEmailTo))
                                        {
                                            ArrayLength = ArrayLength - 1;
                                        }
                                        if (!string.IsNullOrEmpty(documents.AlertEmailTo))
                                        {
                                            userItemDetails.emailIDs[ArrayLength] = documents.AlertEmailTo;
                                            userItemDetails.userNames[ArrayLength] = "Sir/Madam";
                                            ArrayLength = userItemDetails.emailIDs.Length;
                                        }
                                    }
                                    long MailId = 0;
                                    // Recipients are mailed one at a time, and empty addresses are
                                    // skipped. The highest (latest) mail ID recorded is kept for
                                    // the check below.
                                    for (int j = 0; j < userItemDetails.emailIDs.Count(); j++)
                                    {
                                        if (!string.IsNullOrEmpty(userItemDetails.emailIDs[j]))
                                        {
                                            MailId = Math.Max(MailId, loEmailBLL.SendDocumentEscalationMail(ClientID, documents.Name, documents.Description, documents.FileName, documents.ValidityDate.Value.ToString(), userItemDetails.userNames[j], userItemDetails.emailIDs[j], "", templatesettings));
                                        }
                                    }
                                    // When no mail produced an ID above 0, the loop moves on to
                                    // the next notification type.
                                    if (MailId > 0)
                                    {
                                        escalationExecution.MAIL_ID_tblMail = MailId;
                                        if (UpdateEscalationExecution(escalationExecution) > 0)
                                            return true;
                                    }
                                }
                            }
                        }


                    }
                }                
            }            
            catch (Exception ex)
            {
                Logger.ErrorLog("Function Error in DocumentEsclationWorkflow()" + ex.Message);
            }
            // Reached when nothing was sent and saved, or after a logged exception.
            return false;
        }
    }
    
}

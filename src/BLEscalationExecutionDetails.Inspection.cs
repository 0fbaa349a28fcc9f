/*
 * Sends the escalation notices for one inspection escalation run, as mail to a built-up To and CC
 * list and as saved push notifications. When IsEscalationEnable accepts the project, workflow
 * detail and execution ID, the method reads which notification kinds ("EML", "PSH") the step uses,
 * loads the template data, and gathers the project's task activities and their staff. That
 * gathering is narrowed to one activity when IsEscalationActivityEnable returns a nonzero ID. Each
 * workflow detail row then adds the project creator, the task staff, their supervisors at a set
 * level, or a user group's members to To or CC, and saves pushes for the step's "PSH" row. The
 * mail goes out once after the loop, and the execution row is updated with status 0 when the
 * escalation ran or 1 when it was not enabled.
 */
using CH.Business;
using CH.Data;
using PI.Data;
using PI.Escalation.Data;
using PI.Escalation.Model;
using PI.Entity;
using WELMERIA.Utilities;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Data.SqlClient;
using System.Configuration;
using System.Web;
using System.Globalization;

namespace PI.EscalationBusiness
{
    public partial class BLEscalationExecutionDetails
    {
        /// <summary>
        /// Returns false on every path, including after an exception, so the value does not report
        /// whether anything was sent. The status written through updateEscalationExecution shows
        /// which branch ran, and neither status is written when an exception is caught.
        /// </summary>
        public bool InspectionEsclationWorkflow(EscalationExecution escalationExecution)
        {
            try
            {
                DataTable _dtable = new DataTable();
                var lstEmp = new List<CH_tblEmployeeBasics>();
                EmailBusiness email = new EmailBusiness();
                List<EscalationNotificationDetails> notidetails = new List<EscalationNotificationDetails>();
                List<EscalationTemplateDetail> template = new List<EscalationTemplateDetail>();
                // GetValueOrDefault turns a missing project ID into 0, so every project-filtered
                // query below then looks for project 0.
                int ProjectId = (int)escalationExecution.ProjectID_CH_tblProjectBasics.GetValueOrDefault();
                var lstBPM = new List<PI_BPMActivitiesExecution>();
                var lstBPMS = new List<PI_BPMActivitiesExecution>();
                var lstBPMEmployee = new List<CH_tblEmployeeBasics>();
                // To and CC start as empty strings because the append steps below test for "" to
                // decide whether a separating comma is needed.
                string To = "";
                string CC = "";
                string Link = "";
                // These stay 0 and false unless a notification row carries the matching code. Mail
                // is sent only when isMailEnabled is set, and pushes are saved only when
                // isPushEnabled is set.
                long mailTemplateId = 0;
                long pushTemplateId = 0;
                string creationMailContent = "";
                bool isMailEnabled = false;
                bool isPushEnabled = false;

                Logger.TraceLog("Event Start Email Sending from Inspection ", "");
                // The gate takes the project, the workflow detail and the execution ID. When it
                // fails, nothing is sent and the execution is marked with status 1 in the else
                // branch.
                if (IsEscalationEnable((int)escalationExecution.ProjectID_CH_tblProjectBasics.GetValueOrDefault(), escalationExecution.ID_PI_EscalationWorkFlowDetails.GetValueOrDefault(), escalationExecution.ID))
                {
                    // A BPMActivityID of 0 selects the project-wide queries below, and any other
                    // value restricts staff and push rows to that one activity.
                    long BPMActivityID = 0;
                    int? creatorUSerID = 0;

                    notidetails = getNotificationTemplate(escalationExecution.ID_PI_EscalationWorkFlowDetails.GetValueOrDefault());
                    // When several rows share a code, the last one's template ID wins. For
                    // example, rows EML(5), PSH(7), EML(9) leave mailTemplateId at 9 and
                    // pushTemplateId at 7.
                    for (int notif = 0; notif < notidetails.Count; notif++)
                    {
                        if (notidetails[notif].Notificationcode == "EML")
                        {
                            isMailEnabled = true;
                            mailTemplateId = notidetails[notif].ID_PI_EmailTemplate;
                        }

                        if (notidetails[notif].Notificationcode == "PSH")
                        {
                            isPushEnabled = true;
                            pushTemplateId = notidetails[notif].ID_PI_EmailTemplate;
                        }
                    }
                    // Only the first template entry is read later, for client ID, project code,
                    // names, entity and product values in both mail and push.
                    template = getEscalationTemplateContent(escalationExecution.ProjectID_CH_tblProjectBasics.GetValueOrDefault());
                    _dtable = loData.GetEscalationInspectionExecutionItems(escalationExecution.ProjectID_CH_tblProjectBasics.GetValueOrDefault(), escalationExecution.ID_PI_EscalationWorkFlowDetails.GetValueOrDefault());
                    using (pidevEntities _dbContext = new pidevEntities())
                    {
                        // The project's creator is the recipient used for rows of the User kind,
                        // for both the mail address and the push.
                        creatorUSerID = _dbContext.CH_tblProjectBasics.Where(a => a.ProjectId == ProjectId).Select(a => a.CreatorUserId).FirstOrDefault();
                        BPMActivityID = IsEscalationActivityEnable(escalationExecution.ID);
                        if (BPMActivityID != 0)
                        {
                            // lstBPMEmployee holds distinct employees on non-deleted task rows
                            // ("T") of this one activity. Active is not required here, unlike
                            // lstBPM. This list feeds the Manager and Supervisor mail addresses.
                            lstBPMEmployee = (from a in _dbContext.PI_BPMActivitiesExecution
                                              join b in _dbContext.CH_tblEmployeeBasics on a.EmployeeId_CH_tblEmployeeBasics equals b.EmployeeId
                                              where a.Type == "T" && a.ProjectId_CH_tblProjectBasics == ProjectId && a.IsDeleted == false && a.ID == BPMActivityID
                                              select b).Distinct().ToList();

                            // lstBPM keeps one entry per active activity row, not per employee.
                            // The Manager and Supervisor pushes below save one push per row, so an
                            // employee on two rows gets two pushes.
                            lstBPM = _dbContext.PI_BPMActivitiesExecution.Where(a => a.ProjectId_CH_tblProjectBasics == ProjectId && a.Type == "T" && a.IsDeleted == false && a.Active == true && a.ID == BPMActivityID && a.EmployeeId_CH_tblEmployeeBasics != null).ToList();

                            // lstBPMS ignores BPMActivityID and the employee column, and is the
                            // same query in both branches. Only its first row is read: for the
                            // agendamentor ID of every push and for the activity IDs of User and
                            // group pushes.
                            lstBPMS = _dbContext.PI_BPMActivitiesExecution.Where(a => a.ProjectId_CH_tblProjectBasics == ProjectId && a.Type == "T" && a.IsDeleted == false && a.Active == true).ToList();

                        }
                        else
                        {
                            // The same join as the one-activity branch without the ID filter, so
                            // every employee on any non-deleted task row of the project is
                            // collected once.
                            lstBPMEmployee = (from a in _dbContext.PI_BPMActivitiesExecution
                                              join b in _dbContext.CH_tblEmployeeBasics on a.EmployeeId_CH_tblEmployeeBasics equals b.EmployeeId
                                              where a.Type == "T" && a.ProjectId_CH_tblProjectBasics == ProjectId && a.IsDeleted == false
                                              select b).Distinct().ToList();

                            // In both branches, rows without an employee are dropped. The push
                            // loops below read EmployeeId_CH_tblEmployeeBasics.Value on these rows.
                            lstBPM = _dbContext.PI_BPMActivitiesExecution.Where(a => a.ProjectId_CH_tblProjectBasics == ProjectId && a.Type == "T" && a.IsDeleted == false && a.Active == true && a.EmployeeId_CH_tblEmployeeBasics != null).ToList();

                            // The same project-wide active task rows as in the other branch; the
                            // Count check before the push block needs at least one row here.
                            lstBPMS = _dbContext.PI_BPMActivitiesExecution.Where(a => a.ProjectId_CH_tblProjectBasics == ProjectId && a.Type == "T" && a.IsDeleted == false && a.Active == true).ToList();

                        }
                    }

                    long EscId = escalationExecution.ID_PI_EscalationWorkFlow;
                    // Each workflow detail row names one recipient kind and says whether it goes
                    // to TO or CC. The rows are handled in list order, and later rows add to
                    // what earlier rows put in To and CC.
                    List<EscalationWorkFlowDetail> lstwork = GetEscalationWorkFlowDetailInspection(EscId, escalationExecution.ID_PI_EscalationWorkFlowDetails.Value);
                    for (int i = 0; i < lstwork.Count; i++)
                    {
                        // Each workflow row opens its own context, and the queries inside read the
                        // project and employee data again for that row.
                        using (pidevEntities _dbContext = new pidevEntities())
                        {
                            int EmployeeId;
                            string EmployeeMail = "";
                            string UserMail = "";

                            // AuditRedirectGUID is read again for every row, but it depends only
                            // on ProjectId, so each pass gives the same Link.
                            Guid? AuditGuid = _dbContext.CH_tblProjectBasics.Where(a => a.ProjectId == ProjectId).Select(a => a.AuditRedirectGUID).FirstOrDefault();
                            // No separator is added between the WEBUrl setting and "Login", so the
                            // setting must end in one. A null GUID or setting concatenates as an
                            // empty string.
                            Link = System.Configuration.ConfigurationManager.AppSettings["WEBUrl"] + "Login?UniqueId=" + AuditGuid;
                            if (lstwork != null)
                            {
                                // creationMailContent is fetched again on every pass, and only the
                                // last value reaches the mail.
                                creationMailContent = loData.BPMCreationMail(ProjectId);
                                // The row's Recipient string must match the enum member's name
                                // exactly, since the comparison is ordinal on ToString().
                                if (lstwork[i].Recipient == Recipient.User.ToString())
                                {
                                    // The creator's address is added to UserMail with a leading
                                    // comma when the field it goes to, To or CC, is already
                                    // non-empty. UserMail is then appended to that field.
                                    if (lstwork[i].RecipientType == "TO" && To == "")
                                    {
                                        UserMail += _dbContext.CH_tblEmployeeBasics.Where(a => a.EmployeeId == creatorUSerID).Select(a => a.EmailId).FirstOrDefault();
                                    }
                                    else if (lstwork[i].RecipientType == "CC" && CC == "")
                                    {
                                        UserMail += _dbContext.CH_tblEmployeeBasics.Where(a => a.EmployeeId == creatorUSerID).Select(a => a.EmailId).FirstOrDefault();
                                    }
                                    else
                                    {
                                        // Example: To is "a@x" and the row is TO, so UserMail
                                        // becomes ",c@x" and To becomes "a@x,c@x". A row whose
                                        // RecipientType is neither TO nor CC also lands here, but
                                        // its UserMail is not appended to either field.
                                        UserMail += "," + _dbContext.CH_tblEmployeeBasics.Where(a => a.EmployeeId == creatorUSerID).Select(a => a.EmailId).FirstOrDefault();
                                    }

                                    // UserMail is declared inside the loop, so each row starts it
                                    // empty and only that row's creator address is appended.
                                    if (lstwork[i].RecipientType == "TO")
                                    {
                                        To = To + UserMail;
                                    }
                                    else if (lstwork[i].RecipientType == "CC")
                                    {
                                        CC = CC + UserMail;

                                    }
                                }

                                // Rows of the Manager kind mail every employee in lstBPMEmployee
                                // directly. No manager lookup happens here; the task staff
                                // themselves are the recipients.
                                if (lstwork[i].Recipient == Recipient.Manager.ToString())
                                {
                                    if (lstBPMEmployee.Count > 0)
                                    {
                                        for (int b = 0; b < lstBPMEmployee.Count; b++)
                                        {
                                            EmployeeId = lstBPMEmployee[b].EmployeeId;
                                            // The address is read again by ID in a separate
                                            // context rather than taken from the employee already
                                            // in the list.
                                            EmployeeMail = "";

                                            using (pidevEntities _db = new pidevEntities())
                                            {
                                                EmployeeMail = _db.CH_tblEmployeeBasics.Where(a => a.EmployeeId == EmployeeId).Select(a => a.EmailId).FirstOrDefault();
                                            }
                                            // Each staff address is added to To or CC after what
                                            // earlier rows and recipient kinds put there.
                                            if (lstwork[i].RecipientType == "TO")
                                            {
                                                // A null address can leave To null or put an empty
                                                // entry after a comma. The split, empty filter and
                                                // null fallback before sending remove both.
                                                if (To == "")
                                                {
                                                    To = EmployeeMail;
                                                }
                                                else
                                                {
                                                    To = To + "," + EmployeeMail;
                                                }
                                            }
                                            else if (lstwork[i].RecipientType == "CC")
                                            {
                                                if (CC == "")
                                                {
                                                    CC = EmployeeMail;
                                                }
                                                else
                                                {
                                                    CC = CC + "," + EmployeeMail;
                                                }
                                            }
                                        }
                                    }
                                }

                                // Rows of the Supervisor kind replace each task staff member with
                                // the supervisor found ImmediateSupervisorLevel steps up the
                                // mapping, then mail that person.
                                if (lstwork[i].Recipient == Recipient.Supervisor.ToString())
                                {
                                    if (lstBPMEmployee.Count > 0)
                                    {
                                        for (int b = 0; b < lstBPMEmployee.Count; b++)
                                        {
                                            EmployeeId = lstBPMEmployee[b].EmployeeId;
                                            EmployeeMail = "";

                                            using (pidevEntities _db = new pidevEntities())
                                            {
                                                // Each pass moves one step up. With level 2,
                                                // employee 10 mapped to 20 and 20 mapped to 30 ends
                                                // at 30. A level of 0 or less skips the loop and
                                                // mails the staff member. An unmapped step yields 0,
                                                // and the address query then searches for employee
                                                // 0.
                                                for (int e = 1; e <= lstwork[i].ImmediateSupervisorLevel; e++)
                                                {
                                                    EmployeeId = _db.PI_SUPERVISORMAPPING.Where(a => a.EmployeeId_CH_tblEmployeeBasics == EmployeeId).Select(a => a.ImmediateSupervisorID).FirstOrDefault();
                                                }
                                                EmployeeMail = _db.CH_tblEmployeeBasics.Where(a => a.EmployeeId == EmployeeId).Select(a => a.EmailId).FirstOrDefault();
                                            }

                                            if (lstwork[i].RecipientType == "TO")
                                            {
                                                if (To == "")
                                                {
                                                    To = EmployeeMail;
                                                }
                                                else
                                                {
                                                    To = To + "," + EmployeeMail;
                                                }
                                            }
                                            else if (lstwork[i].RecipientType == "CC")
                                            {
                                                if (CC == "")
                                                {
                                                    CC = EmployeeMail;
                                                }
                                                else
                                                {
                                                    CC = CC + "," + EmployeeMail;
                                                }
                                            }

                                        }
                                    }
                                }
                                // The user group check is separate from the Recipient checks, so a
                                // row that names a kind and a group adds both sets of addresses.
                                if (lstwork[i].ID_PI_UserGroup != null)
                                {
                                    if (lstwork[i].ID_PI_UserGroup != null && lstwork[i].ID_PI_UserGroup > 0)
                                    {
                                        long Usergroup = Convert.ToInt64(lstwork[i].ID_PI_UserGroup);
                                        // The group's members are read for this project. Only the
                                        // EmployeeId column is used afterwards; each address is
                                        // read again from CH_tblEmployeeBasics.
                                        _dtable = loData.GetUserDetailsDetails(Usergroup, null, escalationExecution.ProjectID_CH_tblProjectBasics.GetValueOrDefault(), null, null, null);
                                        // When the group returns no rows, lstEmp is empty.
                                        lstEmp = new List<CH_tblEmployeeBasics>();
                                        if (_dtable.Rows.Count > 0)
                                        {
                                            // The row fields are copied into CH_tblEmployeeBasics
                                            // objects only to give the loop below a list to walk;
                                            // these objects are not saved.
                                            lstEmp = _dtable.AsEnumerable().Select(item => new CH_tblEmployeeBasics
                                            {
                                                EmployeeId = item.Field<int>("EmployeeId"),
                                                EmailId = item.Field<string>("EmailId"),
                                                EmployeeName = item.Field<string>("EmployeeName")
                                            }).ToList();
                                        }
                                        // Each member's address is appended in the group's row
                                        // order, after the addresses earlier rows and recipient
                                        // kinds added.
                                        for (int b = 0; b < lstEmp.Count; b++)
                                        {
                                            EmployeeId = lstEmp[b].EmployeeId;
                                            EmployeeMail = "";

                                            using (pidevEntities _db = new pidevEntities())
                                            {
                                                EmployeeMail = _db.CH_tblEmployeeBasics.Where(a => a.EmployeeId == EmployeeId).Select(a => a.EmailId).FirstOrDefault();
                                            }

                                            if (lstwork[i].RecipientType == "TO")
                                            {
                                                if (To == "")
                                                {
                                                    To = EmployeeMail;
                                                }
                                                else
                                                {
                                                    To = To + "," + EmployeeMail;
                                                }
                                            }
                                            else if (lstwork[i].RecipientType == "CC")
                                            {
                                                if (CC == "")
                                                {
                                                    CC = EmployeeMail;
                                                }
                                                else
                                                {
                                                    CC = CC + "," + EmployeeMail;
                                                }
                                            }
                                        }
                                    }
                                }
                            }

                        }

                        // Pushes are sent inside the recipient loop, once for the step's "PSH" row,
                        // and only for that row's recipient kind. They need an active activity of
                        // the project (lstBPMS[0]); without one no push is sent.
                        if (isPushEnabled && lstBPMS.Count > 0 && lstwork[i].NotificationTypeInspection == "PSH")
                        {
                            using (pidevEntities _dbContext = new pidevEntities())
                            {
                                if (lstwork != null)
                                {
                                    // The push date is the earliest StartDate among active task
                                    // rows, taken from the one activity when BPMActivityID is set
                                    // and from the whole project otherwise. Deleted rows are not
                                    // excluded here.
                                    string activityStartDate = "";
                                    if (BPMActivityID != 0)
                                    {
                                        // Min over StartDate is null if no active activity matches,
                                        // and the date is then left empty. The format "dd/M/yyyy"
                                        // pads the day but not the month, so day 5 of month 3
                                        // prints as "05/3/" followed by the four-digit year.
                                        activityStartDate = _dbContext.PI_BPMActivitiesExecution.Where(a => a.ProjectId_CH_tblProjectBasics == ProjectId && a.Type == "T" && a.Active == true && a.ID == BPMActivityID).Select(a => (DateTime?)a.StartDate).Min()?.ToString("dd/M/yyyy", CultureInfo.InvariantCulture);
                                    }
                                    else
                                    {
                                        activityStartDate = _dbContext.PI_BPMActivitiesExecution.Where(a => a.ProjectId_CH_tblProjectBasics == ProjectId && a.Type == "T" && a.Active == true).Select(a => (DateTime?)a.StartDate).Min()?.ToString("dd/M/yyyy", CultureInfo.InvariantCulture);
                                    }

                                    // FirstOrDefault yields 0 when the client has no business
                                    // vertical, and that 0 is then saved with each push.
                                    var clientId = template[0].clientId;
                                    long businessVerticalId = _dbContext.BUSINESSVERTICALS.Where(a => a.ID_CLIENTBASIC == clientId).Select(a => a.ID).FirstOrDefault();
                                    // The notification content is created once per workflow row.
                                    // notificationContent is passed on to each push below.
                                    string[] notificationContent = email.SendEscalationNotification(template[0].clientId, template[0].ProjectCode, template[0].AgendamentorId, 0, "", template[0].ChecklistName, activityStartDate, template[0].EstablishmentName, template[0].EntityName, pushTemplateId);

                                    if (lstwork[i].Recipient == Recipient.Manager.ToString())
                                    {
                                        // One push per active row, carrying that row's employee
                                        // and its own definition and activity IDs.
                                        for (int x = 0; x < lstBPM.Count; x++)
                                        {
                                            // Manager and Supervisor pushes are skipped when the
                                            // first content entry is null. The User and group
                                            // pushes further down save without this check.
                                            if (notificationContent[0] != null)
                                                BLPushNotification.SavePushNotification(notificationContent, businessVerticalId, lstBPMS[0].AgendamentorId_CH_tblagendamentor, template[0].EntityID, ProjectId, lstBPM[x].EmployeeId_CH_tblEmployeeBasics.Value, template[0].ProductId, "INS", NotificationUnReadStatus, lstBPM[x].ID_PI_BPMDefinitionActivites, lstBPM[x].ID, "INSCRE");
                                        }

                                    }
                                    if (lstwork[i].Recipient == Recipient.Supervisor.ToString())
                                    {
                                        for (int n = 0; n < lstBPM.Count; n++)
                                        {
                                            // The push climbs the supervisor chain to the level
                                            // that receives the mail. An unmapped employee gets 0.
                                            int supervisorId = lstBPM[n].EmployeeId_CH_tblEmployeeBasics.Value;
                                            // The same climb as in the supervisor mail step, but
                                            // it starts from the lstBPM row's employee, and here
                                            // the result is a push recipient ID rather than an
                                            // address.
                                            for (int e = 1; e <= lstwork[i].ImmediateSupervisorLevel; e++)
                                            {
                                                supervisorId = _dbContext.PI_SUPERVISORMAPPING.Where(a => a.EmployeeId_CH_tblEmployeeBasics == supervisorId).Select(a => a.ImmediateSupervisorID).FirstOrDefault();
                                            }

                                            if (notificationContent[0] != null)
                                                BLPushNotification.SavePushNotification(notificationContent, businessVerticalId, lstBPMS[0].AgendamentorId_CH_tblagendamentor, template[0].EntityID, ProjectId, supervisorId, template[0].ProductId, "INS", NotificationUnReadStatus, lstBPM[n].ID_PI_BPMDefinitionActivites, lstBPM[n].ID, "INSCRE");
                                        }
                                    }

                                    if (lstwork[i].Recipient == Recipient.User.ToString())
                                    {
                                        // The creator gets a single push tied to the first active
                                        // task row's definition and activity IDs, with its
                                        // agendamentor ID.
                                        BLPushNotification.SavePushNotification(notificationContent, businessVerticalId, lstBPMS[0].AgendamentorId_CH_tblagendamentor, template[0].EntityID, ProjectId, creatorUSerID.Value, template[0].ProductId, "INS", NotificationUnReadStatus, lstBPMS[0].ID_PI_BPMDefinitionActivites, lstBPMS[0].ID, "INSCRE");
                                    }
                                    if (lstwork[i].ID_PI_UserGroup != null)
                                    {
                                        if (lstwork[i].ID_PI_UserGroup != null && lstwork[i].ID_PI_UserGroup > 0)
                                        {
                                            long Usergroup = Convert.ToInt64(lstwork[i].ID_PI_UserGroup);
                                            // The group's members are queried again for the push.
                                            // The same rule applies as before: an empty result
                                            // leaves lstEmp empty.
                                            _dtable = loData.GetUserDetailsDetails(Usergroup, null, escalationExecution.ProjectID_CH_tblProjectBasics.GetValueOrDefault(), null, null, null);
                                            lstEmp = new List<CH_tblEmployeeBasics>();
                                            if (_dtable.Rows.Count > 0)
                                            {
                                                lstEmp = _dtable.AsEnumerable().Select(item => new CH_tblEmployeeBasics
                                                {
                                                    EmployeeId = item.Field<int>("EmployeeId"),
                                                    EmailId = item.Field<string>("EmailId"),
                                                    EmployeeName = item.Field<string>("EmployeeName")
                                                }).ToList();
                                            }
                                            // Each group member gets one push, all tied to the
                                            // first active task row, in the same way as the
                                            // creator's push.
                                            for (int b = 0; b < lstEmp.Count; b++)
                                            {
                                                BLPushNotification.SavePushNotification(notificationContent, businessVerticalId, lstBPMS[0].AgendamentorId_CH_tblagendamentor, template[0].EntityID, ProjectId, lstEmp[b].EmployeeId, template[0].ProductId, "INS", NotificationUnReadStatus, lstBPMS[0].ID_PI_BPMDefinitionActivites, lstBPMS[0].ID, "INSCRE");
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    
                    // Mail is sent once for the whole step, after every workflow row has added its
                    // addresses. It uses the last creationMailContent and Link set in the loop and
                    // the first template entry.
                    if (isMailEnabled)
                    {
                        // The configured escalation addresses are added to CC. Rows repeat for
                        // each notification type, so each address is kept once and empty
                        // entries are dropped.
                        To = string.Join(",", (To ?? "").Split(',').Where(a => a != "").Distinct());
                        // The configured addresses come after the collected CC entries. For
                        // example, CC "a@x" plus configured "a@x,c@x" gives "a@x,c@x". An address
                        // in both To and CC stays in both.
                        CC = string.Join(",", (CC + "," + getEscalationEmailID(escalationExecution.ID_PI_EscalationWorkFlowDetails.GetValueOrDefault())).Split(',').Where(a => a != "").Distinct());
                        Logger.TraceLog("Event Email Sending from Inspection", "");
                        // The ID returned by SendEscalationMail is stored on the execution object
                        // and then written by the update below. When mail is disabled, the
                        // incoming MAIL_ID_tblMail is written as it was.
                        escalationExecution.MAIL_ID_tblMail = email.SendEscalationMail(To, CC, template[0].clientId, ProjectId, template[0].ProjectCode, 0, 0, "", creationMailContent, template[0].ProductName, "", template[0].EstablishmentName, template[0].EntityName, Link, mailTemplateId);
                        
                    }

                    // Status 0 is written after the rows are handled and any mail is sent, whether
                    // or not any recipient was found.
                    loData.updateEscalationExecution(escalationExecution.ID, 0, escalationExecution.MAIL_ID_tblMail);
                }
                else
                {
                    // Status 1 marks an execution whose escalation was not enabled, and it keeps
                    // the mail ID the execution already had.
                    loData.updateEscalationExecution(escalationExecution.ID, 1, escalationExecution.MAIL_ID_tblMail);
                }
            }
            catch (Exception ex)
            {
                // Only the exception message is logged. Any pushes saved or mail sent before the
                // failure remain, and the execution row is left without a new status.
                Logger.ErrorLog("Function Error in InspectionEsclationWorkflow()" + ex.Message, "");
            }
            return false;
        }
    }
}

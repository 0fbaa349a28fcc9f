/*
 * Checks whether escalation is switched on for a project, activity or workflow step, and maps
 * notification-template and report-context rows into model lists. It also sends escalation notices
 * by e-mail, push or SMS. SendEscalationExecution walks a step's notification types and passes
 * e-mail to SendEscalationNotificationMail. That method merges TO and CC audiences through
 * GetUserDetails and AddRecipients and makes one call to the e-mail business class.
 * ExecuteSummarizedEscalation sends summarized mails per recipient pair or per entity, each with a
 * PDF built by ViewSummarizedReport from data-layer HTML and saved in a temp folder. The sending
 * methods catch exceptions, log them and return false or the result gathered so far, while
 * ViewSummarizedReport rethrows to its callers.
 */
using PI.Data;
using PI.Escalation.Data;
using PI.Escalation.Model;
using WELMERIA.Utilities;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.IO;
using System.Linq;
using System.ServiceModel.Web;
using System.Web;
using TheArtOfDev.HtmlRenderer.PdfSharp;

namespace PI.EscalationBusiness
{
    public partial class BLEscalationExecutionDetails
    {
        /// <summary>
        /// Check if Escalation is Enable for the reponsible person according to work flow
        /// </summary>
        public bool IsEscalationEnable(int projectId, long ActivityID, long EsaclationId)
        {
            DLADOConnection loDl = new DLADOConnection();
            DataTable loDTEscalationStatusContainer = loDl.GetEnableEscalation(projectId, ActivityID, EsaclationId);
            // Any returned row counts as enabled, whatever it holds, and zero rows means disabled.
            // A query that returns one row of any values gives true.
            if (loDTEscalationStatusContainer.Rows.Count >= 1)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Check if activity escalation is enable or not.
        /// </summary>
        public long IsEscalationActivityEnable(long EscActivityID)
        {
            DLADOConnection loDl = new DLADOConnection();
            long lReturn = 0;
            // Returns the first cell of the first row as a long, or 0 when there are no rows or
            // the cell's text is empty. A database NULL reads as empty text through ToString and
            // also gives 0.
            DataTable loDTEscalationStatusContainer = loDl.GetEnableActivityEscalation(EscActivityID);
            if (loDTEscalationStatusContainer.Rows.Count >= 1 && loDTEscalationStatusContainer.Rows[0][0].ToString() != "" && loDTEscalationStatusContainer.Rows[0][0] != null)
            {
                // The unboxing cast needs the column to hold an Int64. Any other numeric type
                // throws InvalidCastException, and nothing here catches it.
                lReturn = (long)loDTEscalationStatusContainer.Rows[0][0];
            }

            return lReturn;
        }
        /// <summary>
        /// Reads the first cell of the activity's lookup as the escalation e-mail ID. No rows, an
        /// empty value or a database NULL leave the empty string. The direct string cast throws if
        /// the column is not text.
        /// </summary>
        public string getEscalationEmailID(long ACtivityId)
        {
            DLADOConnection loDl = new DLADOConnection();
            DataTable loDTgetEscalationEmailID = loDl.getEscalationEmailID(ACtivityId);
            string EmailId = "";
            if (loDTgetEscalationEmailID.Rows.Count >= 1 && loDTgetEscalationEmailID.Rows[0][0].ToString() != "" && loDTgetEscalationEmailID.Rows[0][0] != null)
            {
                EmailId = (string)loDTgetEscalationEmailID.Rows[0][0];
            }

            return EmailId;

        }
        /// <summary>
        /// Check  if task Escalation is enable or not for a respective Activity.
        /// </summary>
        public bool IsActivityEscalationEnable(long ActivityID)
        {
            DLADOConnection loDl = new DLADOConnection();
            DataTable loDTEscalationStatusContainer = loDl.IsActivityEscalationEnable(ActivityID);
            // Like IsEscalationEnable, this needs only a row to exist; the row's contents are
            // never read.
            if (loDTEscalationStatusContainer.Rows.Count >= 1)
            {
                return true;
            }

            return false;
        }
        /// <summary>
        /// Get the Notification Details like Email,SMS or Notification according to the Work Flow Id
        /// </summary>
        public List<EscalationNotificationDetails> getNotificationTemplate(long EscID)
        {
            // Maps every row of the step's template query to a notification code and template ID,
            // in query order and keeping duplicates. Field<long> throws if the template ID column
            // is NULL or is not an Int64, while a NULL type code maps to null.
            List<EscalationNotificationDetails> ltemplatelist = loData.GetEscalationNotificationTemplate(EscID).AsEnumerable().Select(item =>
                             new EscalationNotificationDetails
                             {
                                 Notificationcode = item.Field<string>("NotificationType"),
                                 ID_PI_EmailTemplate = item.Field<long>("ID_PI_EmailTemplates"),

                             }).ToList<EscalationNotificationDetails>();



            return ltemplatelist;
        }

        public List<EscalationNotificationDetails> getNotificationSummerizedTemplate(long EscID)
        {
            // Uses the same mapping as getNotificationTemplate but keeps only rows whose type is
            // exactly "EML". The comparison is case-sensitive, so "eml" is dropped.
            // ExecuteSummarizedEscalation reads only the first entry of this list.
            List<EscalationNotificationDetails> ltemplatelist = loData.GetEscalationNotificationTemplate(EscID).AsEnumerable().Where(item=> item.Field<string>("NotificationType")=="EML").Select(item =>
                             new EscalationNotificationDetails
                             {
                                 Notificationcode = item.Field<string>("NotificationType"),
                                 ID_PI_EmailTemplate = item.Field<long>("ID_PI_EmailTemplates"),

                             }).ToList<EscalationNotificationDetails>();



            return ltemplatelist;
        }

        public List<EscalationTemplateDetail> getEscalationTemplateContent(long ProjectId)
        {
            // ProjectId is narrowed to int for the query. Each row becomes one template-context
            // record. The Field<int> and Field<long> reads throw on NULL or on another numeric
            // type, while the string fields accept NULL.
            List<EscalationTemplateDetail> ltemplatelist = loData.getEscalationTemplateContent((int)ProjectId).AsEnumerable().Select(item =>
                             new EscalationTemplateDetail
                             {
                                 ProjectCode = item.Field<string>("ProjectCode"),
                                 EntityID = item.Field<long>("EntityID"),
                                 ProductId = item.Field<int>("ProductId"),
                                 ProductName = item.Field<string>("ProductName"),
                                 ChecklistName = item.Field<string>("ChecklistName"),
                                 AgendamentorId = item.Field<int>("AgendamentorId"),
                                 clientId = item.Field<int>("ClientId"),
                                 ChecklistId = item.Field<int>("ChecklistId"),
                                 EntityName = item.Field<string>("EntityName")

                             }).ToList<EscalationTemplateDetail>();



            return ltemplatelist;
        }

        /// <summary>
        /// Send the respective Execution mail, sms or notification
        /// </summary>
        public bool SendEscalationExecution(EscalationWorkFlowDetail escalationWorkFlowDetail, List<EscalationAudience> lstEscalationAudiences, EscalationExecutionDetail escalationExecutionDetail)
        {
            // Starts false and is only OR-ed with each sender's result. One success makes the
            // whole call true even if the others fail.
            bool IsmailSend = false;

            try
            {
                // A null workflow step sends nothing and returns false.
                if (escalationWorkFlowDetail != null)
                {
                    var lstnotificationType = escalationWorkFlowDetail.NotificationType;
                    string NCcontent = "";
                    bool IsNCSent = false;
                    bool IstaskSent = false;

                    // The result is true when any notification type went out.
                    //Mail Section
                    foreach (var notificationType in lstnotificationType)
                    {
                        // IsNCSent makes repeated "EML" entries in the type list send the mail
                        // only once. The flag is set after the first entry whatever that send
                        // returned, so a failed first send is not retried.
                        if (notificationType == "EML")
                        {
                            if (!IsNCSent)
                            {
                                // The NC content for the task is loaded just before the first
                                // e-mail and passed on for the mail body.
                                NCcontent = loData.NCEmailcontent(escalationExecutionDetail.ID_TM_Task);
                                IsmailSend |= SendEscalationNotificationMail(escalationWorkFlowDetail, lstEscalationAudiences, escalationExecutionDetail, NCcontent);
                            }
                            IsNCSent = true;
                        }
                        else if (notificationType == "PSH")//Push Notification Section
                        {
                            // IstaskSent limits push notifications to one per call in the same
                            // way, even if "PSH" appears several times.
                            if (!IstaskSent)
                            {
                                IsmailSend |= SendEscalationNotification(escalationWorkFlowDetail, lstEscalationAudiences, escalationExecutionDetail);
                            }

                            IstaskSent = true;
                        }
                        else //SMS Section
                        {
                            // Every type other than EML or PSH lands here, once per occurrence,
                            // with no flag. SendEscalationSMS takes no step, audience or task
                            // data.
                            IsmailSend |= SendEscalationSMS();
                        }

                    }
                }

            }
            catch (Exception ex)
            {

                // An exception stops the loop. Results already OR-ed in are kept and returned.
                Logger.ErrorLog("Function Error in SendEscalationExecution()" + ex.Message, ""); 
            }
            return IsmailSend;
        }

        /// <summary>
        /// Sends summarized escalation e-mails for an activity. Without GroupBy it gathers TO and
        /// CC users from the user groups of every workflow entry. Then, for each TO user, it sends
        /// one mail per CC user with whom that user shares entity IDs, plus one TO-only mail for
        /// the IDs left over. With GroupBy it sends one mail per entity linked to the product,
        /// through SendSummarizedEscalationMail.
        /// </summary>
        public bool ExecuteSummarizedEscalation(List<EscalationWorkFlowDetail> lstEscalationWorkFlowDetail, EscalationExecutionDetail escalationExecutionDetail, long activityID)
        {

            bool IsmailSend = false;

            try
            {
                CH.Business.EmailBusiness loBusiness = new CH.Business.EmailBusiness();


                // Only the step's EML templates are fetched, and only the first one's template ID
                // is used. An empty list skips all sending and returns false.
                List<EscalationNotificationDetails> eNotificationDetails = getNotificationSummerizedTemplate(escalationExecutionDetail.EscaltionWorkflowDetailID);

                if (eNotificationDetails.Count > 0)
                {
                    var emailTemplate = GetMailTemplate("", "EML", eNotificationDetails[0].ID_PI_EmailTemplate);
                    Logger.TraceLog("Event GetMailTemplate(); function Execution Over ", "");
                    List<CH_tblEmployeeBasics> lstTOUser = new List<CH_tblEmployeeBasics>();
                    List<CH_tblEmployeeBasics> lstCCUser = new List<CH_tblEmployeeBasics>();

                    // The context is used only to read e-mail addresses and entity-product rows,
                    // and is disposed after either branch ends.
                    using (pidevEntities loDbContext = new pidevEntities())
                    {
                        // A null GroupBy counts as false and takes the per-user path.
                        if (!escalationExecutionDetail.GroupBy.GetValueOrDefault())
                        {
                            Logger.TraceLog("Event SendSummarizedEscalationMail(); function Execution start ", "");
                            long lngusergrpid = 0;

                            for (int i = 0; i < lstEscalationWorkFlowDetail.Count; i++)
                            {
                                // Each comma-separated group ID must parse as a number.
                                // Convert.ToInt64 throws on text, and the outer catch then ends
                                // the whole run. IDs of zero or less are skipped. The users of
                                // every group are added once each to the TO or CC list.
                                string[] lisGroup = lstEscalationWorkFlowDetail[i].UserGroupIDs.Split(',');
                                foreach (string stridGroup in lisGroup)
                                {
                                    lngusergrpid = Convert.ToInt64(stridGroup);
                                    if (lngusergrpid > 0)
                                    {
                                        // Users are looked up by group ID and the execution's
                                        // product; the other filters are passed as null.
                                        DataTable dtUser = loData.GetUserDetailsDetails(lngusergrpid, null, null, null, escalationExecutionDetail.ProductID, null);
                                        // The duplicate filter runs against the list as it stood
                                        // before this batch, so employees already collected from
                                        // earlier groups or entries are dropped. An entry whose
                                        // RecipientType is neither "TO" nor "CC" adds nobody.
                                        if (dtUser.Rows.Count > 0 && lstEscalationWorkFlowDetail[i].RecipientType == "TO")
                                        {
                                            lstTOUser.AddRange(dtUser.AsEnumerable().Select(item =>
                                            new CH_tblEmployeeBasics
                                            {
                                                EmployeeId = item.Field<int>("EmployeeId"),
                                                EmailId = item.Field<string>("EmailId"),
                                                EmployeeName = item.Field<string>("EmployeeName")
                                            }).Where(user => !lstTOUser.Exists(a => a.EmployeeId == user.EmployeeId)).ToList<CH_tblEmployeeBasics>());
                                        }
                                        if (dtUser.Rows.Count > 0 && lstEscalationWorkFlowDetail[i].RecipientType == "CC")
                                        {
                                            lstCCUser.AddRange(dtUser.AsEnumerable().Select(item =>
                                            new CH_tblEmployeeBasics
                                            {
                                                EmployeeId = item.Field<int>("EmployeeId"),
                                                EmailId = item.Field<string>("EmailId"),
                                                EmployeeName = item.Field<string>("EmployeeName")
                                            }).Where(user => !lstCCUser.Exists(a => a.EmployeeId == user.EmployeeId)).ToList<CH_tblEmployeeBasics>());
                                        }
                                    }
                                }
                            }

                            // One pass runs per TO user. IsmailSend is set true at the end of each
                            // pass whether or not any mail went out, so any TO user makes the
                            // result true.
                            for (int intEmailRecipients = 0; intEmailRecipients < lstTOUser.Count; intEmailRecipients++)
                            {
                                string lsEntityIDs = string.Empty;
                                string sendEmailTO = string.Empty;
                                string sendEmailCC = string.Empty;

                                //agenda ids mapped by TO person (none when the lookup returns an empty string)
                                List<int> listTOEntityIDs = loData.GetEntityIds(lstTOUser[intEmailRecipients].EmployeeId, 0, escalationExecutionDetail.ProductID).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToList();
                               
                                // Example: the TO user's own IDs are 3,5,8 and the lookups shared
                                // with two CC users return 3 and 5. Then lstAllIDs holds 3 and 5,
                                // and the TO-only mail below covers only 8.
                                List<int> lstids = new List<int>();
                                //list of all mapped agenda ids
                                List<int> lstAllIDs = new List<int>();
                                int toEmployeeId = lstTOUser[intEmailRecipients].EmployeeId;

                                // Each CC user paired with this TO user gets a separate mail and
                                // report, limited to the entity IDs the lookup returns for that
                                // pair. An empty result sends nothing for the pair.
                                for (int lscEntityIds = 0; lscEntityIds < lstCCUser.Count; lscEntityIds++)
                                {
                                    lsEntityIDs = loData.GetEntityIds(lstTOUser[intEmailRecipients].EmployeeId, lstCCUser[lscEntityIds].EmployeeId, escalationExecutionDetail.ProductID);
                                    if (lsEntityIDs != "")
                                    {
                                        // Every comma-separated piece here must parse as an int.
                                        // An empty or non-numeric piece throws, and the outer
                                        // catch ends the whole run.
                                        List<int> listEntityIDs = lsEntityIDs.Split(',').Select(int.Parse).ToList();
                                        lstAllIDs.AddRange(listEntityIDs);
                                        int ccEmployeeId = lstCCUser[lscEntityIds].EmployeeId;
                                        // Addresses are read from the employee table by ID on each
                                        // pair. FirstOrDefault gives null when the employee is
                                        // missing.
                                        sendEmailTO = loDbContext.CH_tblEmployeeBasics.Where(a => a.EmployeeId == toEmployeeId).Select(a => a.EmailId).FirstOrDefault(); //EmailId
                                        sendEmailCC = loDbContext.CH_tblEmployeeBasics.Where(a => a.EmployeeId == ccEmployeeId).Select(a => a.EmailId).FirstOrDefault();

                                        // A separate PDF is generated for each TO/CC pair,
                                        // filtered by that pair's entity IDs and the TO employee.
                                        // The single-entity argument is 0 because the IDs travel
                                        // as a list.
                                        var reportPath = ViewSummarizedReport(escalationExecutionDetail.ClientId, activityID, escalationExecutionDetail.ProductID, lsEntityIDs, 0, escalationExecutionDetail.NotificationFor, null, lstTOUser[intEmailRecipients].EmployeeId);

                                        // The report file is written even when this send is
                                        // skipped. It is left in the temp folder for the daily
                                        // cleanup.
                                        if (sendEmailTO != "")
                                        {
                                            loBusiness.SendSummarizedEscalationmail(escalationExecutionDetail.ClientId, sendEmailTO, sendEmailCC, emailTemplate, reportPath, "");
                                        }
                                    }

                                }
                                //lstUniqueIDs for cases where a TO person does not share agenda ids with any CC person
                                lstids = listTOEntityIDs.Except(lstAllIDs).ToList(); //obtaining agenda ids where TO person does not share with any CC person
                                // When every ID of the TO user was shared with some CC user, no
                                // TO-only mail is sent.
                                if (lstids.Count > 0)
                                {
                                    // Example: remaining IDs 8 and 12 become "8,12" as the report
                                    // filter.
                                    lsEntityIDs = string.Join(",",lstids); 
                                    sendEmailTO = loDbContext.CH_tblEmployeeBasics.Where(a => a.EmployeeId == toEmployeeId).Select(a=>a.EmailId).FirstOrDefault();//EmailId 
                                    var reportPath = ViewSummarizedReport(escalationExecutionDetail.ClientId, activityID, escalationExecutionDetail.ProductID, lsEntityIDs, 0, escalationExecutionDetail.NotificationFor, null,lstTOUser[intEmailRecipients].EmployeeId);
                                    if (sendEmailTO != "")
                                    {
                                        // The TO-only mail goes out with an empty CC.
                                        loBusiness.SendSummarizedEscalationmail(escalationExecutionDetail.ClientId, sendEmailTO, "", emailTemplate, reportPath, "");
                                    }
                                } 
                                IsmailSend = true;
                            }
                        }
                        else
                        {
                            // Each entity row mapped to the execution's product gets its own
                            // summarized mail. No rows means nothing is sent and the result stays
                            // false.
                            var lstEntityProduct = loDbContext.PI_EntityProduct.Where(a => a.PIServiceTypeId_PI_TblMasterServiceType == escalationExecutionDetail.ProductID).ToList();
                            foreach (var entity in lstEntityProduct)
                            {
                                Logger.TraceLog("Event SendSummarizedEscalationMail(); function Execution Start Group by  ", "");

                                IsmailSend = SendSummarizedEscalationMail(lstEscalationWorkFlowDetail, escalationExecutionDetail, emailTemplate, activityID, entity.ID_PI_Entity, escalationExecutionDetail.ProductID, null);
                                // The per-entity result is overwritten with true at once, so the
                                // return value shows only that at least one entity was processed.
                                IsmailSend = true;
                            }
                        }
                    }
                }

                // Returns false here when the step has no EML template.
                return IsmailSend;
            }
            catch (Exception ex)
            {
                Logger.ErrorLog("Function Error in SendEscalationExecution()" + ex.Message, "");
            }
            return IsmailSend;
        }

        /// <summary>
        /// Builds one TO list and one CC list from all workflow entries for a single entity and
        /// product, then sends one mail with one report. A run that finds no TO address counts as
        /// success and sends nothing. Only a send that returns zero or less, or an exception, gives
        /// false.
        /// </summary>
        bool SendSummarizedEscalationMail(List<EscalationWorkFlowDetail> lstEscalationWorkFlowDetail, EscalationExecutionDetail escalationExecutionDetail, CH.Data.PI_EmailTemplate emailTemplate, long activityID, long? entityID, int? productId, string ProcedureName)
        {

            try
            {
                bool IsmailSend = false;
                string strSendingemailIds = string.Empty;
                string CCemailID = string.Empty;
                CH.Business.EmailBusiness loBusiness = new CH.Business.EmailBusiness();
                UserItemDetails sendToUser = new UserItemDetails();
                UserItemDetails CCUser = new UserItemDetails();

                // Workflow entries that share a recipient type add up, for TO and for CC.
                foreach (EscalationWorkFlowDetail workFlowDetail in lstEscalationWorkFlowDetail)
                {
                    if (workFlowDetail.RecipientType == "TO")
                    {
                        // TO lookups get an empty e-mail argument, while CC lookups get the
                        // execution's EmailId.
                        sendToUser = AddRecipients(sendToUser, GetUserDetails(workFlowDetail.Recipient, workFlowDetail.UserGroupIDs, escalationExecutionDetail.AllocatorID, escalationExecutionDetail.ResponsibleID, escalationExecutionDetail.ID_TM_Task, null, null, "", entityID, productId));
                    }
                    if (workFlowDetail.RecipientType == "CC")
                    {
                        CCUser = AddRecipients(CCUser, GetUserDetails(workFlowDetail.Recipient, workFlowDetail.UserGroupIDs, escalationExecutionDetail.AllocatorID, escalationExecutionDetail.ResponsibleID, escalationExecutionDetail.ID_TM_Task, null, null, escalationExecutionDetail.EmailId, entityID, productId));
                    }
                }
                if (sendToUser.emailIDs != null && sendToUser.emailIDs.Length > 0)
                {

                    // Duplicates are removed before joining, and TrimEnd strips trailing commas
                    // left by an empty last entry. For example a, b, a, "" becomes "a,b," and then
                    // "a,b".
                    sendToUser.emailIDs = sendToUser.emailIDs.Distinct().ToArray();
                    strSendingemailIds = string.Join(",", sendToUser.emailIDs);
                    strSendingemailIds = strSendingemailIds.TrimEnd(',');
                }
                if (CCUser.emailIDs != null && CCUser.emailIDs.Length > 0)
                {
                    CCUser.emailIDs = CCUser.emailIDs.Distinct().ToArray();
                    CCemailID = string.Join(",", CCUser.emailIDs);
                    CCemailID = CCemailID.TrimEnd(',');
                }

                if (!string.IsNullOrEmpty(strSendingemailIds))
                {
                    // The entity ID list is empty here, so the report is filtered by the single
                    // entity ID (0 when none was passed), with EmployeeId 0.
                    var reportPath = ViewSummarizedReport(escalationExecutionDetail.ClientId, activityID, productId.GetValueOrDefault(0), "", entityID.GetValueOrDefault(0), escalationExecutionDetail.NotificationFor, ProcedureName, 0);
                    // A positive number returned by the e-mail business call counts as sent.
                    if (loBusiness.SendSummarizedEscalationmail(escalationExecutionDetail.ClientId, strSendingemailIds, CCemailID, emailTemplate, reportPath, "") > 0)
                    {
                        IsmailSend = true;
                    }
                }
                else
                {
                    // Having no TO recipients is treated as success, so GroupBy runs keep going
                    // without reporting a failure.
                    IsmailSend = true;
                }
                return IsmailSend;
            }
            catch (Exception ex)
            {
                Logger.ErrorLog("Function Error in SendSummarizedEscalationMail()" + ex.Message, "");
                // Failures are logged and reported to the caller as false.
                return false;
            }
        }


        /// <summary>
        /// Fetches the report's two HTML parts from the data layer using the SiteURL setting,
        /// decodes entities in their joined text and renders it to PDF. The PDF is saved as a
        /// GUID-named file under the FileTransferLocation setting, and the full path is returned.
        /// The setting must end with a path separator, because the subfolder is added by plain
        /// string concatenation.
        /// </summary>
        public string ViewSummarizedReport(int clientId, long activityId, long productId, string entityIds, long entityId, string notificationFor, string StoreProcedureName, int EmployeeId)
        {
            try
            {
                EscalationADOConnection loEscalation = new EscalationADOConnection();
                string strSiteURL = ConfigurationManager.AppSettings["SiteURL"];
                Tuple<string, string> strSelect = loEscalation.ViewSummarizedReport(clientId, activityId, productId, entityIds, entityId, notificationFor, strSiteURL, StoreProcedureName, EmployeeId);

                // The two tuple parts are joined first, then HtmlDecode turns encoded markup such
                // as &lt;td&gt; into real tags before rendering.
                String htmlText = System.Web.HttpUtility.HtmlDecode(strSelect.Item1 + strSelect.Item2);
                string secondHTMLText = "";

                PdfGenerateConfig config = new PdfGenerateConfig();
                PdfSharp.PageSize setPageSize = PdfSharp.PageSize.A4;
                // The footer sits in the 50-point bottom margin of the 595-point-high landscape page.
                PdfSharp.Drawing.XRect pageNoPosition = new PdfSharp.Drawing.XRect(250, 560, 250, 220);
                PdfSharp.Drawing.XFont fontFooter = new PdfSharp.Drawing.XFont("Verdana", 8.0, PdfSharp.Drawing.XFontStyleEx.Regular);
                PdfSharp.Drawing.XStringFormat stylePageFooter = new PdfSharp.Drawing.XStringFormat();

                // Landscape A4 is about 842 by 595 points. With 50-point top and bottom margins,
                // about 495 points of each page hold content, and 10-point side margins leave
                // about 822 points of width.
                config = new PdfGenerateConfig()
                {
                    MarginBottom = 50,
                    MarginLeft = 10,
                    MarginRight = 10,
                    MarginTop = 50,
                    PageSize = setPageSize,
                    PageOrientation = PdfSharp.PageOrientation.Landscape
                };
                PdfSharp.Pdf.PdfDocument doc = TheArtOfDev.HtmlRenderer.PdfSharp.PdfGenerator.GeneratePdf(htmlText, config);

                // Page numbers are stamped after rendering because only then is the total page
                // count known. Each XGraphics is disposed before the next page is opened. A
                // three-page report reads "Page 1 of 3" through "Page 3 of 3".
                for (int i = 0; i < doc.PageCount; i++)
                {
                    PdfSharp.Pdf.PdfPage page = doc.Pages[i];
                    PdfSharp.Drawing.XGraphics gfx = PdfSharp.Drawing.XGraphics.FromPdfPage(page);

                    gfx.DrawString(string.Format("Page {0} of {1}", i + 1, doc.PageCount), fontFooter, PdfSharp.Drawing.XBrushes.Black, pageNoPosition, stylePageFooter);
                    gfx.Dispose();
                }
                // A fresh GUID name keeps reports built at the same time from overwriting each
                // other.
                string tempFile = Guid.NewGuid().ToString();
                string fileTransferPath = ConfigurationManager.AppSettings["FileTransferLocation"];

                fileTransferPath = fileTransferPath + "Documents\\Reports\\MainReport\\Temp\\";

                if (!Directory.Exists(fileTransferPath))
                {
                    Directory.CreateDirectory(fileTransferPath);
                }

                // Any file in the temp folder created before today's date is deleted, so a report
                // saved today survives until the first call on a later day. For example, a file
                // made at 23:59 yesterday is removed by a call at 00:01 today.
                foreach (string files in Directory.GetFiles(fileTransferPath))
                {
                    FileInfo loFiles = new FileInfo(files);
                    if (loFiles.CreationTime.Date < DateTime.Now.Date)
                    {
                        loFiles.Delete();
                    }
                }

                // secondDocPath holds only the folder unless a second part is saved. For a folder
                // path the final File.Exists check is false and nothing is deleted.
                string secondDocPath = fileTransferPath;
                fileTransferPath = fileTransferPath + tempFile + ".pdf";

                if (secondHTMLText != "")
                {

                    PdfSharp.Pdf.PdfDocument secondDoc = TheArtOfDev.HtmlRenderer.PdfSharp.PdfGenerator.GeneratePdf(secondHTMLText, config);

                    for (int i = 0; i < secondDoc.PageCount; i++)
                    {
                        PdfSharp.Pdf.PdfPage page = secondDoc.Pages[i];
                        PdfSharp.Drawing.XGraphics gfx = PdfSharp.Drawing.XGraphics.FromPdfPage(page);

                        gfx.DrawString(string.Format("Page {0} of {1}", i + 1, secondDoc.PageCount), fontFooter, PdfSharp.Drawing.XBrushes.Black, pageNoPosition, stylePageFooter);
                        gfx.Dispose();
                    }

                    secondDocPath = secondDocPath + tempFile + "_NewPage.pdf";
                    secondDoc.Save(secondDocPath);
                    var outputDocument = PdfSharp.Pdf.IO.PdfReader.Open(secondDocPath, PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import);
                    using (doc)
                    {
                        CopyPages(outputDocument, doc);



                        // ... and save it
                        doc.Save(fileTransferPath);

                    }
                }
                else
                {
                    // The single-part report is written straight to the GUID path.
                    doc.Save(fileTransferPath);
                }
                // Removes the intermediate second-part file so only the merged report remains.
                if (File.Exists(secondDocPath))
                {
                    File.Delete(secondDocPath);
                }
                // Callers attach this path to the mail, and the file stays until a later day's
                // cleanup.
                return fileTransferPath;
            }
            catch (WebFaultException<CH.Business.ExceptionContainer> webEx)
            {
                // Service faults pass through unchanged, and any other exception is wrapped by
                // ExceptionContainer.PIException.
                throw webEx;
            }
            catch (Exception ex)
            {
                throw CH.Business.ExceptionContainer.PIException(ex, "ViewTaskNonConformityReport");
            }
        }

        /// <summary>
        /// Appends every page of from to the end of to, in order. PdfSharp accepts pages from
        /// another document only when that document was opened in Import mode.
        /// </summary>
        private void CopyPages(PdfSharp.Pdf.PdfDocument from, PdfSharp.Pdf.PdfDocument to)
        {
            for (int i = 0; i < from.PageCount; i++)
            {
                to.AddPage(from.Pages[i]);
            }
        }


        /// <summary>
        /// Sends one task escalation e-mail for a workflow step. The template comes from the
        /// TASK_ESCALATION code and the step's template setting, and the audiences are merged into
        /// TO and CC lists. The salutation, task details and NC content then go to the e-mail
        /// business call. Returns true only when that call reports a positive result; a missing
        /// template or a template ID of 0 returns false.
        /// </summary>
        public bool SendEscalationNotificationMail(EscalationWorkFlowDetail escalationWorkFlowDetail, List<EscalationAudience> lstEscalationAudiences, EscalationExecutionDetail escalationExecutionDetail, string NCDetail)
        {

            try
            {
                string LS_TEMPLATE_CODE = "TASK_ESCALATION";

                bool MailSentAlready = false;
                CH.Data.PI_EmailTemplate emailTemplate = GetMailTemplate(LS_TEMPLATE_CODE, "EML", escalationWorkFlowDetail.EmailTemplates);
                // Without a usable template nothing is sent and the method falls through to false.
                if (emailTemplate != null && emailTemplate.ID > 0)
                {

                    // send e-mail
                    using (pidevEntities pidevEntities = new pidevEntities())
                    {
                        CH.Business.EmailBusiness loBusiness = new CH.Business.EmailBusiness();
                        UserItemDetails sendToUser = new UserItemDetails();
                        UserItemDetails CCUser = new UserItemDetails();
                        // Audience entries that share a recipient type add up, for TO and for CC.
                        foreach (EscalationAudience escalationAudience in lstEscalationAudiences)
                        {
                            if (escalationAudience.RecipientType == "TO")
                            {
                                // Entity and product are passed as 0 here, whereas the summarized
                                // path passes the real entity and product.
                                sendToUser = AddRecipients(sendToUser, GetUserDetails(escalationAudience.Recipient, escalationAudience.UserGroupIDs, escalationExecutionDetail.AllocatorID, escalationExecutionDetail.ResponsibleID, escalationExecutionDetail.ID_TM_Task, null, null, "", 0, 0));

                            }
                            if (escalationAudience.RecipientType == "CC")
                            {
                                // Only the CC lookup receives the step's configured e-mail ID. The
                                // TO lookup passes an empty string.
                                CCUser = AddRecipients(CCUser, GetUserDetails(escalationAudience.Recipient, escalationAudience.UserGroupIDs, escalationExecutionDetail.AllocatorID, escalationExecutionDetail.ResponsibleID, escalationExecutionDetail.ID_TM_Task, null, null, escalationWorkFlowDetail.EmailId, 0, 0));

                            }
                        }
                        bool IsEmailSent = false;
                        if (sendToUser != null)
                        {
                            string strSendingemailIds = string.Empty;
                            string CCemailID = string.Empty;
                            string sendingToUserName = string.Empty;
                            if (sendToUser.emailIDs != null && sendToUser.emailIDs.Length > 0)
                            {
                                // One TO address uses that person's name as the salutation.
                                // Several addresses use the localized "lbl_DearAll" text,
                                // defaulting to "Sir/Madam", and a null name falls back to "Sir /
                                // Madam". The count is taken before duplicates are removed, so two
                                // identical addresses still get the group salutation.
                                if (sendToUser.emailIDs.Length == 1)
                                {
                                    sendingToUserName = sendToUser.userNames[0];
                                }
                                else
                                {
                                    sendingToUserName = CH.Business.BaseBusiness.GetDBString("lbl_DearAll", "Sir/Madam");
                                }
                                if (sendingToUserName == null)
                                {
                                    sendingToUserName = "Sir / Madam";
                                }
                                sendToUser.emailIDs = sendToUser.emailIDs.Distinct().ToArray();
                                strSendingemailIds = string.Join(",", sendToUser.emailIDs);
                                strSendingemailIds = strSendingemailIds.TrimEnd(',');
                            }
                            if (CCUser.emailIDs != null && CCUser.emailIDs.Length > 0)
                            {
                                CCUser.emailIDs = CCUser.emailIDs.Distinct().ToArray();
                                CCemailID = string.Join(",", CCUser.emailIDs);
                                CCemailID = CCemailID.TrimEnd(',');
                            }
                            string comment = "";
                            // Both dates are passed in their default string form for the current
                            // culture.
                            string TaskCreatedDate = escalationExecutionDetail.TaskCreatedDate.ToString();
                            // The task ID and NC content travel with the mail for its body. Any
                            // result above 0 counts as sent.
                            if (loBusiness.SendEscalationNotificationMail(escalationExecutionDetail.ClientId, strSendingemailIds, CCemailID, escalationExecutionDetail.ProductCode, escalationExecutionDetail.StatusType, 0, escalationExecutionDetail.ProductID, emailTemplate, sendingToUserName, Convert.ToString(escalationExecutionDetail.DueDate), escalationExecutionDetail.TaskTitle, MailSentAlready, comment, TaskCreatedDate, NCDetail, escalationExecutionDetail.ID_TM_Task) > 0)
                            {
                                IsEmailSent = true;
                            }


                        }
                        return IsEmailSent;
                    }
                }
            }
            catch (Exception ex)
            {

                // Errors are logged, and the method then returns false.
                Logger.ErrorLog("Function Error in SendEscalationNotificationMail()" + ex.Message, "");
            }
            return false;



        }



    }
}

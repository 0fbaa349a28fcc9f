/*
 * Saves, reads and deletes the detail steps of an escalation workflow, and saves notification
 * types. Saving a detail goes through the escalation data connection, while reads and deletes go
 * through the general ADO data layer. Each row is mapped onto an EscalationWorkFlowDetail. An
 * update reads the stored record first so that its creation date and creator survive the save.
 * WebFaultException<ExceptionContainer> faults pass through; other exceptions are wrapped with a
 * short action text.
 */
using System;
using System.Data;
using System.Linq;
using PI.Data;
using PI.Escalation.Data;
using PI.Escalation.Model;
using WELMERIA.Utilities;
using CH.Business;
using PI.Entity;
using System.ServiceModel.Web;
using System.Data.SqlClient;
using System.Web;
using System.Web.Configuration;
using PdfSharp;
using PdfSharp.Pdf;


namespace PI.EscalationBusiness
{
    public class BLEscalationWorkFlowDetail
    {
        public long Save(EscalationWorkFlowDetail objEscalationWorkFlowDetailData)
        {
            try
            {
                EscalationADOConnection loData = new EscalationADOConnection();

                // Same update rule as the workflow save: the stored creation data wins. An ID with
                // no stored detail makes existingWorkflow null, so the next line throws and the
                // catch wraps it.
                if (objEscalationWorkFlowDetailData.ID > 0)
                {
                    var existingWorkflow = GetEscalationWorkflowDetailsById(objEscalationWorkFlowDetailData.ID);
                    objEscalationWorkFlowDetailData.CreationDate = existingWorkflow.CreationDate;
                    objEscalationWorkFlowDetailData.CreatorUserId = existingWorkflow.CreatorUserId;
                }

                return loData.SaveEscalationWorkFlowDetails(objEscalationWorkFlowDetailData);
            }
            catch (WebFaultException<ExceptionContainer> fe)
            {
                throw fe;
            }
            catch (Exception ex)
            {
                throw ExceptionContainer.PIException(ex, "Save Escalation Workflow Details");
            }
        }

        public EscalationWorkFlowDetail GetEscalationWorkflowDetailsById(long escalationWorkFlowDetailId)
        {

            try
            {
                DLADOConnection loData = new DLADOConnection();
                DataTable dtVale = loData.GetEscalationWorkflowDetailsById(escalationWorkFlowDetailId);
                // Scalar fields come from the first row only, while NotificationType collects the
                // NotificationTypes column from every row of the table. For example, two rows with
                // types A and B give NotificationType [A, B]. No rows gives null. CreatorUserId,
                // ModifierUserId and the dates are read as non-nullable, so a null there throws.
                return (from item in dtVale.AsEnumerable()
                        select new EscalationWorkFlowDetail
                        {
                            ID = item.Field<long>("ID"),
                            Name = item.Field<string>("Name"),
                            Description = item.Field<string>("Description"),
                            EmailId = item.Field<string>("EmailId"),
                            ID_PI_UserGroup = item.Field<long?>("ID_PI_UserGroup"),
                            CreatorUserId =item.Field<int>("CreatorUserId"),
                            CreationDate = item.Field<DateTime>("CreationDate"),
                            ModifierUserId =item.Field<int>("ModifierUserId"),
                            ModifiedDate = item.Field<DateTime>("ModifiedDate"),
                            ID_PI_EscalationWorkFlow = item.Field<long>("ID_PI_EscalationWorkFlow"),
                            NotificationType = (from r in dtVale.AsEnumerable()
                                                select r.Field<string>("NotificationTypes")).ToArray()
                        }).FirstOrDefault();
            }
            catch (WebFaultException<ExceptionContainer> fe)
            {
                throw fe;
            }
            catch (Exception ex)
            {
                throw ExceptionContainer.PIException(ex, "Get Escalation Workflow Details By Id");
            }

        }

        public EscalationWorkFlowDetailList GetAllEscalationWorkflowDetails(long escalationWorkFlowID)
        {
            // Returned even when there are no rows; in that case AllEscalationWorkFlowDetails is
            // not assigned here.
            EscalationWorkFlowDetailList details = new EscalationWorkFlowDetailList();
            try
            {
                DLADOConnection loData = new DLADOConnection();
                DataTable dtVale = loData.GetAllEscalationWorkflowDetails(escalationWorkFlowID);
                if (dtVale.Rows.Count >= 1)
                {
                    // Only ID, name, description and user group are filled; the other fields keep
                    // their defaults.
                    var workFlowDetails = (from item in dtVale.AsEnumerable()
                                       select new EscalationWorkFlowDetail
                                       {
                                           ID = item.Field<long>("ID"),
                                           Name = item.Field<string>("Name"),
                                           Description = item.Field<string>("Description"),
                                           ID_PI_UserGroup = item.Field<long?>("ID_PI_UserGroup"),

                                       }).ToList();
                    details.AllEscalationWorkFlowDetails = workFlowDetails;
                }

                return details;
            }
            catch (WebFaultException<ExceptionContainer> fe)
            {
                throw fe;
            }
            catch (Exception ex)
            {
                throw ExceptionContainer.PIException(ex, "Get All escalation Workflow Details");
            }
        }

        public int DeleteEscalationWorkFlowDetailById(long escalationWorkFlowDetailId)
        {
            try
            {

                return (new DLADOConnection()).DeleteEscalationWorkFlowDetailById(escalationWorkFlowDetailId);

            }
            catch (WebFaultException<ExceptionContainer> wex)
            {
                throw wex;
            }
            catch (Exception ex)
            {
                throw ExceptionContainer.PIException(ex, "Delete Escalation WorkFlow Detail By Id");
            }

        }
        /// <summary>
        /// An ID above 0 means an update. The creation date and creator are kept from the stored
        /// notification type.
        /// </summary>
        public long NotificationTypeSave(PI.Entity.EscalationNotificationType objEscalationNotificationType)
        {
            try
            {
                DLADOConnection loData = new DLADOConnection();

                if (objEscalationNotificationType.ID > 0)
                {
                    // Rows[0] needs the stored type to exist, so a missing ID throws and is
                    // wrapped below. The nullable reads copy a null creation date or creator as
                    // null.
                    DataRow existingNotificationType = loData.GetEscalationNotificationTypeById(objEscalationNotificationType.ID).Rows[0];
                    objEscalationNotificationType.CreationDate = existingNotificationType.Field<DateTime?>("CreationDate");
                    objEscalationNotificationType.CreatorUserId = existingNotificationType.Field<int?>("CreatorUserId");
                }

                return loData.SaveEscalationWorkFlowNotificationDetails(objEscalationNotificationType);
            }
            catch (WebFaultException<ExceptionContainer> fe)
            {
                throw fe;
            }
            catch (Exception ex)
            {
                throw ExceptionContainer.PIException(ex, "Save Escalation Workflow Details");
            }
        }


    }
}

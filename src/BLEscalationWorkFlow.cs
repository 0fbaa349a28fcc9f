/*
 * Reads, saves, deletes and checks the names of escalation workflows. Reads go through the ADO
 * data layer and map DataTable rows onto EscalationWorkFlow objects, while the name check queries
 * the entity context directly. Each data method passes a WebFaultException<ExceptionContainer> on
 * unchanged and wraps any other exception with ExceptionContainer.PIException and a short action
 * text. Save reads the stored workflow first when updating.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using PI.Data;
using CH.Business;
using PI.Entity;
using System.ServiceModel.Web;

namespace PI.EscalationBusiness
{
    public class BLEscalationWorkFlow
    {
        /// <summary>
        /// Paged, filtered list. jtStartIndex and jtPageSize go to the data layer, which also sets
        /// recordCount by reference. The flags are read as non-nullable bools, so a null flag
        /// column throws and comes back wrapped.
        /// </summary>
        public List<EscalationWorkFlow> GetAllEscalationWorkFlow(int clientID, int languageID, int verticalId, int loginUserID, string filterText, int jtPageSize, int jtStartIndex, ref long recordCount)
        {
            try
            {
                DLADOConnection loData = new DLADOConnection();
                DataTable dtVale = loData.GetAllEscalationWorkFlow( clientID,  languageID,  verticalId,  loginUserID,  filterText,  jtPageSize,  jtStartIndex, ref  recordCount);
                return (from item in dtVale.AsEnumerable()
                        select new EscalationWorkFlow
                        {
                            ID = item.Field<long>("ID"),
                            Name = item.Field<string>("Name"),
                            Description = item.Field<string>("Description"),
                            IsNonConformity = item.Field<bool>("IsNonConformity"),
                            IsObservation = item.Field<bool>("IsObservation"),
                        }).ToList();
            }
            catch (WebFaultException<ExceptionContainer> fe)
            {
                throw fe;
            }
            catch (Exception ex)
            {
                throw ExceptionContainer.PIException(ex, "Get All Escalation WorkFlow list");
            }
        }

        /// <summary>
        /// Returns the first matching row, or null when there is none.
        /// </summary>
        public PI.Entity.EscalationWorkFlow GetEscalationWorkflow(long escalationWorkflowID)
        {
            
            try
            {
                DLADOConnection loData = new DLADOConnection();
                DataTable dtVale = loData.GetEscalationWorkFlow(escalationWorkflowID);
                return (from item in dtVale.AsEnumerable()
                        select new EscalationWorkFlow
                        {
                            ID = item.Field<long>("ID"),
                            Name = item.Field<string>("Name"),
                            Description = item.Field<string>("Description"),
                            IsNonConformity = item.Field<bool>("IsNonConformity"),
                            IsObservation = item.Field<bool>("IsObservation"),
                            CreatorUserId = item.Field<int>("CreatorUserId"),
                            CreationDate = item.Field<DateTime>("CreationDate"),
                            ModifierUserId = item.Field<int>("ModifierUserId"),
                            ModifiedDate = item.Field<DateTime>("ModifiedDate"),

                        }).FirstOrDefault();
            }
            catch (WebFaultException<ExceptionContainer> fe)
            {
                throw fe;
            }
            catch (Exception ex)
            {
                throw ExceptionContainer.PIException(ex, "Get Escalation workflow by Id");
            }
            
        }

        public long Save(EscalationWorkFlow objEscalationWorkFlowData)
        {

            try
            {
                DLADOConnection loData = new DLADOConnection();

                // An ID above 0 means an update. Creation date and creator are copied from the
                // stored row so the save keeps them instead of the caller's values. The ID must
                // exist: otherwise existingWorkflow is null, the next line throws, and the catch
                // below wraps it.
                if (objEscalationWorkFlowData.ID > 0)
                {
                    var existingWorkflow = GetEscalationWorkflow(objEscalationWorkFlowData.ID);
                    objEscalationWorkFlowData.CreationDate = existingWorkflow.CreationDate;
                    objEscalationWorkFlowData.CreatorUserId = existingWorkflow.CreatorUserId;
                }


                return loData.SaveEscalationWorkFlow(objEscalationWorkFlowData);
            }
            catch (WebFaultException<ExceptionContainer> fe)
            {
                throw fe;
            }
            catch (Exception ex)
            {
                throw ExceptionContainer.PIException(ex, "Save Escalation Workflow");
            }
        }

        public int DeleteEscalationWorkFlow(long escalationWorkflowID)
        {
            try
            {
                return (new DLADOConnection()).DeleteEscalationWorkFlow(escalationWorkflowID);
            }
            catch (WebFaultException<ExceptionContainer> wex)
            {

                throw wex;
            }
            catch (Exception ex)
            {

                throw ExceptionContainer.PIException(ex, "Delete Escalation Workflow");
            }
        }

        /// <summary>
        /// Unpaged list for one client. Unlike the paged overload, it reads flags, users and dates
        /// as nullable, so null columns stay null. With no rows it returns the empty list created
        /// above.
        /// </summary>
        public List<EscalationWorkFlow> GetAllEscalationWorkFlow(int clientId)
        {
            List<EscalationWorkFlow> entity = new List<EscalationWorkFlow>();

            try
            {
                DLADOConnection loData = new DLADOConnection();
                DataTable dtVale = loData.GetAllEscalationWorkFlow(clientId);
                if (dtVale.Rows.Count >= 1)
                {
                    return (from item in dtVale.AsEnumerable()
                            select new EscalationWorkFlow
                            {
                                ID = item.Field<long>("ID"),
                                Name = item.Field<string>("Name"),
                                Description = item.Field<string>("Description"),
                                IsNonConformity = item.Field<bool?>("IsNonConformity"),
                                IsObservation = item.Field<bool?>("IsObservation"),
                                CreatorUserId = item.Field<int?>("CreatorUserId"),
                                CreationDate = item.Field<DateTime?>("CreationDate"),
                                ModifierUserId = item.Field<int?>("ModifierUserId"),
                                ModifiedDate = item.Field<DateTime?>("ModifiedDate"),
                            }).ToList();

                }
                return entity;
            }
            catch (WebFaultException<ExceptionContainer> fe)
            {
                throw fe;
            }
            catch (Exception ex)
            {
                throw ExceptionContainer.PIException(ex, "GetAllEscalationWorkFlow");
            }
        }
        /// <summary>
        /// Returns true when the name is free, meaning no other workflow has it when compared
        /// without regard to case. The workflow's own ID is excluded, so saving it under its own
        /// name passes. Example: with "Late Task" stored as ID 4, (4, "late task") returns true and
        /// (0, "LATE TASK") returns false.
        /// </summary>
        public bool isEscalationNameExist(Int64 ID, string name)
        {
            using (PI.Data.pidevEntities dataContext = new pidevEntities())
            {
                Int64 existingId = dataContext.PI_EscalationWorkFlow.Where(a => a.Name.ToLower() == name.ToLower() && a.ID != ID).Select(a => a.ID).FirstOrDefault();
                // FirstOrDefault gives 0 when nothing matches, which is what marks the name as
                // unused.
                if (existingId == 0)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }

    }
}

/*
 * Builds the recipient list for an escalation message as three parallel arrays of employee IDs,
 * email addresses and names. GetUserDetails walks a comma-separated list of user group IDs and
 * loads each group's members through the shared data connection. It adds the allocator or
 * responsible employee when the recipient kind asks for it, fills missing emails and names from
 * the employee table, and appends each group's block to the result. Each block ends with a spare
 * slot that may take an extra email address. AddRecipients joins two such results and drops the
 * earlier one's unused spare slots.
 */
using System;
using System.Collections.Generic;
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
    public partial class BLEscalationExecutionDetails
    {

        /// <summary>
        /// Shared by every GetUserDetails call on this instance; each group lookup goes through it.
        /// </summary>
        EscalationADOConnection loData = new EscalationADOConnection();


        /// <summary>
        /// Logs the message and returns null when anything throws. That includes an empty or
        /// non-numeric group entry, because Convert.ToInt64 fails on it, so a blank UserGroupIDs
        /// gives null rather than an empty result. A result whose arrays are null means no group
        /// and no allocator or responsible person produced anyone.
        /// </summary>
        public UserItemDetails GetUserDetails(string Recipient, string UserGroupIDs, long AllocatorID, long ResponsibleID, long? TaskID, long? InspectionID, Guid? DocumentID,string EmailId="", long? entityId=0, int? productId=0)
        {

            try
            {
                DataTable ds = new DataTable();
                List<CH_tblEmployeeBasics> Users = new List<CH_tblEmployeeBasics>();
                UserItemDetails details = new UserItemDetails();
                long Ugroup = 0;

                foreach (string items in UserGroupIDs.Split(','))
                {
                    // Reset for each group so that earlier groups' members are not carried into
                    // this group's block.
                    Users = new List<CH_tblEmployeeBasics>();
                    Ugroup = Convert.ToInt64(items);
                    // Entries of zero or below skip the lookup, but the allocator or responsible
                    // person can still be added below.
                    if (Ugroup > 0)
                    {
                        ds = loData.GetUserDetailsDetails(Ugroup, TaskID, InspectionID, DocumentID, productId, entityId);
                        if (ds.Rows.Count > 0)
                        {

                            // Users holds this group's members only. A group that returns no
                            // rows adds no one.
                            Users = (from item in ds.AsEnumerable()
                                     select new CH_tblEmployeeBasics
                                     {
                                         EmployeeId = item.Field<int>("EmployeeId"),
                                         EmailId = item.Field<string>("EmailId"),
                                         EmployeeName = item.Field<string>("EmployeeName")

                                     }).ToList();
                        }
                    }

                    // The block below runs once per group entry. The allocator or responsible
                    // person is added once, with the first entry.
                    using (pidevEntities context = new pidevEntities())
                    {
                        
                        #region[Allocator and Responsible User IDs]
                        // The recipient kind is matched against the enum name as text. The added
                        // entry has only an ID, so its email and name are looked up further down.
                        if (Recipient == PI.Entity.Recipient.Allocator.ToString() && AllocatorID > 0 && details.emailIDs == null)
                        {
                            Users.Add(new CH_tblEmployeeBasics
                            {
                                EmployeeId = Convert.ToInt32(AllocatorID),

                            });
                        }

                        if (Recipient == PI.Entity.Recipient.Responsible.ToString() && ResponsibleID > 0 && details.emailIDs == null)
                        {
                            Users.Add(new CH_tblEmployeeBasics
                            {
                                EmployeeId = Convert.ToInt32(ResponsibleID),

                            });
                        }

                        #endregion
                        if (Users.Count > 0)
                        {
                            // Rows for the same employee from different sources are merged by
                            // EmployeeId.
                            Users = Users.GroupBy(a => a.EmployeeId).Select(a => a.First()).ToList();
                            // One slot larger than the list. The last slot keeps a null email and
                            // ID 0 unless EmailId fills it below. For example, members 1 and 2
                            // plus allocator 9 give UserIds [1, 2, 9, 0].
                            string[] emailIds = new string[Users.Count + 1];
                            string[] userNames = new string[Users.Count + 1];
                            int[] UserIds = new int[Users.Count + 1];


                            for (int k = 0; k < Users.Count; k++)
                            {
                                int userId = Users[k].EmployeeId;
                                UserIds[k] = userId;
                                // Entries without an email, such as the allocator or responsible
                                // entry added above, get their email and name from the employee
                                // table. An unknown ID leaves both null.
                                if (string.IsNullOrEmpty(Users[k].EmailId))
                                {
                                    emailIds[k] = context.CH_tblEmployeeBasics.Where(a => a.EmployeeId.Equals(userId)).Select(a => a.EmailId).FirstOrDefault();
                                    userNames[k] = context.CH_tblEmployeeBasics.Where(a => a.EmployeeId.Equals(userId)).Select(a => a.EmployeeName).FirstOrDefault();
                                }
                                else
                                {
                                    emailIds[k] = Users[k].EmailId;
                                    userNames[k] = Users[k].EmployeeName;
                                }

                            }
                            // Later groups are appended after earlier ones, spare slots included.
                            // With groups "5,7", the arrays hold group 5's members, a spare slot,
                            // group 7's members and another spare slot.
                            if (details.emailIDs != null)
                            {
                                details.emailIDs = details.emailIDs.Concat(emailIds).ToArray();
                                details.userNames = details.userNames.Concat(userNames).ToArray();
                                details.UserIds = details.UserIds.Concat(UserIds).ToArray();
                            }
                            else
                            {
                                details.emailIDs = emailIds;
                                details.userNames = userNames;
                                details.UserIds = UserIds;
                            }

                            if (details != null)
                            {
                                // i starts past the end, so only the current final spare slot is
                                // written. This runs for every group that adds members, so earlier
                                // groups' spare slots keep the EmailId written in their own pass.
                                int i = details.emailIDs.Length;

                                if (!string.IsNullOrEmpty(EmailId))
                                {
                                    i -= 1;
                                    details.emailIDs[i] = EmailId;
                                    string Username = context.CH_tblEmployeeBasics.Where(a => a.EmailId.Equals(EmailId)).Select(a => a.EmployeeName).FirstOrDefault();
                                    int matchedUserId = context.CH_tblEmployeeBasics.Where(a => a.EmailId.Equals(EmailId)).Select(a => a.EmployeeId).FirstOrDefault();
                                    // When the address belongs to a known employee, the slot gets
                                    // that employee's name and ID. Otherwise the name becomes a
                                    // generic salutation and the ID stays 0.
                                    if ((!string.IsNullOrEmpty(Username)) && matchedUserId > 0)
                                    {
                                        details.userNames[i] = Username;
                                        details.UserIds[i] = matchedUserId;
                                    }
                                    else 
                                    {
                                        details.userNames[i] = "Sir/Madam";
                                    }

                                }
                            }
                        }
                    }

                }

                return details;
            }
            catch (Exception ex)
            {
                Logger.ErrorLog("Function Error in GetUserDetails()" + ex.Message, "");
            }

            return null;
        }

        /// <summary>
        /// The recipients of one more audience row added to those of the rows before it. The
        /// earlier list's unused spare slots are dropped, so only the last spare slot stays. A
        /// failed lookup (null) on either side gives null.
        /// </summary>
        static UserItemDetails AddRecipients(UserItemDetails details, UserItemDetails more)
        {
            if (details == null || more == null)
            {
                return null;
            }
            if (details.emailIDs == null || more.emailIDs == null)
            {
                // One side has no recipients, so the other is returned as it is, with its spare
                // slots kept.
                return details.emailIDs == null ? more : details;
            }
            // A slot counts as used when it has an email or a nonzero ID. Example: earlier emails
            // [a, b, null] with UserIds [1, 2, 0] keep slots 0 and 1, and adding emails [c, null]
            // gives [a, b, c, null].
            int[] used = Enumerable.Range(0, details.emailIDs.Length).Where(k => details.emailIDs[k] != null || details.UserIds[k] != 0).ToArray();
            return new UserItemDetails
            {
                emailIDs = used.Select(k => details.emailIDs[k]).Concat(more.emailIDs).ToArray(),
                userNames = used.Select(k => details.userNames[k]).Concat(more.userNames).ToArray(),
                UserIds = used.Select(k => details.UserIds[k]).Concat(more.UserIds).ToArray()
            };
        }
    }

    /// <summary>
    /// Result of the recipient lookups. The three arrays are parallel, so index k describes one
    /// recipient, and an unused slot holds a null email, a null name and ID 0.
    /// </summary>
    public class UserItemDetails
    {
        public int[] UserIds { get; set; }
        public string[] emailIDs { get; set; }
        public string[] userNames { get; set; }
    }
}

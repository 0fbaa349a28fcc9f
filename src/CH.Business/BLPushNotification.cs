/*
 * Writes one push notification row through a short-lived pidevEntities context and reports whether
 * the insert was saved.
 */
using System;
using PI.Data;

namespace CH.Business
{
    public class BLPushNotification
    {
        /// <summary>
        /// Stores one push notification for userId; content holds its subject and text.
        /// </summary>
        public static bool SavePushNotification(string[] content, long businessVerticalId, int agendamentorId, long entityId, int projectId, int userId, long productId,
            string notificationCode, string status, long bpmDefinitionActivityId, long bpmActivityExecutionId, string type)
        {
            using (pidevEntities db = new pidevEntities())
            {
                // content must hold at least one element: an empty array throws before anything is
                // stored, and a one-element array stores a null Message. CreationDate comes from
                // the local clock, not from the caller.
                db.Notification.Add(new Notification
                {
                    UserId = userId,
                    Subject = content[0],
                    Message = content.Length > 1 ? content[1] : null,
                    NotificationCode = notificationCode,
                    Status = status,
                    Type = type,
                    BusinessVerticalId = businessVerticalId,
                    AgendamentorId = agendamentorId,
                    EntityId = entityId,
                    ProjectId = projectId,
                    ProductId = productId,
                    ID_PI_BPMDefinitionActivites = bpmDefinitionActivityId,
                    ID_PI_BPMActivitiesExecution = bpmActivityExecutionId,
                    CreationDate = DateTime.Now
                });
                // SaveChanges returns the number of rows written, so true means the single row was
                // inserted.
                return db.SaveChanges() > 0;
            }
        }
    }
}

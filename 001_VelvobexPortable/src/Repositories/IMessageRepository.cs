/*
 * Declares a message queue and alert store: messages are queued with type, destination, due date
 * and priority, read back as a batch, and marked processed or failed.
 */
using System;
using System.Collections.Generic;
using Velvobex.Portable.Models;

namespace Velvobex.Portable.Repositories
{
    /// <summary>
    /// There is no zero member, so a default MessageType matches neither name.
    /// </summary>
    public enum MessageType { WebService = 3, Device = 4 }
    public interface IMessageRepository
    {
        IEnumerable<MessageQueue> GetQueuedMessages();
        void MarkMessageProcessed(Guid messageQueueId);
        void MarkMessageFailed(Guid messageQueueId, bool reschedule = false);
        Guid QueueMessage(MessageType messageType, string destination, string message, DateTime dueDate, int priority);
        IList<Alert> GetQueuedAlerts();
        void CreateAlert(Guid customerId, Guid userId, string message);
        void UpdateAlert(Guid alertId, DateTimeOffset? pushTimestamp, int pushAttempts);
    }
}

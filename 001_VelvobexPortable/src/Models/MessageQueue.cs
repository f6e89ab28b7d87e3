/*
 * Holds a queued message with its type, destination, due and sent dates, priority, a processed
 * flag and a failure count.
 */
using System;
using Velvobex.Portable.Repositories;

namespace Velvobex.Portable.Models
{
    public class MessageQueue
    {
        public Guid MessageQueueId { get; set; }
        public MessageType MessageType { get; set; }
        public string Message { get; set; }
        public string Destination { get; set; }
        public DateTime DueDate { get; set; }
        public DateTime SentDate { get; set; }
        public bool Processed { get; set; }
        public int Failures { get; set; }
        public int Priority { get; set; }
    }
}

using System;

namespace Velvobex.Portable.Models
{
    /// <summary>
    /// A building notice shown between PublishStart and PublishEnd.
    /// </summary>
    public class BuildingInformation
    {
        public Guid Id { get; set; }
        public Guid? BuildingId { get; set; }
        public string Subject { get; set; }
        public string Information { get; set; }
        public DateTimeOffset? PublishStart { get; set; }
        public DateTimeOffset? PublishEnd { get; set; }

        /// <summary>
        /// <b>true</b> means the information has been approved by a supervisor/admin and is ready for the the change management window
        /// <b>false</b> information has been approved by a supervisor/admin - not ready for change management window
        /// <b>null</b> means the supervisor/admin has not approved the information (they are allowed to edit)
        /// </summary>
        public bool? IsQaReady { get; set; }
    }
}

/*
 * Calendar appointment that keeps its source entity for tap lookups.
 */
using Velvobex.Portable.Database;
using Syncfusion.SfSchedule.XForms;

namespace Velvobex.Portable.UI.Controls
{
    public class TimeRecordModel : ScheduleAppointment
    {
        public EntityStub Entity { get; set; }
    }
}

// Stands in for Syncfusion.SfSchedule.XForms: a schedule view holding appointments and reporting taps and visible dates.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Xamarin.Forms;

namespace Syncfusion.SfSchedule.XForms
{
    public enum ScheduleView
    {
        WeekView,
        DayView,
        WorkWeekView,
        MonthView
    }

    public class ScheduleAppointment
    {
        public object Id { get; set; }
        public string Subject { get; set; }
        public Color Color { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
    }

    public class ScheduleAppointmentCollection : ObservableCollection<ScheduleAppointment>
    {
    }

    public class DayViewSettings
    {
        public double WorkStartHour { get; set; }
        public double WorkEndHour { get; set; }
        public bool ShowAllDay { get; set; }
    }

    public class WeekViewSettings : DayViewSettings
    {
    }

    public class VisibleDatesChangedEventArgs : EventArgs
    {
        public List<DateTime> visibleDates { get; set; }
    }

    public class CellTappedEventArgs : EventArgs
    {
        public object Appointment { get; set; }
        public DateTime Datetime { get; set; }
    }

    /// <summary>
    /// Draws nothing and never raises either event; the Syncfusion schedule raises them when the
    /// user taps a cell or moves to other dates.
    /// </summary>
    public class SfSchedule : View
    {
        public IEnumerable DataSource { get; set; }
        public ScheduleView ScheduleView { get; set; }
        public DayViewSettings DayViewSettings { get; set; }
        public WeekViewSettings WeekViewSettings { get; set; }

        public event EventHandler<VisibleDatesChangedEventArgs> VisibleDatesChangedEvent;
        public event EventHandler<CellTappedEventArgs> CellTapped;
    }
}

/*
 * Wraps a calendar control so it shows bound entities as appointments and reports user actions as
 * three events. Setting ItemsSource turns each entity into a TimeRecordModel, using the configured
 * property names for title, colour and times. Entries that cross midnight are split into one
 * appointment per day. A tap is matched to an entity and raised as a selection, or else raised as
 * an empty-slot event. A change of the visible dates raises DateRangeChanged with the range
 * widened by a margin that depends on the view.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Velvobex.Portable.Database;
using Velvobex.Portable.UI.Converters;
using Syncfusion.SfSchedule.XForms;
using Xamarin.Forms;

namespace Velvobex.Portable.UI.Controls
{
    /// <summary>
    /// From and To include the margin added for the current view, not just the dates on screen.
    /// </summary>
    public class DateRangeChangedEventArgs : EventArgs
    {
        public DateTime From { get; set; }
        public DateTime To { get; set; }
    }

    public class TimeRecordSelectedEventArgs : EventArgs
    {
        public EntityStub TimeRecord { get; set; }
    }

    public class EmptyTimeSlotSelectedEventArgs : EventArgs
    {
        public DateTime DateTime { get; set; }
    }

    public class Schedule : SfSchedule
    {
        public event EventHandler<DateRangeChangedEventArgs> DateRangeChanged;
        public event EventHandler<TimeRecordSelectedEventArgs> TimeRecordSelected;
        public event EventHandler<EmptyTimeSlotSelectedEventArgs> EmptyTimeSlotSelected;

        public static readonly BindableProperty ItemsSourceProperty =
            BindableProperty.Create("ItemsSource", typeof(IEnumerable), typeof(Schedule), default(IEnumerable), BindingMode.OneWay,
                propertyChanged: OnItemsSourceChanged);

        public static readonly BindableProperty ItemTitlePropertyProperty =
            BindableProperty.Create("ItemTitleProperty", typeof(string), typeof(Schedule));

        public static readonly BindableProperty ItemColourPropertyProperty =
            BindableProperty.Create("ItemColourProperty", typeof(string), typeof(Schedule));

        /// <summary>
        /// Default entity keys read for start and end times; entities must hold a DateTimeOffset
        /// under each.
        /// </summary>
        public static readonly BindableProperty StartTimePropertyProperty =
            BindableProperty.Create("StartTimeProperty", typeof(string), typeof(Schedule), "Started");

        public static readonly BindableProperty FinishTimePropertyProperty =
            BindableProperty.Create("FinishTimeProperty", typeof(string), typeof(Schedule), "Finished");

        /// <summary>
        /// Last visible range reported, so an unchanged range is not raised twice.
        /// </summary>
        private DateTime? _startDate;
        private DateTime? _endDate;

        public Schedule()
        {
            VisibleDatesChangedEvent += OnVisibleDatesChanged;
            CellTapped += OnScheduleCellTapped;
            DayViewSettings = new DayViewSettings
            {
                WorkStartHour = 0,
                WorkEndHour = 0,
                ShowAllDay = true
            };

            WeekViewSettings = new WeekViewSettings
            {
                WorkEndHour = 0,
                WorkStartHour = 0,
                ShowAllDay = true
            };
        }

        /// <summary>
        /// A tapped appointment gives its entity directly. Otherwise the first model whose start
        /// and end, both inclusive, enclose the tapped time is used. If neither finds one, the
        /// tapped time is reported as empty.
        /// </summary>
        private void OnScheduleCellTapped(object sender, CellTappedEventArgs args)
        {
            EntityStub time = null;
            if (args.Appointment is TimeRecordModel scheduleRow)
                time = scheduleRow.Entity;
            else if (DataSource is IEnumerable rows)
            {
                scheduleRow = rows.OfType<TimeRecordModel>().FirstOrDefault(t => t.StartTime <= args.Datetime && t.EndTime >= args.Datetime);
                if (scheduleRow != null)
                    time = scheduleRow.Entity;
            }
            if (time != null)
                TimeRecordSelected?.Invoke(this, new TimeRecordSelectedEventArgs { TimeRecord = time });
            else
                EmptyTimeSlotSelected?.Invoke(this, new EmptyTimeSlotSelectedEventArgs { DateTime = args.Datetime });
        }

        private void OnVisibleDatesChanged(object sender, VisibleDatesChangedEventArgs args)
        {
            // With no subscribers the range is not cached, so a later subscriber still gets the
            // next change.
            if (DateRangeChanged == null)
                return;
            var from = args.visibleDates[0];
            var to = args.visibleDates[args.visibleDates.Count - 1];
            if (_startDate == from && _endDate == to)
                return;
            _startDate = from;
            _endDate = to;
            // Example: a day view showing day D asks for D-2 to D+3, month view asks for exactly
            // what is shown, and other views get 14 days either side.
            switch (ScheduleView)
            {
                case ScheduleView.DayView:
                    from = from.AddDays(-2);
                    to = to.AddDays(3);
                    break;

                case ScheduleView.MonthView:
                    break;

                default:
                    from = from.AddDays(-14);
                    to = to.AddDays(14);
                    break;
            }
            DateRangeChanged(this, new DateRangeChangedEventArgs { From = from, To = to });
        }

        public IList<EntityStub> ItemsSource
        {
            get { return (IList<EntityStub>)GetValue(ItemsSourceProperty); }
            set { SetValue(ItemsSourceProperty, value); }
        }

        public string ItemTitleProperty
        {
            get { return (string)GetValue(ItemTitlePropertyProperty); }
            set { SetValue(ItemTitlePropertyProperty, value); }
        }

        public string ItemColourProperty
        {
            get { return (string)GetValue(ItemColourPropertyProperty); }
            set { SetValue(ItemColourPropertyProperty, value); }
        }

        public string StartTimeProperty
        {
            get { return (string)GetValue(StartTimePropertyProperty); }
            set { SetValue(StartTimePropertyProperty, value); }
        }

        public string FinishTimeProperty
        {
            get { return (string)GetValue(FinishTimePropertyProperty); }
            set { SetValue(FinishTimePropertyProperty, value); }
        }

        protected override void OnPropertyChanged(string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);
        }

        private static void OnItemsSourceChanged(BindableObject bindable, object oldValue, object newValue)
        {
            // A new collection is built on every change, so a null or wrongly typed source leaves
            // the calendar empty.
            var col = new ScheduleAppointmentCollection();
            var schedule = (Schedule)bindable;
            if (newValue is IEnumerable<EntityStub> enumerable)
            {
                foreach (var item in enumerable)
                {
                    var model = schedule.CreateModel(item);

                    // Splits entries that end on a later date, unless they end exactly at
                    // midnight. Example: 22:00 on day 1 to 01:00 on day 3 becomes day 1
                    // 22:00–23:59:59, day 2 00:00:01–23:59:59 and day 3 00:00:01–01:00.
                    if (model.StartTime.Date != model.EndTime.Date && model.EndTime != model.EndTime.Date)
                    {
                        var part = model.StartTime.Date.AddDays(1.0);

                        while (part <= model.EndTime.Date)
                        {
                            var copy = schedule.CreateModel(item);
                            copy.StartTime = part.Date.AddSeconds(1);
                            if (part.Date == model.EndTime.Date)
                                copy.EndTime = model.EndTime;
                            else
                                copy.EndTime = part.Date.AddDays(1).AddSeconds(-1);
                            if (copy.StartTime == copy.StartTime.Date)
                                copy.StartTime = copy.StartTime.AddSeconds(1);
                            if (copy.EndTime == copy.EndTime.Date)
                                copy.EndTime = copy.EndTime.AddSeconds(-1);
                            col.Add(copy);
                            part = part.AddDays(1);
                        }

                        // The original keeps only its first day, ending one second before
                        // midnight.
                        model.EndTime = model.StartTime.Date.AddDays(1).AddSeconds(-1);
                    }

                    // A start exactly at midnight moves one second later and an end exactly at
                    // midnight one second earlier, so no piece touches a day boundary.
                    if (model.StartTime == model.StartTime.Date)
                        model.StartTime = model.StartTime.AddSeconds(1);
                    if (model.EndTime == model.EndTime.Date)
                        model.EndTime = model.EndTime.AddSeconds(-1);
                    col.Add(model);
                }
            }
            schedule.DataSource = col;
        }

        /// <summary>
        /// Values are read from the entity's indexer with the configured keys, and Id must be a
        /// Guid.
        /// </summary>
        private ScheduleAppointment CreateModel(EntityStub entity)
        {
            var row = new TimeRecordModel
            {
                Entity = entity
            };
            if (ItemTitleProperty != null)
                row.Subject = (string)entity[ItemTitleProperty];
            if (ItemColourProperty != null)
                row.Color = (Color)new StringToColorConverter().Convert(entity[ItemColourProperty], typeof(Color), null, CultureInfo.CurrentCulture);
            else
                row.Color = Color.Blue.MultiplyAlpha(0.3);
            // Only the DateTime part of the offset value is kept, so the offset is dropped.
            row.StartTime = ((DateTimeOffset)entity[StartTimeProperty]).DateTime;
            row.EndTime = ((DateTimeOffset)entity[FinishTimeProperty]).DateTime;
            // Reversed times are swapped rather than rejected.
            if (row.EndTime < row.StartTime)
            {
                var temp = row.EndTime;
                row.EndTime = row.StartTime;
                row.StartTime = temp;
            }

            // Short entries are stretched to 30 minutes, e.g. 10:00–10:10 becomes 10:00–10:30.
            if (row.EndTime.Subtract(row.StartTime).TotalMinutes < 30)
                row.EndTime = row.StartTime.AddMinutes(30);
            row.Id = (Guid)entity["Id"];
            return row;
        }
    }
}

/*
 * An hours-and-minutes picker built from two text boxes and exposed as the nullable TimeSpan
 * dependency property SelectedTime. Every text edit runs checkTime, which sets SelectedTime only
 * when both boxes hold in-range numbers. Outside changes to SelectedTime go through
 * OnValuePropertyChanged into the Value setter, which rewrites the boxes and stores the value
 * back. The equality check in the callback stops the loop this would otherwise create.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using VD.Core.Instrumentation;
using VD.Core;

namespace VDownloader.UI
{
    public partial class TimePicker : UserControl
    {
        public TimePicker()
        {
            InitializeComponent();

            txtSplitter0.Text = ":";
            border.BorderBrush = txtHours.BorderBrush;

            this.Cursor = System.Windows.Input.Cursors.IBeam;
        }

        /// <summary>
        /// The field is named ValueProperty but is registered as "SelectedTime", and it binds
        /// two-way by default.
        /// </summary>
        public static DependencyProperty ValueProperty =
        DependencyProperty.Register("SelectedTime",
            typeof(TimeSpan?),
            typeof(TimePicker),
            new FrameworkPropertyMetadata(
            null,
            FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
            new PropertyChangedCallback(OnValuePropertyChanged)));

        public TimeSpan? SelectedTime
        {
            get
            {
                object value = GetValue(ValueProperty);

                if (value == null)
                    return null;

                return (TimeSpan?)value;
            }
            set
            {
                this.SetValue(ValueProperty, value);
            }
        }

        private static void OnValuePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            TimePicker userControl = d as TimePicker;

            // A time the boxes already give, as while the user types, leaves their text alone.
            if (Nullable.Equals(userControl.Value, (TimeSpan?)e.NewValue))
                return;

            if (e.NewValue == null)
            {
                // Both branches go through the Value setter, which rewrites the boxes; those
                // TextChanged events then reach checkTime.
                userControl.Value = null;
            }
            else
            {
                userControl.Value = (TimeSpan?)e.NewValue;
            }
        }

        public TimeSpan? Value
        {
            get
            {
                // The text is read without range checks: an empty or non-numeric box counts as 0,
                // so "7" and "" give 07:00, and "30" hours gives one day and six hours. Null is
                // returned only when both boxes are empty.
                if (!string.IsNullOrEmpty(this.txtHours.Text) || !string.IsNullOrEmpty(this.txtMins.Text))
                {
                    int hours;
                    if (!int.TryParse(this.txtHours.Text, out hours))
                        hours = 0;

                    int mins;
                    if (!int.TryParse(this.txtMins.Text, out mins))
                        mins = 0;

                    return new TimeSpan(hours, mins, 0);
                }

                return null;
            }
            set
            {
                if (value != null)
                {
                    TimeSpan t = (TimeSpan)value;

                    // The "0#" format pads to two digits, so 5 becomes "05". Only the Hours and
                    // Minutes components are written, so a day part or seconds are not shown.
                    this.txtHours.Text = t.Hours.ToString("0#");
                    this.txtMins.Text = t.Minutes.ToString("0#");
                }
                else
                {
                    this.txtHours.Text = string.Empty;
                    this.txtMins.Text = string.Empty;
                }

                // Writing the boxes has already run checkTime, which can set an intermediate time
                // (new hours with old minutes); this assignment leaves the final value in place.
                SelectedTime = value;
            }
        }

        private void checkTime()
        {
            int hours = -1;
            // SelectedTime changes only when hours are 0–23 and minutes are 0–59. Otherwise, and
            // also when both boxes are cleared, the previous value stays; for example, "9" and
            // "75" changes nothing.
            if (int.TryParse(this.txtHours.Text, out hours))
            {
                if ((hours >= 0) && (hours < 24))
                {
                    int minutes = -1;
                    if (int.TryParse(this.txtMins.Text, out minutes))
                    {
                        if ((minutes >= 0) && (minutes < 60))
                        {
                            // For 9:30 this is 9*3600 + 30*60 = 34200 seconds.
                            int seconds = (hours * 3600) + minutes * 60;
                            this.SelectedTime = TimeSpan.FromSeconds(seconds);
                        }
                    }
                }
            }
        }

        private void txtHours_TextChanged(object sender, TextChangedEventArgs e)
        {
            checkTime();
        }

        private void txtMins_TextChanged(object sender, TextChangedEventArgs e)
        {
            checkTime();
        }
    }
}

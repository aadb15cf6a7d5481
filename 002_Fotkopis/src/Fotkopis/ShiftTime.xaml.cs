/*
 * Modal dialog that reads a time offset. OK parses the text and, only if it parses, stores it in
 * TimeShift and closes with DialogResult true. Cancel closes with false and leaves TimeShift at
 * zero.
 */
using System;
using System.Globalization;
using System.Windows;

namespace Fotkopis
{
    /// <summary>
    /// Interaction logic for ShiftTime.xaml
    /// </summary>
    public partial class ShiftTime : Window
    {
        public TimeSpan TimeShift { get; private set; }

        public ShiftTime()
        {
            InitializeComponent();
        }

        private void ClickOk(object sender, RoutedEventArgs e)
        {
            // The culture is invariant, so "-1:30" gives minus one hour thirty and "1.02:00" gives
            // one day two hours. Text that does not parse keeps the dialog open.
            if (!TimeSpan.TryParse(txtShift.Text, CultureInfo.InvariantCulture, out var shift))
            {
                MessageBox.Show("Zadejte posun času ve tvaru [-][d.]hh:mm[:ss].", "Fotkopis", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }
            TimeShift = shift;
            // WPF lets DialogResult be set only on a window opened with ShowDialog and throws
            // otherwise.
            DialogResult = true;
            this.Close();
        }

        private void ClickCancel(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            this.Close();
        }
    }
}

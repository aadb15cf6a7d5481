/*
 * Modal dialog that edits a PasteOptionsVM via data binding; the caller keeps the same object and
 * reads the changed options when DialogResult is true.
 */
using System.Windows;

namespace Fotkopis
{
    /// <summary>
    /// Interaction logic for PasteSpecialForm.xaml
    /// </summary>
    public partial class PasteSpecialForm : Window
    {
        public PasteOptionsVM pasteOptions;
        public PasteSpecialForm(PasteOptionsVM pasteOptions)
        {
            this.pasteOptions = pasteOptions;
            InitializeComponent();
            DataContext = pasteOptions;
        }

        private void ClickOk(object sender, RoutedEventArgs e)
        {
            // The value set here is what ShowDialog returns to the caller.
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

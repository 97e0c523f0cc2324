/*
 * Modal dialog that asks whether to overwrite a file and returns Yes, No, Yes to all, No to all or
 * Cancel. Each button handler stores its choice in Result and sets DialogResult to true, which
 * closes the window. The static Show then reads Result.
 */
namespace SimFlightPath.View
{
    using System.Windows;
    using System.Windows.Controls;

    /// <summary>
    /// Interaction logic for FileOverwriteDialog.xaml
    /// </summary>
    public partial class FileOverwriteDialog : Window
    {
        /// <summary>
        /// Written only by the button handlers and read only after the dialog closes with
        /// DialogResult true.
        /// </summary>
        private FileOverwriteDialogResult Result;

        public static FileOverwriteDialogResult Show(string text)
        {
            var dlg = new FileOverwriteDialog(text);
            // Closing by any route other than the four buttons leaves DialogResult not true, which
            // maps to Cancel.
            if (dlg.ShowDialog() != true)
            {
                return FileOverwriteDialogResult.Cancel;
            }

            return dlg.Result;
        }

        public FileOverwriteDialog(string text)
        {
            InitializeComponent();
            // The caller's prompt is shown as given.
            tbText.Text = text;
        }

        private void btYes_Click(object sender, RoutedEventArgs e)
        {
            Result = FileOverwriteDialogResult.Yes;
            // Setting DialogResult ends ShowDialog; the same pattern applies to the three handlers
            // below.
            DialogResult = true;
        }

        private void btNo_Click(object sender, RoutedEventArgs e)
        {
            Result = FileOverwriteDialogResult.No;
            DialogResult = true;
        }

        private void btYesToAll_Click(object sender, RoutedEventArgs e)
        {
            Result = FileOverwriteDialogResult.YesToAll;
            DialogResult = true;
        }

        private void btNoToAll_Click(object sender, RoutedEventArgs e)
        {
            Result = FileOverwriteDialogResult.NoToAll;
            DialogResult = true;
        }
    }
}

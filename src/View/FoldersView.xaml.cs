using System.Windows;
using System.Windows.Controls;

using SimFlightPath.ViewModel;

namespace SimFlightPath.View
{
    /// <summary>
    /// Interaction logic for FoldersView.xaml
    /// </summary>
    public partial class FoldersView : UserControl
    {
        public FoldersView()
        {
            InitializeComponent();

            this.DataContextChanged += FoldersView_DataContextChanged;
        }

        /// <summary>
        /// This handler runs on every DataContext change and shows only the current one in the
        /// tree.
        /// </summary>
        private void FoldersView_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // The view semms to require a collection for its bindings, so wrap this instance in one
            tvFolders.Items.Clear();
            if (this.DataContext != null)
                tvFolders.Items.Add(this.DataContext);
        }

        private void Border_Drop(object sender, DragEventArgs e)
        {
            base.OnDrop(e);

            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                // The target folder's full name is read from the Border's Tag, so any drop target
                // Border must carry it as a string.
                if (sender is Border border && border.Tag is string assignedFolderFullName)
                {
                    string[] files = (string[])e.Data.GetData(DataFormats.FileDrop);

                    // Holding exactly Control during the drop sets the last argument to true. Any
                    // other key combination passes false.
                    FolderViewModel.MoveFiles(files, assignedFolderFullName, e.KeyStates == DragDropKeyStates.ControlKey);
                }
            }
        }
    }
}

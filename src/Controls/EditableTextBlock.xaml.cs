/*
 * Shows text that becomes an editable box when EditCommand runs, then commits or reverts the edit.
 * Enter or losing focus commits. A blank entry is reverted; otherwise the box's text is pushed to
 * its binding source and the view model saves the name. Escape reverts. Both paths end by setting
 * IsEditingDisabled back to true, which also mirrors the editing state into the view model.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace SimFlightPath.Controls
{
    /// <summary>
    /// Interaction logic for EditableTextBlock.xaml
    /// </summary>
    public partial class EditableTextBlock : UserControl
    {
        public static readonly DependencyProperty TextProperty =
            DependencyProperty.Register("Text", typeof(string), typeof(EditableTextBlock), 
                new FrameworkPropertyMetadata(string.Empty, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        /// <summary>
        /// Defaults to true, so the control starts out of edit mode.
        /// </summary>
        public static readonly DependencyProperty IsEditingDisabledProperty =
           DependencyProperty.Register("IsEditingDisabled", typeof(bool), typeof(EditableTextBlock), new PropertyMetadata(true));

        public string Text
        {
            get { return (string)GetValue(TextProperty); }
            set { SetValue(TextProperty, value); }
        }

        public bool IsEditingDisabled
        {
            get { return (bool)GetValue(IsEditingDisabledProperty); }
            // The view model sync below runs only through this CLR setter; a binding or a direct
            // SetValue on the property skips it.
            set
            {
                SetValue(IsEditingDisabledProperty, value);

                if (this.DataContext is SimFlightPath.ViewModel.FlightViewModel vm)
                {
                    vm.Editing = !value;
                }
            }
        }

        public RelayCommand EditCommand { get; set; }

        public EditableTextBlock()
        {
            // Enables the box, then focuses it and selects all, so typing replaces the old text.
            EditCommand = new RelayCommand(p => {
                IsEditingDisabled = false;
                tbText.Focus();
                tbText.SelectAll();
                
            }, null);

            InitializeComponent();
        }

        private void tbText_LostFocus(object sender, RoutedEventArgs e)
        {
            ValidateEdit();
        }

        private void tbText_KeyDown(object sender, KeyEventArgs e)
        {
            switch(e.Key)
            {
                case Key.Enter:
                    ValidateEdit();
                    break;

                case Key.Escape:
                    CancelEdit();
                    break;
            }
        }

        private void ValidateEdit()
        {
            // A blank name is rejected by reverting, so the source never receives empty or
            // whitespace-only text.
            if (string.IsNullOrWhiteSpace(tbText.Text))
            {
                CancelEdit();
            }
            else
            {
                tbText.GetBindingExpression(TextBox.TextProperty).UpdateSource();
            }

            IsEditingDisabled = true;

            // SaveName also runs after a revert. An IOException from it is shown in a dialog
            // instead of propagating.
            if (this.DataContext is SimFlightPath.ViewModel.FlightViewModel vm)
            {
                try
                {
                    vm.SaveName();
                }
                catch (IOException)
                {
                    MessageBox.Show("There was an error while renaming the flight. The file may be opened in another application.", App.Name + " Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        private void CancelEdit()
        {
            // Undo returns false once its history is empty, so this loop rewinds the box to its
            // pre-edit text without touching the source.
            while(tbText.Undo()) {}

            IsEditingDisabled = true;
        }
    }
}

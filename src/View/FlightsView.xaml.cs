/*
 * Code-behind for the flight list. It picks an item template from settings, builds sort and group
 * menu items from enum values, and applies the chosen sorting and grouping to the default
 * collection view of the FlightsViewModel set as DataContext. Menu clicks write the choice to
 * settings and then call RefreshSortAndGroup, which reads settings back for both check marks and
 * view order. Context menu items hand the list box selection to view-model commands. The
 * expand/collapse button keeps its own state in its Tag and pushes it to each flight view model.
 */
namespace SimFlightPath.View
{
    using SimFlightPath.ViewModel;
    using System;
    using System.ComponentModel;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Data;
    using System.Windows.Input;

    /// <summary>
    /// Interaction logic for FlightsView.xaml
    /// </summary>
    public partial class FlightsView : UserControl
    {
        /// <summary>
        /// Default view of the bound FlightsViewModel. It is null until such a DataContext arrives,
        /// and RefreshSortAndGroup leaves the view alone until then.
        /// </summary>
        private ListCollectionView lcvFlights;

        public FlightsView()
        {
            InitializeComponent();

            expFolders.Visibility = Visibility.Collapsed;

            FrameworkElementFactory? flightViewFactory;
            // Any style other than Compact gets the full FlightView template.
            if (Properties.Settings.Default.FlightViewStyle == FlightsViewStyle.Compact)
            {
                flightViewFactory = new FrameworkElementFactory(typeof(CompactFlightView));
            }
            else
            {
                flightViewFactory = new FrameworkElementFactory(typeof(FlightView));
            }
            // The template is built in code from a setting read once here, so a later change to
            // the style setting only shows in a newly created view.
            lbFiles.ItemTemplate = new DataTemplate { VisualTree = flightViewFactory };

            // Generated items are inserted at the top of each context menu in enum order, ahead of
            // items already declared there. RefreshSortAndGroup finds them again by their enum
            // Tag.
            int miIndex = 0;
            foreach (FlightsViewSort viewSort in Enum.GetValues(typeof(FlightsViewSort)))
            {
                var menuItem = new MenuItem();
                // The header is the Description attribute text, or the member name when there is
                // none.
                menuItem.Header = viewSort.GetDescription();
                menuItem.Tag = viewSort;
                menuItem.Click += miSortBy_Click;
                btnSortBy.ContextMenu.Items.Insert(miIndex++, menuItem);
            }

            // Reset so the group menu items also start at the top.
            miIndex = 0;
            foreach (FlightsViewGroup groupView in Enum.GetValues(typeof(FlightsViewGroup)))
            {
                var menuItem = new MenuItem();
                menuItem.Header = groupView.GetDescription();
                menuItem.Tag = groupView;
                menuItem.Click += miGroupBy_Click;
                btnGroupBy.ContextMenu.Items.Insert(miIndex++, menuItem);
            }

            // Sorting needs the view model's collection view, so setup continues when the
            // DataContext changes.
            DataContextChanged += FlightsView_DataContextChanged;
        }

        private void FlightsView_DataContextChanged(object sender,
                DependencyPropertyChangedEventArgs e)
        {
            if (this.DataContext is FlightsViewModel flightsViewModel)
            {
                // The cast throws if the default view is not a ListCollectionView. The default
                // view is shared by all bindings to the same source, so the sort and grouping set
                // here apply to each of them.
                lcvFlights = (ListCollectionView)CollectionViewSource.GetDefaultView(flightsViewModel);

                // Every new data context resets the button to the expanded state.
                SetBtnExpandCollapseValue(true);
                RefreshSortAndGroup();
            }
        }

        private void lbFiles_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (lbFiles.SelectedItem is FlightViewModel flightViewModel)
            {
                // Double-clicking an item that is being edited does not open its file.
                if (!flightViewModel.Editing)
                {
                    flightViewModel.OpenFileCommand?.Execute(null);
                }
            }
        }

        private void lbFiles_MouseMove(object sender, MouseEventArgs e)
        {
            base.OnMouseMove(e);
        }

        private void lbFiles_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
        }

        private void miExport_Click(object sender, RoutedEventArgs e)
        {
            if (this.DataContext is FlightsViewModel flightsVm)
            {
                // Only the single SelectedItem is passed, which is null when nothing is selected.
                flightsVm.ExportFlightCommand.Execute(lbFiles.SelectedItem);
            }
        }

        private async void miMergeFlights_Click(object sender, RoutedEventArgs e)
        {
            if (this.DataContext is FlightsViewModel flightsViewModel)
            {
                // The live SelectedItems collection is passed, so the merge covers every selected
                // flight.
                await flightsViewModel.MergeFlightsCommand.ExecuteAsync(lbFiles.SelectedItems);
            }
        }

        private async void miShareGpsVisualizer_Click(object sender, RoutedEventArgs e)
        {
            if (this.DataContext is FlightsViewModel flightsViewModel)
            {
                await flightsViewModel.ShareGpsVisualizerCommand.ExecuteAsync(lbFiles.SelectedItem);
            }
        }

        private void miDelete_Click(object sender, RoutedEventArgs e)
        {
            if (this.DataContext is FlightsViewModel flightsViewModel)
            {
                // Deletes every selected flight, not just the focused one.
                flightsViewModel.DeleteFlightsCommand.Execute(lbFiles.SelectedItems);
            }
        }

        private void MenuItem_ToggleCheck(object sender, RoutedEventArgs e)
        {
            ((MenuItem)sender).IsChecked = !((MenuItem)sender).IsChecked;
            // RefreshSortAndGroup then resets the check marks of generated sort and group items
            // from settings, so the toggle only lasts on items without such an enum Tag.
            RefreshSortAndGroup();
        }

        /// <summary>
        /// Sets the visibility of drop down buttons hint and
        /// sorts & groups the view according to user settings.
        /// </summary>
        private void RefreshSortAndGroup()
        {
            // Check marks follow the saved settings, so exactly the item matching the setting is
            // checked.
            foreach (var item in btnSortBy.ContextMenu.Items.OfType<MenuItem>().Where(mi => mi.Tag is FlightsViewSort))
            {
                item.IsChecked = Properties.Settings.Default.FlightViewSortBy == (FlightsViewSort)item.Tag;
            }

            foreach (var item in btnGroupBy.ContextMenu.Items.OfType<MenuItem>().Where(mi => mi.Tag is FlightsViewGroup))
            {
                item.IsChecked = Properties.Settings.Default.FlightViewGroupBy == (FlightsViewGroup)item.Tag;
            }

            if (lcvFlights != null)
            {
                // DeferRefresh batches every change below into a single refresh when it is
                // disposed.
                using (lcvFlights.DeferRefresh())
                {
                    lcvFlights.SortDescriptions.Clear();
                    // Sort and group properties are "SG" plus the enum member name, e.g. grouping
                    // by Date uses SGDate, so the items must expose such properties.
                    SortDescription sortDescription = new SortDescription(
                      "SG" + Properties.Settings.Default.FlightViewSortBy.GetName(),
                      Properties.Settings.Default.FlightViewSortByAscending
                        ? ListSortDirection.Ascending
                        : ListSortDirection.Descending);
                    lcvFlights.SortDescriptions.Add(sortDescription);

                    // With grouping None, no group is added and only the sort above remains.
                    lcvFlights.GroupDescriptions.Clear();
                    if (Properties.Settings.Default.FlightViewGroupBy != FlightsViewGroup.None)
                    {
                        // The group key becomes the primary sort, so each group's items are
                        // contiguous and groups are ordered by the group direction. Grouping
                        // descending while sorting ascending, for example, lists groups in
                        // descending order with ascending items inside each.
                        lcvFlights.SortDescriptions.Insert(0, new SortDescription(
                            "SG" + Properties.Settings.Default.FlightViewGroupBy.GetName(),
                            Properties.Settings.Default.FlightViewGroupByAscending
                                ? ListSortDirection.Ascending
                                : ListSortDirection.Descending));

                        PropertyGroupDescription groupDescription = new PropertyGroupDescription("SG" +
                            Properties.Settings.Default.FlightViewGroupBy.GetName());
                        if (Properties.Settings.Default.FlightViewGroupBy == FlightsViewGroup.Date)
                        {
                            // Buckets dates into Today, Yesterday, This week or month labels
                            // rather than one group per distinct timestamp.
                            groupDescription.Converter = new DateGroupConverter();
                        }
                        lcvFlights.GroupDescriptions.Add(groupDescription);
                    }
                }
            }

            // Expand/collapse only matters when groups exist.
            btnExpandCollapse.Visibility = Properties.Settings.Default.FlightViewGroupBy == FlightsViewGroup.None
                ? Visibility.Collapsed : Visibility.Visible;
        }

        private void miSortBy_Click(object sender, RoutedEventArgs e)
        {
            // Tag holds the enum value set when the menu was built. The setting is written first
            // because the refresh reads it.
            Properties.Settings.Default.FlightViewSortBy = (FlightsViewSort)((MenuItem)sender).Tag;
            RefreshSortAndGroup();
        }

        private void miGroupBy_Click(object sender, RoutedEventArgs e)
        {
            Properties.Settings.Default.FlightViewGroupBy = (FlightsViewGroup)((MenuItem)sender).Tag;
            RefreshSortAndGroup();
        }

        private void btnExpandCollapse_Click(object sender, RoutedEventArgs e)
        {
            // Tag holds the current state as a bool; SetBtnExpandCollapseValue sets it whenever
            // the DataContext changes.
            bool isExpanded = !(bool)btnExpandCollapse.Tag;
            SetBtnExpandCollapseValue(isExpanded);

            if (this.DataContext is FlightsViewModel flightsVm)
            {
                // Enumerating the view model reaches every flight, including those not realized on
                // screen.
                foreach (var flightVm in flightsVm)
                {
                    flightVm.IsExpanded = isExpanded;
                }
            }
        }

        private void SetBtnExpandCollapseValue(bool value)
        {
            // Not using FlightsViewModel.IsExpanded, because FlightView is virtualized.
            btnExpandCollapse.Tag = value;
            // The label names the action the next click performs.
            btnExpandCollapse.Content = value ? "Collapse all" : "Expand all";
        }
    }
}

/*
 * A button that opens its own context menu on left click, placed against the button according to
 * the PlacementMode property.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace SimFlightPath.Controls
{
    public class DropDownButton : Button 
    {
        #region Instance Variables

        /// <summary>
        /// When never set, this is Absolute, the enum's zero value.
        /// </summary>
        public PlacementMode PlacementMode { get; set; }
        
        #endregion Instance Variables

        #region Constructor

        public DropDownButton()
        {
            this.Click += DropDownButton_Click;
            // Stops the menu opening on right click, so the Click handler is its only way to open.
            ContextMenuService.SetIsEnabled(this, false);
        }

        #endregion Constructor 

        #region Events

        /// <summary>
        /// Event raised when DropDownButton is clicked
        /// </summary>
        private void DropDownButton_Click(object sender, RoutedEventArgs e)
        {
            // With no ContextMenu assigned, a click does nothing.
            if(this.ContextMenu != null)
            {
                this.ContextMenu.PlacementTarget = this;
                this.ContextMenu.Placement = this.PlacementMode;

                this.ContextMenu.IsOpen = true;
            }    
        }

        #endregion Events
    }
}

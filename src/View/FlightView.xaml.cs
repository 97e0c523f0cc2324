using System.Windows.Controls;

namespace SimFlightPath.View
{
    /// <summary>
    /// Interaction logic for FlightView.xaml
    /// </summary>
    public partial class FlightView : UserControl
    {
        public FlightView()
        {
            InitializeComponent();
        }
    }
}

using System.Windows.Controls;

namespace SimFlightPath.View
{
    /// <summary>
    /// Interaction logic for SimDataView.xaml
    /// </summary>
    public partial class SimDataView : UserControl
    {
        public SimDataView()
        {
            InitializeComponent();
        }
    }
}

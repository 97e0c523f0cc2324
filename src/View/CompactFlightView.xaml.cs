using System.Windows.Controls;

namespace SimFlightPath.View
{
    /// <summary>
    /// Interaction logic for CompactFlightView.xaml
    /// </summary>
    public partial class CompactFlightView : UserControl
    {
        public CompactFlightView()
        {
            InitializeComponent();
        }
    }
}

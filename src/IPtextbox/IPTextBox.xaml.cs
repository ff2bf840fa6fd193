using System.Windows.Controls;

namespace IPtextbox
{
    /// <summary>
    /// An IPv4 address in four boxes, text1 to text4.
    /// </summary>
    public partial class IPTextBox : UserControl
    {
        public IPTextBox()
        {
            InitializeComponent();
        }
    }
}

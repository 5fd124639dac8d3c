/*
 * Code-behind for the Comfirm user control; its constructor only builds the UI declared in XAML.
 */
using System.Windows;
using System.Windows.Controls;

namespace SolmeRen.Views
{
    /// <summary>
    /// Comfirm.xaml 的交互逻辑
    /// </summary>
    public partial class Comfirm : UserControl
    {
        public Comfirm()
        {
            InitializeComponent();
        }
    }
}

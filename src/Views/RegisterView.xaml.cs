/*
 * Code-behind for the RegisterView user control; its constructor only calls InitializeComponent to
 * build the UI declared in XAML.
 */
using System.Windows;
using System.Windows.Controls;
using SolmeRen.Core;
using DevExpress.Mvvm;
using SolmeRen.BCL;

namespace SolmeRen.Views
{
    /// <summary>
    /// RegisterView.xaml 的交互逻辑
    /// </summary>
    public partial class RegisterView : UserControl
    {
        public RegisterView()
        {
            InitializeComponent();
        }

       
    }
}

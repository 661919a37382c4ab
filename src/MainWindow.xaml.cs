/*
 * Builds the main window from its XAML, then gives a new view model, constructed with this window,
 * as the data context.
 */
using System.Windows;
using WatermarkRemover.ViewModels;

namespace WatermarkRemover
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
            DataContext = new MainWindowViewModel(this);
        }
    }
}

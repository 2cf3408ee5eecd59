using BatchCompressor.model;
using System.Windows;

namespace BatchCompressor
{
    /// <summary>
    /// Logique d'interaction pour LogWindow.xaml
    /// </summary>
    public partial class LogWindow : Window
    {
        /// <summary>
        /// The window's DataContext must be set to a Task; the ListBox binds to its Logs.
        /// </summary>
        public LogWindow()
        {
            InitializeComponent();
        }
    }
}

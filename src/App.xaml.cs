using System.Windows;

namespace BatchCompressor
{
    /// <summary>
    /// Logique d'interaction pour App.xaml
    /// </summary>
    public partial class App : Application
    {
        
      
    }
}

using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Newtonsoft.Json;
using Microsoft.Win32;
using System.Diagnostics.SymbolStore;
using System.Web;
using System.IO.Compression;

namespace Deliveries.DualBrowserWPF
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        
    }
}

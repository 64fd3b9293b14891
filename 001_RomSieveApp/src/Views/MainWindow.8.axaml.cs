using Avalonia.Controls;

namespace RomSieve.App.Views
{
    public partial class MainWindow : Window
    {
    }
}

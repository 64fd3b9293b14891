using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

namespace RomSieve.App.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        // Loads the AXAML layout; named controls exist only after this call.
        InitializeComponent();
    }
}

using Avalonia.Controls;
using Avalonia.Interactivity;

namespace RomSieve.App.Views;

/// <summary>The preferences dialog over a PreferencesViewModel; every change applies at once.</summary>
public partial class PreferencesWindow : Window
{
    /// <summary>Builds the dialog.</summary>
    public PreferencesWindow() => InitializeComponent();

    private void OkButton_Click(object? sender, RoutedEventArgs e) => Close();
}

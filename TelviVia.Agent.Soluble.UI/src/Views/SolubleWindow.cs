/*
 * Plain window whose layout comes entirely from its XAML markup, loaded at construction.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace TelviVia.Agent.Soluble.UI.Views;

public class SolubleWindow : Window
{
    public SolubleWindow()
    {
        InitializeComponent();
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}

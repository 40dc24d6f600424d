using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace TelviVia.Agent.UI.Common.Views;

public class PolicyWindow : Window
{
    public PolicyWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Bindings are reflection-based, resolved against the PolicyViewModelBase set as DataContext.
    /// </summary>
    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}

/*
 * Window built from its XAML markup; closing it ends the whole application.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using TelviVia.Agent.Soluble.UI.Resources.Views;

namespace TelviVia.Agent.Soluble.UI.Views;

public class RequestPrivilegesWindow : Window
{
    public RequestPrivilegesWindow()
    {
        InitializeComponent();
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
        Closed += (_, _) => (Application.Current.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.Shutdown(0);
    }
}

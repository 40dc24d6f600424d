/*
 * An Avalonia window with no logic of its own; the constructor loads its content from XAML.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace TelviVia.Agent.Soluble.UI.Views
{
    public class WireGuardVpnWindow : Window
    {
        public WireGuardVpnWindow()
        {
            // Controls declared in the markup exist only after this load runs.
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}

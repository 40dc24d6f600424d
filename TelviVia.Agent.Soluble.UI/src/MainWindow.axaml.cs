/*
 * A window that resolves its logger from the container before loading its XAML layout, holding no
 * other state.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Microsoft.Extensions.Logging;
using TelviVia.Agent.Core.DependencyInjection;

namespace TelviVia.Agent.Soluble.UI;

public class MainWindow : Window
{
  private readonly ILogger<MainWindow> _logger;

  public MainWindow()
  {
    _logger = Di.Get<ILogger<MainWindow>>();
    InitializeComponent();
  }

  private void InitializeComponent()
  {
    AvaloniaXamlLoader.Load(this);
  }
}

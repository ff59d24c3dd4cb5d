using System.Windows;
using DnsServerSentinel.Admin.ViewModels;

namespace DnsServerSentinel.Admin;

public partial class MainWindow : Window
{
    private readonly MainWindowViewModel _viewModel;

    public MainWindow()
    {
        InitializeComponent();
        _viewModel = new MainWindowViewModel();
        DataContext = _viewModel;
        Loaded += (_, _) => _viewModel.Initialize();
        // Coming back to the window picks up a service started or stopped elsewhere.
        Activated += (_, _) => _viewModel.RefreshServiceStatusSilently();
    }
}

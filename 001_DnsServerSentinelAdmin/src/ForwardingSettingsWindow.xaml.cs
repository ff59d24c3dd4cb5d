using System.Windows;
using DnsServerSentinel.Admin.Models;
using DnsServerSentinel.Admin.Services;
using DnsServerSentinel.Admin.ViewModels;

namespace DnsServerSentinel.Admin;

public partial class ForwardingSettingsWindow : Window
{
    private readonly EditableForwardingSettings _original;
    private readonly ForwardingSettingsViewModel _viewModel;

    public ForwardingSettingsWindow(EditableForwardingSettings settings)
    {
        _original = settings ?? throw new ArgumentNullException(nameof(settings));
        Settings = settings;
        _viewModel = new ForwardingSettingsViewModel(settings);
        _viewModel.CloseRequested += ViewModelCloseRequested;
        InitializeComponent();
        DataContext = _viewModel;
    }

    /// <summary>
    /// The edited settings after Save.
    /// </summary>
    public EditableForwardingSettings Settings { get; private set; }

    private void ViewModelCloseRequested(object? sender, bool? result)
    {
        if (result == true)
        {
            try
            {
                InputValidationHelper.ValidateNumericTextBindings(this);
            }
            catch (InvalidOperationException ex)
            {
                ValidationText.Text = ex.Message;
                return;
            }

            // The view model holds only part of the settings; the rest keep the values this
            // window was opened with, so saving here does not reset them.
            var edited = _viewModel.ToSettings();
            edited.MaxConcurrentForwardingQueries = _original.MaxConcurrentForwardingQueries;
            edited.MaxConcurrentUdpQueries = _original.MaxConcurrentUdpQueries;
            edited.MaxConcurrentTcpClients = _original.MaxConcurrentTcpClients;
            edited.TcpIdleTimeoutMs = _original.TcpIdleTimeoutMs;
            edited.MaxTcpQueriesPerConnection = _original.MaxTcpQueriesPerConnection;
            edited.GlobalFallbackAEnabled = _original.GlobalFallbackAEnabled;
            edited.GlobalFallbackAAddress = _original.GlobalFallbackAAddress;
            edited.GlobalFallbackAaaaEnabled = _original.GlobalFallbackAaaaEnabled;
            edited.GlobalFallbackAaaaAddress = _original.GlobalFallbackAaaaAddress;
            Settings = edited;
        }

        DialogResult = result;
    }
}

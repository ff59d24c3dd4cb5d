/*
 * Holds an editable copy of the forwarding, cache, query-size and rate-limit settings for a
 * dialog. The constructor copies every value out of the EditableForwardingSettings it is given, so
 * edits change only this view model's fields. ToSettings later builds a new settings object from
 * the current values. The Save and Cancel commands only raise CloseRequested with true or false,
 * so reading the edited values through ToSettings is left to whoever handles that event.
 */
using System;
using System.Windows.Input;
using DnsServerSentinel.Admin.Commands;
using DnsServerSentinel.Admin.Models;

namespace DnsServerSentinel.Admin.ViewModels;

public class ForwardingSettingsViewModel : ViewModelBase
{
    private bool _allowForwarding;
    private bool _cacheEnabled;
    private int _forwardTimeoutMs;
    private int _cacheMaxEntries;
    private string _upstreamServersText;
    private int _maxUdpQuerySize;
    private int _maxTcpQuerySize;
    private int _rateLimitPerMinute;
    private int _maxTrackedRateLimitClients;
    private string _recursionAllowlistText;
    private string _ignoredDomainsText;
    private bool _upstreamTcpFallback;

    public ForwardingSettingsViewModel(EditableForwardingSettings settings)
    {
        // A null settings object throws here, before any field is read.
        if (settings is null)
            throw new ArgumentNullException(nameof(settings));

        _allowForwarding = settings.AllowForwarding;
        _cacheEnabled = settings.CacheEnabled;
        _forwardTimeoutMs = settings.ForwardTimeoutMs;
        _cacheMaxEntries = settings.CacheMaxEntries;
        _upstreamServersText = settings.UpstreamServersText;
        _maxUdpQuerySize = settings.MaxUdpQuerySize;
        _maxTcpQuerySize = settings.MaxTcpQuerySize;
        _rateLimitPerMinute = settings.RateLimitPerMinute;
        _maxTrackedRateLimitClients = settings.MaxTrackedRateLimitClients;
        _recursionAllowlistText = settings.RecursionAllowlistText;
        _ignoredDomainsText = settings.IgnoredDomainsText;
        _upstreamTcpFallback = settings.UpstreamTcpFallback;
        // Both lambdas ignore the command parameter and perform no checks. A zero timeout or a
        // negative rate limit typed into a bound field therefore still raises CloseRequested with
        // true and reaches ToSettings unchanged.
        SaveCommand = new RelayCommand(_ => CloseRequested?.Invoke(this, true));
        CancelCommand = new RelayCommand(_ => CloseRequested?.Invoke(this, false));
    }

    /// <summary>
    /// The nullable bool matches the type of Window.DialogResult, so a handler can assign the event
    /// argument straight to it.
    /// </summary>
    public event EventHandler<bool?>? CloseRequested;

    public bool AllowForwarding { get => _allowForwarding; set => SetProperty(ref _allowForwarding, value); }
    public bool CacheEnabled { get => _cacheEnabled; set => SetProperty(ref _cacheEnabled, value); }
    public int ForwardTimeoutMs { get => _forwardTimeoutMs; set => SetProperty(ref _forwardTimeoutMs, value); }
    public int CacheMaxEntries { get => _cacheMaxEntries; set => SetProperty(ref _cacheMaxEntries, value); }
    public string UpstreamServersText { get => _upstreamServersText; set => SetProperty(ref _upstreamServersText, value); }
    public int MaxUdpQuerySize { get => _maxUdpQuerySize; set => SetProperty(ref _maxUdpQuerySize, value); }
    public int MaxTcpQuerySize { get => _maxTcpQuerySize; set => SetProperty(ref _maxTcpQuerySize, value); }
    public int RateLimitPerMinute { get => _rateLimitPerMinute; set => SetProperty(ref _rateLimitPerMinute, value); }
    public int MaxTrackedRateLimitClients { get => _maxTrackedRateLimitClients; set => SetProperty(ref _maxTrackedRateLimitClients, value); }
    public string RecursionAllowlistText { get => _recursionAllowlistText; set => SetProperty(ref _recursionAllowlistText, value); }
    public string IgnoredDomainsText { get => _ignoredDomainsText; set => SetProperty(ref _ignoredDomainsText, value); }
    public bool UpstreamTcpFallback { get => _upstreamTcpFallback; set => SetProperty(ref _upstreamTcpFallback, value); }

    public ICommand SaveCommand { get; }
    public ICommand CancelCommand { get; }

    /// <summary>
    /// Each call returns a fresh object, and the instance passed to the constructor is never
    /// modified. The text properties are copied as raw strings, so any splitting of server,
    /// allowlist or domain lists happens outside this class.
    /// </summary>
    public EditableForwardingSettings ToSettings() => new()
    {
        AllowForwarding = AllowForwarding,
        CacheEnabled = CacheEnabled,
        ForwardTimeoutMs = ForwardTimeoutMs,
        CacheMaxEntries = CacheMaxEntries,
        UpstreamServersText = UpstreamServersText,
        MaxUdpQuerySize = MaxUdpQuerySize,
        MaxTcpQuerySize = MaxTcpQuerySize,
        RateLimitPerMinute = RateLimitPerMinute,
        MaxTrackedRateLimitClients = MaxTrackedRateLimitClients,
        RecursionAllowlistText = RecursionAllowlistText,
        IgnoredDomainsText = IgnoredDomainsText,
        UpstreamTcpFallback = UpstreamTcpFallback
    };
}

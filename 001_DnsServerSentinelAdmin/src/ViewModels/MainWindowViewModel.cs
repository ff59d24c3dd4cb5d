/*
 * Backs the main admin window for a DNS server configuration. It loads a JSON configuration into
 * editable zones and records, edits them through commands, and writes them back with a normalized
 * bind address and port. The configuration file path is the central piece of shared state: the
 * license file, log directory and portable run command are all derived from it, so changing the
 * path refreshes the license, and LoadRecords rebuilds the zone list. Command enablement depends
 * on the selected zone or record, the license result, the update check and the service status
 * string, so the setters for those inputs re-raise CanExecuteChanged. Initialize must run once
 * after construction to read the license, load the configuration, resolve the service executable,
 * query the service status and start a background update check.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;
using DnsServerSentinel.Admin.Commands;
using DnsServerSentinel.Admin.Models;
using DnsServerSentinel.Admin.Services;
using DnsServerSentinel.Configuration.Models;
using DnsServerSentinel.Configuration.Services;

namespace DnsServerSentinel.Admin.ViewModels
{
    /// <summary>
    /// View model for the main window. Every user action is a RelayCommand bound to a private
    /// method, and failures in those methods are reported through the dialog service and
    /// StatusMessage instead of being thrown to the view.
    /// </summary>
    public class MainWindowViewModel : ViewModelBase
    {
        private readonly ConfigEditorService _configEditorService;
        private readonly ServiceAdminService _serviceAdminService;
        private readonly IDialogService _dialogService;
        private readonly LicenseService _licenseService;
        private readonly UpdateService _updateService;

        /// <summary>
        /// Shared empty collection that Records returns when no zone is selected, so bindings never
        /// receive null. Nothing is ever added to it.
        /// </summary>
        private readonly ObservableCollection<EditableDnsRecord> _emptyRecords;
        private EditableDnsRecord _selectedRecord;
        private EditableDnsZone _selectedZone;
        private string _configFilePath;
        private string _statusMessage;
        private string _bindIp;
        private int _port;
        private string _serviceStatus;
        /// <summary>
        /// _loadedBindIp and _loadedPort hold the endpoint as last loaded from or saved to the
        /// file. SaveRecords compares against them to decide whether to warn that a service restart
        /// is needed.
        /// </summary>
        private string _loadedBindIp;
        private int _loadedPort;
        /// <summary>
        /// Either a found executable path or a human-readable "not found" text, as set by
        /// RefreshResolvedServiceExePath. It is not guaranteed to be a usable path.
        /// </summary>
        private string _resolvedServiceExePath;
        private bool _useServiceMode;
        private bool _loggingEnabled;
        /// <summary>
        /// True only while LoadRecords is applying values from the file. It stops the
        /// LoggingEnabled setter from immediately writing the value it just read back to disk.
        /// </summary>
        private bool _isLoadingConfiguration;
        private bool _isUpdateAvailable;
        private UpdateInfo _availableUpdate;
        /// <summary>
        /// Starts as a free result so the license-dependent properties have something to read
        /// before RefreshLicense first runs.
        /// </summary>
        private LicenseValidationResult _licenseResult;

        /// <summary>
        /// Parameterless constructor for XAML or simple creation. It wires the concrete
        /// configuration, service-admin and dialog services.
        /// </summary>
        public MainWindowViewModel()
            : this(new ConfigEditorService(new DnsServerSentinel.Configuration.Services.JsonConfigManager()), new ServiceAdminService(), new DialogService())
        {
        }

        /// <summary>
        /// License and update services are always created here rather than injected, so only the
        /// three parameters can be replaced in tests.
        /// </summary>
        public MainWindowViewModel(ConfigEditorService configEditorService, ServiceAdminService serviceAdminService, IDialogService dialogService)
        {
            _configEditorService = configEditorService ?? throw new System.ArgumentNullException(nameof(configEditorService));
            _serviceAdminService = serviceAdminService ?? throw new System.ArgumentNullException(nameof(serviceAdminService));
            _dialogService = dialogService ?? throw new System.ArgumentNullException(nameof(dialogService));
            _licenseService = new LicenseService();
            _updateService = new UpdateService();

            // Fields are assigned directly instead of through the property setters, so no change
            // notifications, license refresh or command updates fire before the commands below
            // exist.
            Zones = new ObservableCollection<EditableDnsZone>();
            ApplicationVersion = "v" + GetApplicationVersion();
            // Record type names offered to the editor's type selector. The order here is the order
            // shown.
            RecordTypes = new[] { "A", "AAAA", "CNAME", "TXT", "MX", "NS", "SOA", "PTR", "SRV", "CAA", "DS", "DNSKEY", "RRSIG", "NSEC", "NAPTR" };
            _emptyRecords = new ObservableCollection<EditableDnsRecord>();
            // The default path is the portable config under the current working directory, not the
            // system path, so a fresh start edits the portable file.
            _configFilePath = ConfigPathProvider.GetPortableConfigFilePath(Environment.CurrentDirectory);
            _bindIp = "0.0.0.0";
            _port = 53;
            _serviceStatus = "Unknown";
            _statusMessage = "Ready";
            _loadedBindIp = _bindIp;
            _loadedPort = _port;
            _resolvedServiceExePath = string.Empty;
            _useServiceMode = false;
            _loggingEnabled = false;
            _isLoadingConfiguration = false;
            _licenseResult = LicenseValidationResult.Free("No license installed.");

            // Each command's second lambda is its CanExecute predicate. The predicates read live
            // state, so they are only re-evaluated when the matching RaiseCanExecuteChanged call
            // is made elsewhere in this class.
            AddRecordCommandInternal = new RelayCommand(_ => AddRecord(), _ => SelectedZone != null);
            DeleteRecordCommandInternal = new RelayCommand(_ => DeleteRecord(), _ => SelectedRecord != null);
            AddZoneCommandInternal = new RelayCommand(_ => AddZone());
            // Deleting a zone requires at least two zones, so the configuration always keeps one
            // zone.
            DeleteZoneCommandInternal = new RelayCommand(_ => DeleteZone(), _ => SelectedZone != null && Zones.Count > 1);
            ZoneNameServersCommandInternal = new RelayCommand(_ => OpenZoneNameServers(), _ => SelectedZone != null);
            SaveCommandInternal = new RelayCommand(_ => SaveRecords());
            ForwardingSettingsCommandInternal = new RelayCommand(_ => OpenForwardingSettings());
            SettingsCommandInternal = new RelayCommand(_ => OpenSettings());
            // The license settings entry is enabled only in free mode. Once a pro license
            // validates, this command disables itself after RefreshLicense.
            LicenseSettingsCommandInternal = new RelayCommand(_ => OpenLicenseSettings(), _ => IsFreeLicensedMode);
            // Enabled only after CheckForUpdatesAsync has found an update and raised this
            // command's CanExecuteChanged.
            OpenUpdateCommandInternal = new RelayCommand(_ => OpenUpdate(), _ => _isUpdateAvailable);
            StatisticsCommandInternal = new RelayCommand(_ => OpenStatistics());
            LogViewerCommandInternal = new RelayCommand(_ => OpenLogViewer());
            StructuredRecordEditorCommandInternal = new RelayCommand(_ => OpenStructuredRecordEditor(), _ => SelectedRecord != null);
            ReloadCommandInternal = new RelayCommand(_ => LoadRecords());
            OpenConfigFolderCommandInternal = new RelayCommand(_ => OpenConfigFolder());
            UseSystemConfigCommandInternal = new RelayCommand(_ => UseSystemConfig(), _ => false);
            ChooseConfigFileCommandInternal = new RelayCommand(_ => ChooseConfigFile(), _ => true);
            CreatePortableConfigCommandInternal = new RelayCommand(_ => CreatePortableConfig(), _ => true);
            // Launching needs a non-blank config path. The ConfigFilePath setter re-raises this
            // command's state when the path changes.
            LaunchPortableCommandInternal = new RelayCommand(_ => LaunchPortable(), _ => !string.IsNullOrWhiteSpace(ConfigFilePath));
            OpenLatestLogCommandInternal = new RelayCommand(_ => OpenLatestLog());
            InstallServiceCommandInternal = new RelayCommand(_ => InstallService(), _ => CanInstallService());
            UninstallServiceCommandInternal = new RelayCommand(_ => UninstallService(), _ => CanUninstallService());
            StartServiceCommandInternal = new RelayCommand(_ => StartService(), _ => CanStartService());
            StopServiceCommandInternal = new RelayCommand(_ => StopService(), _ => CanStopService());
            RefreshServiceStatusCommandInternal = new RelayCommand(_ => RefreshServiceStatus());
        }

        public ObservableCollection<EditableDnsZone> Zones { get; }

        public string[] RecordTypes { get; }

        public string ApplicationVersion { get; }

        /// <summary>
        /// The selected zone's own collection, so adding or removing through Records edits that
        /// zone directly. With no zone selected it falls back to the empty collection.
        /// </summary>
        public ObservableCollection<EditableDnsRecord> Records
        {
            get { return SelectedZone?.Records ?? _emptyRecords; }
        }

        public EditableDnsZone SelectedZone
        {
            get { return _selectedZone; }
            set
            {
                // When the zone changes, the record list the view shows also changes. Records is
                // re-announced and the first record of the new zone (or null) is selected, then
                // the commands that depend on a zone are re-evaluated.
                if (SetProperty(ref _selectedZone, value))
                {
                    OnPropertyChanged(nameof(Records));
                    SelectedRecord = Records.FirstOrDefault();
                    DeleteZoneCommandInternal.RaiseCanExecuteChanged();
                    AddRecordCommandInternal.RaiseCanExecuteChanged();
                    ZoneNameServersCommandInternal.RaiseCanExecuteChanged();
                }
            }
        }

        public EditableDnsRecord SelectedRecord
        {
            get { return _selectedRecord; }
            set
            {
                if (SetProperty(ref _selectedRecord, value))
                {
                    DeleteRecordCommandInternal.RaiseCanExecuteChanged();
                    StructuredRecordEditorCommandInternal.RaiseCanExecuteChanged();
                }
            }
        }

        public string ConfigFilePath
        {
            get { return _configFilePath; }
            set
            {
                // The log directory, license path, scope text and run command all derive from this
                // path, so each is re-announced. The license is then reloaded from the new
                // location, which may switch between free and pro.
                if (SetProperty(ref _configFilePath, value))
                {
                    OnPropertyChanged(nameof(ConfigScopeText));
                    OnPropertyChanged(nameof(CurrentLogDirectoryPath));
                    OnPropertyChanged(nameof(CurrentLicenseFilePath));
                    OnPropertyChanged(nameof(PortableRunCommandText));
                    // The null-conditional call allows this setter to run before the command has
                    // been created.
                    LaunchPortableCommandInternal?.RaiseCanExecuteChanged();
                    RefreshLicense();
                }
            }
        }

        public string ConfigScopeText
        {
            // Compares full paths against the default system config path. Any other file,
            // including one chosen by hand, is reported as portable.
            get { return IsSystemConfigSelected() ? "System service configuration" : "Portable / project configuration"; }
        }

        public Visibility UpdateNotificationVisibility
        {
            get { return _isUpdateAvailable ? Visibility.Visible : Visibility.Collapsed; }
        }

        public string UpdateStatusText
        {
            // Empty until an update is found. It uses the version string exactly as the update
            // service returned it.
            get { return _availableUpdate != null ? "Update " + _availableUpdate.Version + " available" : string.Empty; }
        }

        public string UpdateTooltipText
        {
            get
            {
                if (_availableUpdate == null)
                {
                    return "Check for updates";
                }

                // A blank summary falls back to a generic link prompt rather than an empty
                // tooltip.
                return !string.IsNullOrWhiteSpace(_availableUpdate.Summary) ? _availableUpdate.Summary : "Open download page";
            }
        }

        public bool UseServiceMode
        {
            get { return _useServiceMode; }
            // The setter is private, and neither the setter nor the two visibility properties
            // below raise change notifications for each other.
            private set { SetProperty(ref _useServiceMode, value); }
        }

        public string ModeTitle
        {
            get { return "Portable"; }
        }

        public Visibility ServiceModeVisibility
        {
            get { return UseServiceMode ? Visibility.Visible : Visibility.Collapsed; }
        }

        public Visibility PortableModeVisibility
        {
            get { return UseServiceMode ? Visibility.Collapsed : Visibility.Visible; }
        }

        public string CurrentLogDirectoryPath
        {
            get { return ConfigPathProvider.GetLogDirectoryForConfigFile(ConfigFilePath); }
        }

        public string CurrentLicenseFilePath
        {
            get { return ConfigPathProvider.GetLicenseFilePathForConfigFile(ConfigFilePath); }
        }

        /// <summary>
        /// Recomputed through MachineIdProvider on every read. RefreshLicense re-announces it
        /// alongside the other license properties.
        /// </summary>
        public string MachineId
        {
            get { return MachineIdProvider.GetMachineId(); }
        }

        public bool IsProLicensed
        {
            get { return _licenseResult.IsPro; }
        }

        public bool IsFreeLicensedMode
        {
            get { return !IsProLicensed; }
        }

        public string LicenseStatusText
        {
            // Pro licenses show the status text from the validation result. Free mode always shows
            // the fixed 48-hour restart notice regardless of the message.
            get { return IsProLicensed ? _licenseResult.Status : "Free, restart after 48 hours"; }
        }

        public string LicenseDetailText
        {
            get
            {
                // Without a payload there is nothing to list, so the validation message is shown
                // together with the free-runtime note. This covers a missing file as well as a
                // rejected key.
                var payload = _licenseResult.Payload;
                if (payload is null)
                {
                    return _licenseResult.Message + Environment.NewLine + "Free runtime: 48 hours per server start.";
                }

                // The expiry is converted to local time and shown as a date only. A missing expiry
                // reads "Never", for example a payload without ExpiresAt shows "Expires: Never".
                var expires = payload.ExpiresAt.HasValue
                    ? payload.ExpiresAt.Value.ToLocalTime().ToString("yyyy-MM-dd")
                    : "Never";

                return "Licensed to " + payload.Customer + Environment.NewLine
                    + "Email: " + payload.Email + Environment.NewLine
                    + "Machine ID: " + payload.MachineId + Environment.NewLine
                    + "Edition: " + payload.Edition + Environment.NewLine
                    + "Expires: " + expires;
            }
        }

        public string LicenseBadgeBackground
        {
            // Light green for pro and light red for free, matching the service badge colours for
            // running and stopped.
            get { return IsProLicensed ? "#DCFCE7" : "#FEE2E2"; }
        }

        public bool LoggingEnabled
        {
            get { return _loggingEnabled; }
            set
            {
                // Returns early when the value did not change, so rebinding the same value never
                // triggers a file write.
                if (!SetProperty(ref _loggingEnabled, value))
                {
                    return;
                }

                // The run command text includes --logs only when logging is on, so it must be
                // re-announced on every change.
                OnPropertyChanged(nameof(PortableRunCommandText));
                // During LoadRecords the value comes from the file itself. Saving it back then
                // would be a pointless write to the file being read.
                if (!_isLoadingConfiguration)
                {
                    SaveLoggingEnabled();
                }
            }
        }

        public string PortableRunCommandText
        {
            get
            {
                // Probes for the service executable on every read, so the text follows a build or
                // install without needing a refresh.
                var serviceExe = _serviceAdminService.TryFindServiceExecutablePath();
                var quotedConfig = "\"" + ConfigFilePath + "\"";
                var quotedLogPath = "\"" + CurrentLogDirectoryPath + "\"";

                // When a built executable exists, the text is a PowerShell-style call (& "path")
                // that runs it directly with the portable arguments.
                if (!string.IsNullOrWhiteSpace(serviceExe) && File.Exists(serviceExe))
                {
                    return "& \"" + serviceExe + "\" --portable --config " + quotedConfig + BuildPortableLogArgument(quotedLogPath);
                }

                // Otherwise it falls back to dotnet run on the service project. If no project is
                // found it still shows a relative default path, so the text is never empty, while
                // BuildPortableProcessStartInfo throws in the same situation.
                var serviceProject = FindServiceProjectPath() ?? ".\\DnsServerSentinel.Service\\DnsServerSentinel.Service.csproj";
                return "dotnet run --project \"" + serviceProject + "\" -- --portable --config " + quotedConfig + BuildPortableLogArgument(quotedLogPath);
            }
        }

        public string BindIp
        {
            get { return _bindIp; }
            set { SetProperty(ref _bindIp, value); }
        }

        public int Port
        {
            get { return _port; }
            // Any integer is accepted while editing. Zero or negative values become 53 at save,
            // and values above 65535 are rejected by ValidateEndpoint.
            set { SetProperty(ref _port, value); }
        }

        public string ServiceStatus
        {
            get { return _serviceStatus; }
            set
            {
                // The icon, badge colours and the start, stop, install and uninstall predicates
                // all read this string, so a change re-announces them and re-evaluates those
                // commands.
                if (SetProperty(ref _serviceStatus, value))
                {
                    OnPropertyChanged(nameof(ServiceStatusIcon));
                    OnPropertyChanged(nameof(ServiceStatusBadgeBackground));
                    OnPropertyChanged(nameof(ServiceStatusIconForeground));
                    RaiseServiceCommandStates();
                }
            }
        }

        public string ServiceStatusIcon
        {
            get
            {
                // Comparisons ignore case, so "running" and "RUNNING" match as well. Any status
                // other than Running or Stopped gets the third glyph.
                if (string.Equals(ServiceStatus, "Running", System.StringComparison.OrdinalIgnoreCase))
                {
                    return "\uE768";
                }
                if (string.Equals(ServiceStatus, "Stopped", System.StringComparison.OrdinalIgnoreCase))
                {
                    return "\uE71A";
                }
                return "\uE9F9";
            }
        }

        public string ServiceStatusBadgeBackground
        {
            get
            {
                if (string.Equals(ServiceStatus, "Running", System.StringComparison.OrdinalIgnoreCase))
                {
                    return "#DCFCE7";
                }
                if (string.Equals(ServiceStatus, "Stopped", System.StringComparison.OrdinalIgnoreCase))
                {
                    return "#FEE2E2";
                }
                // Neutral colour for any status other than Running or Stopped, such as the initial
                // "Unknown" or "Not Installed".
                return "#EEF2FF";
            }
        }

        public string ServiceStatusIconForeground
        {
            get
            {
                if (string.Equals(ServiceStatus, "Running", System.StringComparison.OrdinalIgnoreCase))
                {
                    return "#16A34A";
                }
                if (string.Equals(ServiceStatus, "Stopped", System.StringComparison.OrdinalIgnoreCase))
                {
                    return "#DC2626";
                }
                return "#4F46E5";
            }
        }

        public string ResolvedServiceExePath
        {
            get { return _resolvedServiceExePath; }
            set
            {
                // CanInstallService probes the executable path, so a change in the resolved path
                // re-evaluates the service commands.
                if (SetProperty(ref _resolvedServiceExePath, value))
                {
                    RaiseServiceCommandStates();
                }
            }
        }

        public string StatusMessage
        {
            get { return _statusMessage; }
            set { SetProperty(ref _statusMessage, value); }
        }

        /// <summary>
        /// Public ICommand views for bindings. The private RelayCommand properties below stay typed
        /// so this class can call RaiseCanExecuteChanged on them.
        /// </summary>
        public ICommand AddRecordCommand { get { return AddRecordCommandInternal; } }
        public ICommand DeleteRecordCommand { get { return DeleteRecordCommandInternal; } }
        public ICommand AddZoneCommand { get { return AddZoneCommandInternal; } }
        public ICommand DeleteZoneCommand { get { return DeleteZoneCommandInternal; } }
        public ICommand ZoneNameServersCommand { get { return ZoneNameServersCommandInternal; } }
        public ICommand SaveCommand { get { return SaveCommandInternal; } }
        public ICommand ForwardingSettingsCommand { get { return ForwardingSettingsCommandInternal; } }
        public ICommand SettingsCommand { get { return SettingsCommandInternal; } }
        public ICommand LicenseSettingsCommand { get { return LicenseSettingsCommandInternal; } }
        public ICommand OpenUpdateCommand { get { return OpenUpdateCommandInternal; } }
        public ICommand StatisticsCommand { get { return StatisticsCommandInternal; } }
        public ICommand LogViewerCommand { get { return LogViewerCommandInternal; } }
        public ICommand StructuredRecordEditorCommand { get { return StructuredRecordEditorCommandInternal; } }
        public ICommand ReloadCommand { get { return ReloadCommandInternal; } }
        public ICommand OpenConfigFolderCommand { get { return OpenConfigFolderCommandInternal; } }
        public ICommand UseSystemConfigCommand { get { return UseSystemConfigCommandInternal; } }
        public ICommand ChooseConfigFileCommand { get { return ChooseConfigFileCommandInternal; } }
        public ICommand CreatePortableConfigCommand { get { return CreatePortableConfigCommandInternal; } }
        public ICommand LaunchPortableCommand { get { return LaunchPortableCommandInternal; } }
        public ICommand OpenLatestLogCommand { get { return OpenLatestLogCommandInternal; } }
        public ICommand InstallServiceCommand { get { return InstallServiceCommandInternal; } }
        public ICommand UninstallServiceCommand { get { return UninstallServiceCommandInternal; } }
        public ICommand StartServiceCommand { get { return StartServiceCommandInternal; } }
        public ICommand StopServiceCommand { get { return StopServiceCommandInternal; } }
        public ICommand RefreshServiceStatusCommand { get { return RefreshServiceStatusCommandInternal; } }

        private RelayCommand AddRecordCommandInternal { get; }
        private RelayCommand DeleteRecordCommandInternal { get; }
        private RelayCommand AddZoneCommandInternal { get; }
        private RelayCommand DeleteZoneCommandInternal { get; }
        private RelayCommand ZoneNameServersCommandInternal { get; }
        private RelayCommand SaveCommandInternal { get; }
        private RelayCommand ForwardingSettingsCommandInternal { get; }
        private RelayCommand SettingsCommandInternal { get; }
        private RelayCommand LicenseSettingsCommandInternal { get; }
        private RelayCommand OpenUpdateCommandInternal { get; }
        private RelayCommand StatisticsCommandInternal { get; }
        private RelayCommand LogViewerCommandInternal { get; }
        private RelayCommand StructuredRecordEditorCommandInternal { get; }
        private RelayCommand ReloadCommandInternal { get; }
        private RelayCommand OpenConfigFolderCommandInternal { get; }
        private RelayCommand UseSystemConfigCommandInternal { get; }
        private RelayCommand ChooseConfigFileCommandInternal { get; }
        private RelayCommand CreatePortableConfigCommandInternal { get; }
        private RelayCommand LaunchPortableCommandInternal { get; }
        private RelayCommand OpenLatestLogCommandInternal { get; }
        private RelayCommand InstallServiceCommandInternal { get; }
        private RelayCommand UninstallServiceCommandInternal { get; }
        private RelayCommand StartServiceCommandInternal { get; }
        private RelayCommand StopServiceCommandInternal { get; }
        private RelayCommand RefreshServiceStatusCommandInternal { get; }

        /// <summary>
        /// Order matters. The license is read first so that LoadRecords and the service checks see
        /// the right license state. The executable path is resolved before the status so the
        /// install predicate is current when the status setter re-raises commands.
        /// </summary>
        public void Initialize()
        {
            try
            {
                RefreshLicense();
                // LoadRecords catches its own exceptions, so the catch below mainly covers the
                // license and service-status steps.
                LoadRecords();
                RefreshResolvedServiceExePath();
                RefreshServiceStatus();
                // The update check runs without being awaited. It catches everything itself, so a
                // failure there never reaches this try block.
                _ = CheckForUpdatesAsync();
            }
            catch (System.Exception ex)
            {
                StatusMessage = "Load failed";
                _dialogService.ShowError(ex.Message, "Configuration error");
            }
        }

        /// <summary>
        /// Same refresh as RefreshServiceStatus plus a license reload, but it swallows all errors
        /// and leaves StatusMessage untouched, so it can be called repeatedly without showing
        /// dialogs.
        /// </summary>
        public void RefreshServiceStatusSilently()
        {
            try
            {
                RefreshLicense();
                RefreshResolvedServiceExePath();
                ServiceStatus = _serviceAdminService.GetServiceStatus();
            }
            catch
            {
                // Ignore status refresh errors
            }
        }

        public void RefreshLicense()
        {
            // The license is always loaded from the path derived from the current config file, so
            // switching configs also switches licenses.
            _licenseResult = _licenseService.LoadAndValidate(CurrentLicenseFilePath);
            OnPropertyChanged(nameof(CurrentLicenseFilePath));
            OnPropertyChanged(nameof(MachineId));
            OnPropertyChanged(nameof(IsProLicensed));
            OnPropertyChanged(nameof(IsFreeLicensedMode));
            OnPropertyChanged(nameof(LicenseStatusText));
            OnPropertyChanged(nameof(LicenseDetailText));
            OnPropertyChanged(nameof(LicenseBadgeBackground));
            // The license settings command depends on free mode, and the service commands are
            // re-evaluated along with the other command states.
            LicenseSettingsCommandInternal.RaiseCanExecuteChanged();
            RaiseServiceCommandStates();
        }

        /// <summary>
        /// Returns the install result itself. The view model's own state is rebuilt from disk by
        /// RefreshLicense, so the displayed license reflects the file as read back afterwards.
        /// </summary>
        public LicenseValidationResult InstallLicense(string licenseKey)
        {
            var result = _licenseService.Install(CurrentLicenseFilePath, licenseKey);
            RefreshLicense();
            return result;
        }

        public void RemoveLicense()
        {
            // Deletes the license file for the current config, then reloads, which normally drops
            // the state to the free result.
            _licenseService.Remove(CurrentLicenseFilePath);
            RefreshLicense();
        }

        private void AddRecord()
        {
            // With no zone selected, a new zone is created first so the record has a home. The
            // second check covers the case where no zone ended up selected.
            if (SelectedZone == null)
            {
                AddZone();
            }

            if (SelectedZone == null)
            {
                return;
            }

            var record = new EditableDnsRecord();
            // A blank record is added to the selected zone's own collection. Records is
            // re-announced because it may have been the shared empty collection until a zone
            // existed.
            SelectedZone.Records.Add(record);
            OnPropertyChanged(nameof(Records));
            SelectedRecord = record;
            StatusMessage = "New record added";
        }

        private void DeleteRecord()
        {
            if (SelectedRecord == null)
            {
                return;
            }

            // The user must confirm. Declining leaves the list and the selection unchanged.
            if (!_dialogService.Confirm("Delete the selected record?", "Delete record"))
            {
                return;
            }

            var target = SelectedRecord;
            // Removes from the selected zone's collection, then selects its first remaining
            // record, or null when the zone is now empty.
            Records.Remove(target);
            SelectedRecord = Records.FirstOrDefault();
            StatusMessage = "Record removed";
        }

        private void AddZone()
        {
            // Picks the first unused name, ignoring case. For example, with "new.local" and
            // "new2.local" taken, the loop tries "new2.local" and then settles on "new3.local".
            var zoneName = "new.local";
            var suffix = 2;
            while (Zones.Any(x => string.Equals(x.Name, zoneName, System.StringComparison.OrdinalIgnoreCase)))
            {
                zoneName = "new" + suffix.ToString() + ".local";
                suffix++;
            }

            var zone = new EditableDnsZone { Name = zoneName };
            // The serial is generated before the zone is added, so the new zone does not count
            // itself when searching for same-day serials.
            zone.Soa.Serial = GenerateNextSoaSerial();
            Zones.Add(zone);
            // Selecting the new zone also selects its first record (none yet) and refreshes the
            // zone-dependent commands through the SelectedZone setter.
            SelectedZone = zone;
            StatusMessage = "New zone added";
            DeleteZoneCommandInternal.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Produces a date-based SOA serial of the form yyyyMMddNN. If any zone already has a
        /// serial starting with today's yyyyMMdd, the highest one plus one is returned, so a zone
        /// at yyyyMMdd03 makes the next one yyyyMMdd04. Otherwise the result is today's date
        /// followed by 01. The ten-digit value fits in a uint.
        /// </summary>
        private uint GenerateNextSoaSerial()
        {
            var q = System.DateTime.Now.ToString("yyyyMMdd");
            uint maxSameDay = 0;
            foreach (var z in Zones)
            {
                // The match is on the decimal text prefix, so serials not in date form from other
                // zones are ignored unless their digits happen to start with today's date.
                if (z.Soa.Serial.ToString().StartsWith(q, System.StringComparison.Ordinal))
                {
                    if (z.Soa.Serial > maxSameDay)
                    {
                        maxSameDay = z.Soa.Serial;
                    }
                }
            }

            if (maxSameDay > 0)
            {
                return maxSameDay + 1;
            }

            return uint.Parse(q + "01");
        }

        private void DeleteZone()
        {
            // Repeats the command's predicate so a direct call cannot delete the last remaining
            // zone.
            if (SelectedZone == null || Zones.Count <= 1)
            {
                return;
            }

            if (!_dialogService.Confirm("Delete the selected zone and all its records?", "Delete zone"))
            {
                return;
            }

            var target = SelectedZone;
            // The index is taken before removal so the selection can stay in place. With three
            // zones, deleting the last one (index 2) gives Min(2, 1) = 1 and selects the new last
            // zone, while deleting index 0 selects the zone that moved into index 0.
            var index = Zones.IndexOf(target);
            Zones.Remove(target);
            SelectedZone = Zones.Count > 0 ? Zones[System.Math.Min(index, Zones.Count - 1)] : null;
            StatusMessage = "Zone removed";
            DeleteZoneCommandInternal.RaiseCanExecuteChanged();
            ZoneNameServersCommandInternal.RaiseCanExecuteChanged();
        }

        private void OpenZoneNameServers()
        {
            if (SelectedZone == null)
            {
                return;
            }

            // The dialog edits the selected zone object directly, so any changes it makes are
            // already in memory. A true result only updates the status text, and nothing is
            // written until Save.
            var window = new ZoneNameServersWindow(SelectedZone)
            {
                Owner = Application.Current.MainWindow
            };

            if (window.ShowDialog() != true)
            {
                return;
            }

            StatusMessage = "Zone name server settings updated";
        }

        private void SaveRecords()
        {
            try
            {
                // The configuration directory is created first so that saving to a new portable
                // location does not fail on a missing folder.
                EnsureConfigDirectory();

                var bindIp = string.IsNullOrWhiteSpace(BindIp) ? "0.0.0.0" : BindIp.Trim();
                var port = Port <= 0 ? 53 : Port;
                ValidateEndpoint(bindIp, port);
                // Compares with the last loaded or saved endpoint rather than the current fields.
                // For example, loading port 53 and saving 5353 gives true and produces the restart
                // notice.
                var endpointChanged = !string.Equals(_loadedBindIp, bindIp, System.StringComparison.OrdinalIgnoreCase) || _loadedPort != port;

                // Writes the endpoint and every zone in the current in-memory collection to the
                // selected file.
                _configEditorService.SaveConfiguration(ConfigFilePath, bindIp, port, Zones);

                // The baseline and visible fields take the normalized values, so a following save
                // with no edits reports no endpoint change.
                _loadedBindIp = bindIp;
                _loadedPort = port;
                BindIp = bindIp;
                Port = port;

                StatusMessage = "Configuration saved";

                var message = "Configuration saved successfully.";
                if (endpointChanged)
                {
                    message = "Configuration saved successfully. Bind IP or Port changed, so restart the service to apply the new listener endpoint.";
                }

                _dialogService.ShowInfo(message, "Save complete");
            }
            catch (System.Exception ex)
            {
                StatusMessage = "Save failed";
                _dialogService.ShowError(ex.Message, "Save error");
            }
        }

        private void OpenForwardingSettings()
        {
            try
            {
                EnsureConfigDirectory();
                // Forwarding settings are read from the file at the moment the dialog opens, not
                // from in-memory state, and are saved separately from zones and endpoint.
                var current = _configEditorService.LoadForwardingSettings(ConfigFilePath);
                var window = new ForwardingSettingsWindow(current)
                {
                    Owner = Application.Current.MainWindow
                };

                // Cancel leaves the file unchanged. Only a true dialog result writes
                // window.Settings back.
                if (window.ShowDialog() != true)
                {
                    return;
                }

                _configEditorService.SaveForwardingSettings(ConfigFilePath, window.Settings);
                StatusMessage = "Forwarding settings saved";
                _dialogService.ShowInfo("Forwarding and cache settings saved successfully. The running service will reload them automatically if file watching is active.", "Forwarding / Cache");
            }
            catch (System.Exception ex)
            {
                StatusMessage = "Forwarding settings failed";
                _dialogService.ShowError(ex.Message, "Forwarding / Cache error");
            }
        }

        private void OpenSettings()
        {
            // The settings window receives this view model itself, so it can call the license
            // methods and read the shared properties directly.
            var window = new SettingsWindow(this)
            {
                Owner = Application.Current.MainWindow
            };

            window.ShowDialog();
        }

        private async System.Threading.Tasks.Task CheckForUpdatesAsync()
        {
            try
            {
                // Passes the raw version without the "v" prefix used for display. A null result
                // means no update is available and leaves every update property unchanged.
                var result = await _updateService.CheckForUpdateAsync(GetApplicationVersion(), default(System.Threading.CancellationToken));
                if (result == null)
                {
                    return;
                }

                // The update is stored before the flag and notifications so the text and tooltip
                // getters see it when re-read. The command's enabled state is then re-evaluated.
                _availableUpdate = result;
                _isUpdateAvailable = true;
                OnPropertyChanged(nameof(UpdateNotificationVisibility));
                OnPropertyChanged(nameof(UpdateStatusText));
                OnPropertyChanged(nameof(UpdateTooltipText));
                OpenUpdateCommandInternal.RaiseCanExecuteChanged();
            }
            catch
            {
                // Silent fail — update check is non-critical
            }
        }

        private void OpenUpdate()
        {
            if (_availableUpdate == null)
            {
                return;
            }

            // Prefers the download URL and falls back to the release notes URL. If both are blank,
            // nothing happens.
            var targetUrl = !string.IsNullOrWhiteSpace(_availableUpdate.DownloadUrl) ? _availableUpdate.DownloadUrl : _availableUpdate.ReleaseNotesUrl;
            if (string.IsNullOrWhiteSpace(targetUrl))
            {
                return;
            }

            // UseShellExecute lets the operating system open the URL with its default handler.
            Process.Start(new ProcessStartInfo
            {
                FileName = targetUrl,
                UseShellExecute = true
            });
        }

        private void OpenLicenseSettings()
        {
            // The same settings window opened on the "License" section. The command is only
            // enabled in free mode.
            var window = new SettingsWindow(this, "License")
            {
                Owner = Application.Current.MainWindow
            };

            window.ShowDialog();
        }

        private void OpenStatistics()
        {
            // Statistics and the log viewer both read from the log directory derived from the
            // current config path.
            var window = new StatisticsWindow(CurrentLogDirectoryPath)
            {
                Owner = Application.Current.MainWindow
            };

            window.ShowDialog();
        }

        private void OpenLogViewer()
        {
            var window = new LogViewerWindow(CurrentLogDirectoryPath)
            {
                Owner = Application.Current.MainWindow
            };

            window.ShowDialog();
        }

        private void OpenStructuredRecordEditor()
        {
            if (SelectedRecord == null)
            {
                return;
            }

            // The editor works on the selected record object directly, so its edits show in the
            // list without a reload. As with other in-memory edits, they are only persisted by
            // Save.
            var window = new StructuredRecordEditorWindow(SelectedRecord)
            {
                Owner = Application.Current.MainWindow
            };

            window.ShowDialog();
        }

        private void LoadRecords()
        {
            try
            {
                // The flag is raised before any property is assigned so the LoggingEnabled setter
                // does not write back. The finally block always clears it, even after a failure.
                _isLoadingConfiguration = true;
                EnsureConfigDirectory();
                // If the file is missing, an example config may be copied into place so the load
                // below has content.
                EnsureInitialConfigFile();
                // Cleared before reading, so zones from a previously selected file never mix with
                // the new one. If Load throws, the list stays empty and no zone stays selected.
                Zones.Clear();
                SelectedZone = null;

                var config = _configEditorService.Load(ConfigFilePath);
                BindIp = string.IsNullOrWhiteSpace(config.ServerSettings?.BindIp) ? "0.0.0.0" : config.ServerSettings.BindIp.Trim();
                // With ServerSettings null the lifted comparison is false, so the port falls back
                // to 53, just as for a stored port of 0 or below.
                Port = config.ServerSettings?.Port > 0 ? config.ServerSettings.Port : 53;
                LoggingEnabled = config.ServerSettings != null && config.ServerSettings.LoggingEnabled;
                // The baseline is taken from the normalized values, so the first save only reports
                // an endpoint change if the user actually edits them.
                _loadedBindIp = BindIp;
                _loadedPort = Port;

                // Zones are read with a second call to the configuration service on the same path.
                foreach (var zone in _configEditorService.LoadZones(ConfigFilePath))
                {
                    Zones.Add(zone);
                }

                // Selecting the first zone also selects its first record through the SelectedZone
                // setter. The explicit record assignment that follows keeps the same result.
                SelectedZone = Zones.FirstOrDefault();
                SelectedRecord = Records.FirstOrDefault();

                // The message reflects whether a file exists after the example copy, so "New
                // configuration ready" means neither the file nor an example was found.
                StatusMessage = File.Exists(ConfigFilePath) ? "Configuration loaded" : "New configuration ready";
                DeleteZoneCommandInternal.RaiseCanExecuteChanged();
                OnPropertyChanged(nameof(ConfigScopeText));
                OnPropertyChanged(nameof(CurrentLogDirectoryPath));
                OnPropertyChanged(nameof(PortableRunCommandText));
            }
            catch (System.Exception ex)
            {
                StatusMessage = "Load failed";
                _dialogService.ShowError(ex.Message, "Load error");
            }
            finally
            {
                _isLoadingConfiguration = false;
            }
        }

        private void EnsureInitialConfigFile()
        {
            // Never replaces an existing configuration. The copy below also passes overwrite
            // false.
            if (File.Exists(ConfigFilePath))
            {
                return;
            }

            // Without an example file or a usable directory, the method quietly does nothing and
            // the load proceeds with whatever the service returns for a missing file.
            var examplePath = FindExampleConfigFilePath();
            if (string.IsNullOrWhiteSpace(examplePath) || !File.Exists(examplePath))
            {
                return;
            }

            var directoryPath = Path.GetDirectoryName(ConfigFilePath);
            if (string.IsNullOrWhiteSpace(directoryPath))
            {
                return;
            }

            Directory.CreateDirectory(directoryPath);
            File.Copy(examplePath, ConfigFilePath, false);
        }

        private static string FindExampleConfigFilePath()
        {
            var fileName = "dns-config.example.json";
            // Checked in order: the application's base directory, then the working directory and
            // up to three of its parents. The first existing file wins.
            var candidates = new[]
            {
                Path.Combine(System.AppContext.BaseDirectory, fileName),
                Path.Combine(Environment.CurrentDirectory, fileName),
                Path.Combine(Environment.CurrentDirectory, "..", fileName),
                Path.Combine(Environment.CurrentDirectory, "..", "..", fileName),
                Path.Combine(Environment.CurrentDirectory, "..", "..", "..", fileName)
            };

            foreach (var candidate in candidates)
            {
                // Each candidate is normalized to a full path, so the ".." segments are resolved
                // before checking and the returned path is absolute.
                var fullPath = Path.GetFullPath(candidate);
                if (File.Exists(fullPath))
                {
                    return fullPath;
                }
            }

            return null;
        }

        private void UseSystemConfig()
        {
            // Switching to the system path reloads the license through the setter, then the zones
            // are reloaded. The status text is set last so it replaces LoadRecords' own message.
            ConfigFilePath = ConfigPathProvider.GetDefaultConfigFilePath();
            LoadRecords();
            StatusMessage = "System configuration selected";
        }

        private void UsePortableConfig()
        {
            // Only switches back when the system file is active. Any other chosen file is kept and
            // simply reloaded.
            if (IsSystemConfigSelected())
            {
                ConfigFilePath = ConfigPathProvider.GetPortableConfigFilePath(Environment.CurrentDirectory);
            }
            LoadRecords();
            StatusMessage = "Portable mode selected";
        }

        private void ChooseConfigFile()
        {
            // CheckFileExists limits the choice to existing files. The initial folder falls back
            // to the working directory when the current config folder is missing.
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Choose DNS Server Sentinel configuration",
                Filter = "DNS configuration (*.json)|*.json|All files (*.*)|*.*",
                CheckFileExists = true,
                Multiselect = false,
                InitialDirectory = GetSafeInitialDirectory(ConfigFilePath)
            };

            if (dialog.ShowDialog() != true)
            {
                return;
            }

            // Assigning the path first refreshes the license and derived paths, then the zones are
            // reloaded from the chosen file.
            ConfigFilePath = dialog.FileName;
            LoadRecords();
            StatusMessage = "Portable configuration selected";
        }

        private void CreatePortableConfig()
        {
            // The portable folder is created before the dialog opens so the dialog can start in
            // it.
            var directoryPath = ConfigPathProvider.GetPortableConfigDirectory(Environment.CurrentDirectory);
            Directory.CreateDirectory(directoryPath);

            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Title = "Create portable DNS configuration",
                Filter = "DNS configuration (*.json)|*.json|All files (*.*)|*.*",
                FileName = "dns-config.json",
                InitialDirectory = directoryPath,
                OverwritePrompt = false
            };

            if (dialog.ShowDialog() != true)
            {
                return;
            }

            try
            {
                ConfigFilePath = dialog.FileName;
                EnsureConfigDirectory();

                if (!File.Exists(ConfigFilePath))
                {
                    // A new file is seeded with the default endpoint and whatever zones are
                    // currently in memory, so the zones from the previous file carry over into the
                    // new one.
                    _configEditorService.SaveConfiguration(ConfigFilePath, "0.0.0.0", 53, Zones);
                }

                LoadRecords();
                StatusMessage = "Portable configuration ready";
            }
            catch (System.Exception ex)
            {
                StatusMessage = "Portable configuration failed";
                _dialogService.ShowError(ex.Message, "Create portable configuration error");
            }
        }

        private void LaunchPortable()
        {
            try
            {
                EnsureConfigDirectory();
                // The log directory is created even when logging is off, so the started process
                // always has it available.
                Directory.CreateDirectory(CurrentLogDirectoryPath);

                var startInfo = BuildPortableProcessStartInfo();

                // The process is started and not tracked further. The "launched" message only
                // means the start call did not throw.
                Process.Start(startInfo);
                StatusMessage = "Portable service launched";
            }
            catch (System.Exception ex)
            {
                StatusMessage = "Portable launch failed";
                _dialogService.ShowError(ex.Message, "Launch portable error");
            }
        }

        private System.Diagnostics.ProcessStartInfo BuildPortableProcessStartInfo()
        {
            // Prefers a built service executable and otherwise falls back to dotnet run on the
            // service project found by walking up from the app and working directories.
            var serviceExe = _serviceAdminService.TryFindServiceExecutablePath();
            System.Diagnostics.ProcessStartInfo startInfo;

            if (!string.IsNullOrWhiteSpace(serviceExe) && File.Exists(serviceExe))
            {
                startInfo = new System.Diagnostics.ProcessStartInfo
                {
                    FileName = serviceExe,
                    WorkingDirectory = Path.GetDirectoryName(serviceExe) ?? Environment.CurrentDirectory,
                    UseShellExecute = false,
                    CreateNoWindow = false
                };
            }
            else
            {
                var serviceProject = FindServiceProjectPath();
                if (string.IsNullOrWhiteSpace(serviceProject))
                {
                    // Thrown when neither an executable nor a project is found. LaunchPortable
                    // catches it and shows the message.
                    throw new System.InvalidOperationException("Service executable/project not found. Build the Service project first.");
                }

                startInfo = new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "dotnet",
                    WorkingDirectory = Path.GetDirectoryName(serviceProject) ?? Environment.CurrentDirectory,
                    UseShellExecute = false,
                    CreateNoWindow = false
                };

                // The "--" separates the arguments for dotnet run from the ones passed on to the
                // service, so the portable arguments added next reach the service itself.
                startInfo.ArgumentList.Add("run");
                startInfo.ArgumentList.Add("--project");
                startInfo.ArgumentList.Add(serviceProject);
                startInfo.ArgumentList.Add("--");
            }

            // ArgumentList quotes each entry as a separate argument, so paths containing spaces
            // need no manual quoting. The order must match what PortableRunCommandText shows.
            startInfo.ArgumentList.Add("--portable");
            startInfo.ArgumentList.Add("--config");
            startInfo.ArgumentList.Add(ConfigFilePath);

            // --logs is added only when logging is enabled, mirroring BuildPortableLogArgument.
            if (LoggingEnabled)
            {
                startInfo.ArgumentList.Add("--logs");
                startInfo.ArgumentList.Add(CurrentLogDirectoryPath);
            }

            return startInfo;
        }

        private void SaveLoggingEnabled()
        {
            try
            {
                EnsureConfigDirectory();
                // Writes only the logging flag to the current file. Zones and endpoint edits still
                // wait for Save.
                _configEditorService.SaveLoggingSettings(ConfigFilePath, LoggingEnabled);
                StatusMessage = LoggingEnabled ? "Logging enabled" : "Logging disabled";
            }
            catch (System.Exception ex)
            {
                StatusMessage = "Logging setting failed";
                _dialogService.ShowError(ex.Message, "Logging setting error");
            }
        }

        private void OpenConfigFolder()
        {
            try
            {
                // A bare file name has no directory part, which counts as invalid here rather than
                // meaning the working directory.
                var directoryPath = Path.GetDirectoryName(ConfigFilePath);
                if (string.IsNullOrWhiteSpace(directoryPath))
                {
                    throw new System.InvalidOperationException("Configuration directory is invalid.");
                }

                // The folder is created first so the shell open does not fail on a path that does
                // not exist yet.
                Directory.CreateDirectory(directoryPath);
                Process.Start(new ProcessStartInfo
                {
                    FileName = directoryPath,
                    UseShellExecute = true
                });
            }
            catch (System.Exception ex)
            {
                _dialogService.ShowError(ex.Message, "Open folder error");
            }
        }

        private static string GetSafeInitialDirectory(string filePath)
        {
            // Falls back to the working directory when the config's folder is missing or the path
            // has no directory part.
            var directoryPath = Path.GetDirectoryName(filePath);
            if (!string.IsNullOrWhiteSpace(directoryPath) && Directory.Exists(directoryPath))
            {
                return directoryPath;
            }

            return Environment.CurrentDirectory;
        }

        private static string FindServiceProjectPath()
        {
            // Searches from the application's base directory first, then from the working
            // directory, returning the first project found.
            var baseCandidate = FindServiceProjectPathFrom(System.AppContext.BaseDirectory);
            if (!string.IsNullOrWhiteSpace(baseCandidate))
            {
                return baseCandidate;
            }

            return FindServiceProjectPathFrom(Environment.CurrentDirectory);
        }

        private static string FindServiceProjectPathFrom(string startDirectory)
        {
            if (string.IsNullOrWhiteSpace(startDirectory))
            {
                return null;
            }

            // Walks from the start directory up to the file system root, checking each level for
            // the service project folder. The nearest match wins.
            var current = new DirectoryInfo(startDirectory);
            while (current != null)
            {
                var candidate = Path.Combine(current.FullName, "DnsServerSentinel.Service", "DnsServerSentinel.Service.csproj");
                if (File.Exists(candidate))
                {
                    return candidate;
                }

                current = current.Parent;
            }

            return null;
        }

        private string BuildPortableLogArgument(string quotedLogPath)
        {
            // The leading space lets the result be appended directly after the config argument. It
            // is empty when logging is off.
            return LoggingEnabled ? " --logs " + quotedLogPath : string.Empty;
        }

        private void OpenLatestLog()
        {
            // Opening the log does not refresh the service status, unlike the install, uninstall,
            // start and stop actions.
            ExecuteServiceAction(() =>
            {
                _serviceAdminService.OpenLatestLog(CurrentLogDirectoryPath);
            }, "Log opened", "Open log error");
        }

        private void InstallService()
        {
            ExecuteServiceAction(() =>
            {
                // The path returned by the install becomes the resolved path, which re-evaluates
                // the service commands. The status refresh that follows then replaces it with the
                // path found by probing.
                var installedServiceExe = _serviceAdminService.InstallService();
                ResolvedServiceExePath = installedServiceExe;
                StatusMessage = "Service installed";
            }, "Service installed", "Install service error", true);
        }

        private void UninstallService()
        {
            // Uninstalling requires confirmation. Declining skips the action entirely.
            if (!_dialogService.Confirm("Uninstall the Windows service?", "Uninstall service"))
            {
                return;
            }

            ExecuteServiceAction(() =>
            {
                _serviceAdminService.UninstallService();
            }, "Service uninstalled", "Uninstall service error", true);
        }

        private void StartService()
        {
            ExecuteServiceAction(() =>
            {
                _serviceAdminService.StartService();
            }, "Service started", "Start service error", true);
        }

        private void StopService()
        {
            ExecuteServiceAction(() =>
            {
                _serviceAdminService.StopService();
            }, "Service stopped", "Stop service error", true);
        }

        private void RefreshServiceStatus()
        {
            try
            {
                // The path is resolved before the status is set, so the install predicate sees the
                // current executable when the status setter re-raises commands.
                RefreshResolvedServiceExePath();
                ServiceStatus = _serviceAdminService.GetServiceStatus();
                StatusMessage = "Service status refreshed";
            }
            catch (System.Exception ex)
            {
                _dialogService.ShowError(ex.Message, "Service status error");
            }
        }

        private void RefreshResolvedServiceExePath()
        {
            // When no executable is found, a readable message is stored instead, so the field is
            // never null.
            ResolvedServiceExePath = _serviceAdminService.TryFindServiceExecutablePath() ?? "Service executable not found automatically";
        }

        private bool CanInstallService()
        {
            // CanExecute probes the file system each time it is evaluated. Install is possible
            // only when the status says not installed and the executable exists on disk.
            var serviceExePath = _serviceAdminService.TryFindServiceExecutablePath();
            return !IsServiceInstalled() && !string.IsNullOrWhiteSpace(serviceExePath) && File.Exists(serviceExePath);
        }

        private bool CanUninstallService()
        {
            return IsServiceInstalled();
        }

        private bool CanStartService()
        {
            return string.Equals(ServiceStatus, "Stopped", System.StringComparison.OrdinalIgnoreCase);
        }

        private bool CanStopService()
        {
            return string.Equals(ServiceStatus, "Running", System.StringComparison.OrdinalIgnoreCase);
        }

        private bool IsServiceInstalled()
        {
            // Any non-blank status except "Not Installed", in any case, counts as installed. The
            // initial "Unknown" therefore counts as installed until the first refresh.
            return !string.Equals(ServiceStatus, "Not Installed", System.StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrWhiteSpace(ServiceStatus);
        }

        /// <summary>
        /// Runs the action, sets the success text, and optionally refreshes the status. With
        /// refreshStatus true, the refresh's own "Service status refreshed" message replaces the
        /// success text. Any exception, including one from the refresh, is shown as an error dialog
        /// under errorTitle.
        /// </summary>
        private void ExecuteServiceAction(System.Action action, string successMessage, string errorTitle, bool refreshStatus = false)
        {
            try
            {
                action();
                StatusMessage = successMessage;
                if (refreshStatus)
                {
                    RefreshServiceStatus();
                }
            }
            catch (System.Exception ex)
            {
                _dialogService.ShowError(ex.Message, errorTitle);
            }
        }

        private static void ValidateEndpoint(string bindIp, int port)
        {
            // Accepts any text that IPAddress.TryParse recognizes as an IPv4 or IPv6 address. It
            // is called after blank input has already been replaced with 0.0.0.0.
            if (!IPAddress.TryParse(bindIp, out _))
            {
                throw new System.InvalidOperationException("Bind IP must be a valid IPv4 or IPv6 address.");
            }

            // Port 0 never reaches here from SaveRecords, because zero or less is first replaced
            // with 53.
            if (port < 1 || port > 65535)
            {
                throw new System.InvalidOperationException("Port must be a whole number between 1 and 65535.");
            }
        }

        private void EnsureConfigDirectory()
        {
            // Throws for a path without a directory part, so callers in a try block report
            // "Configuration directory is invalid".
            var directoryPath = Path.GetDirectoryName(ConfigFilePath);
            if (string.IsNullOrWhiteSpace(directoryPath))
            {
                throw new System.InvalidOperationException("Configuration directory is invalid.");
            }

            Directory.CreateDirectory(directoryPath);
        }

        /// <summary>
        /// Re-evaluates the four service commands. DeleteZone is re-evaluated here as well, so
        /// every call from the status, path or license paths also refreshes it.
        /// </summary>
        private void RaiseServiceCommandStates()
        {
            InstallServiceCommandInternal.RaiseCanExecuteChanged();
            UninstallServiceCommandInternal.RaiseCanExecuteChanged();
            StartServiceCommandInternal.RaiseCanExecuteChanged();
            StopServiceCommandInternal.RaiseCanExecuteChanged();
            DeleteZoneCommandInternal.RaiseCanExecuteChanged();
        }

        private bool IsSystemConfigSelected()
        {
            // Both sides are expanded to full paths and compared without case, so a relative path
            // or a path spelled with different casing still counts as the system file.
            return string.Equals(
                Path.GetFullPath(ConfigFilePath),
                Path.GetFullPath(ConfigPathProvider.GetDefaultConfigFilePath()),
                System.StringComparison.OrdinalIgnoreCase);
        }

        private static string GetApplicationVersion()
        {
            var assembly = typeof(MainWindowViewModel).Assembly;
            var informationalVersion = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
            if (!string.IsNullOrWhiteSpace(informationalVersion))
            {
                return informationalVersion;
            }

            var version = assembly.GetName().Version;
            return version?.ToString(3) ?? "1.0.0";
        }
    }
}

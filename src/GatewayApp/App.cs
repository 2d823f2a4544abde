/*
 * Boots the gateway desktop application. Startup first decides how this launch proceeds: show a
 * local actions window, hand off and exit, or run. It then allows only one running instance,
 * installs crash handlers, and builds and starts a generic host. The host's container wires
 * configuration sections, diagnostics, updates, the remote-access tunnel workers and the packet
 * overlay stack, and the main window is resolved from it. The DesktopLaunch value chosen at
 * startup flows into BuildHost, where it configures the privileged client. The host, view model
 * and single-instance guard are kept in fields so OnExit can record a closing event, stop the host
 * within three seconds and release the guard.
 */
using PelroTro.Core.Configuration;
using PelroTro.Core.ConnectionInfo;
using PelroTro.Core.Identity;
using PelroTro.Core.Routing;
using PelroTro.Diagnostics.Diagnostics;
using PelroTro.Diagnostics.Events;
using PelroTro.Diagnostics.Logging;
using PelroTro.Diagnostics.Network;
using PelroTro.Diagnostics.Runtime;
using PelroTro.GatewayApp.ViewModels;
using PelroTro.Transport.Cloud;
using PelroTro.Transport.Commands;
using PelroTro.Privileged;
using PelroTro.Transport.Configuration;
using PelroTro.Transport.ControlPlane;
using PelroTro.Transport.Diagnostics;
using PelroTro.Transport.Overlay;
using PelroTro.Windows.Privileged;
using PelroTro.Transport.PeerToPeer;
using PelroTro.Transport.DataPlane;
using PelroTro.Transport.Rdp;
using PelroTro.Transport.Relay;
using PelroTro.Transport.Screen;
using PelroTro.Transport.Sessions;
using PelroTro.Transport.Sftp;
using PelroTro.Windows.Clipboard;
using PelroTro.Windows.Commands;
using PelroTro.Windows.Identity;
using PelroTro.Windows.Networking;
using PelroTro.Core.RawL3;
using PelroTro.Transport.Runtime;
using PelroTro.Transport.Updates;
using PelroTro.Windows.Networking.Lan;
using PelroTro.Windows.Networking.WinDivert;
using PelroTro.Windows.Networking.Wintun;
using PelroTro.Windows.Power;
using PelroTro.Windows.Diagnostics;
using PelroTro.Windows.Rdp;
using PelroTro.Windows.Security;
using PelroTro.Windows.Screen;
using PelroTro.Windows.Sftp;
using PelroTro.Windows.Shell;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace PelroTro.GatewayApp;

public partial class App : Application
{
    /// <summary>
    /// Name shared by every launch of the gateway; in the Windows kernel object naming convention
    /// the Local\ prefix scopes it to the current logon session.
    /// </summary>
    private const string SingleInstanceName = "Local\\PelroTro.Client.SingleInstance.v1";
    /// <summary>
    /// Null until OnStartup builds the host, and set back to null when a startup failure disposes
    /// it; OnExit, CompleteMigrationAsync's catch and the crash handlers test it before resolving
    /// services.
    /// </summary>
    private IHost? _host;
    /// <summary>
    /// Taken from the main window's DataContext so OnExit can queue diagnostics for an active
    /// session before the host stops.
    /// </summary>
    private GatewayMainViewModel? _gatewayViewModel;
    /// <summary>
    /// Non-null only in the primary instance; a secondary instance signals the primary and exits
    /// without setting it. Disposed in OnExit after the host.
    /// </summary>
    private SingleInstanceApplicationGuard? _singleInstance;
    /// <summary>
    /// Makes InstallCrashHandlers run its subscriptions at most once, so no handler is attached
    /// twice.
    /// </summary>
    private bool _crashHandlersInstalled;

    /// <summary>
    /// Builds but does not start the host; launch is captured by the privileged client factory, so
    /// the container creates that client for the launch mode OnStartup decided.
    /// </summary>
    private static IHost BuildHost(DesktopLaunch launch) => Host.CreateDefaultBuilder()
        .UseContentRoot(AppContext.BaseDirectory)
        .ConfigureAppConfiguration((context, configuration) =>
        {
            // optional: false makes Build fail when appsettings.json is absent from the base
            // directory; reloadOnChange updates IConfiguration, but IOptions<T> values already
            // read do not change.
            configuration.AddJsonFile("appsettings.json", optional: false, reloadOnChange: true);
        })
        .ConfigureLogging((context, logging) =>
        {
            // Removes the default providers so only the console and, when enabled, the file logger
            // receive output.
            logging.ClearProviders();
            logging.AddConsole();
            // Logging is configured before the service container exists, so runtime paths are
            // bound here by hand from the RuntimePaths section, with the role forced to gateway as
            // the PostConfigure below does for the container's copy.
            var runtimeOptions = RuntimePathBuilder.CreateDefaultOptions();
            context.Configuration.GetSection("RuntimePaths").Bind(runtimeOptions);
            runtimeOptions.DiagnosticRole = "gateway";
            var runtimePaths = new RuntimePathBuilder().EnsureCreated(runtimeOptions);
            var options = new LoggingOptions();
            context.Configuration.GetSection("Logging").Bind(options);
            if (options.EnableFileLogging)
            {
                // Parsing ignores case, so "warning" gives LogLevel.Warning; an empty or unknown
                // value falls back to Information.
                var level = Enum.TryParse<LogLevel>(options.LogLevel, true, out var parsed) ? parsed : LogLevel.Information;
                // A blank LogDirectory uses the runtime default directory; otherwise the
                // configured value is passed through a fresh builder with only the directory and
                // role set, and its LogDirectory is taken.
                var directory = string.IsNullOrWhiteSpace(options.LogDirectory)
                    ? runtimePaths.LogDirectory
                    : new RuntimePathBuilder().Build(new RuntimePathsOptions
                    {
                        LogDirectory = options.LogDirectory,
                        DiagnosticRole = "gateway"
                    }).LogDirectory;
                // The identity is read directly because the container's IDeviceIdentityProvider is
                // not available yet; its DisplayId is handed to the file logger.
                var identity = new WindowsDeviceIdentityProvider().GetIdentity();
                // The file logger takes its retention days, per-file and total size limits and
                // maintenance interval from the Logging section.
                logging.AddPelroTroFile(
                    "client",
                    directory,
                    level,
                    identity.DisplayId,
                    options.RetentionDays,
                    options.MaxFileSizeBytes,
                    options.MaxTotalSizeBytes,
                    options.MaintenanceIntervalMinutes);
            }
        })
        .ConfigureServices((context, services) =>
        {
            // Each Configure binds its section lazily; a section is read when IOptions<T>.Value is
            // first requested.
            services.Configure<ServerConnectionOptions>(context.Configuration.GetSection("ServerConnection"));
            services.Configure<GatewayOptions>(context.Configuration.GetSection("Gateway"));
            services.Configure<RdpOptions>(context.Configuration.GetSection("Rdp"));
            services.Configure<SftpOptions>(context.Configuration.GetSection("Sftp"));
            services.Configure<ProductModeOptions>(context.Configuration.GetSection("ProductMode"));
            services.Configure<ServerCatalogOptions>(context.Configuration.GetSection("ServerCatalog"));
            services.Configure<CommandAgentOptions>(context.Configuration.GetSection("CommandAgent"));
            services.Configure<L3InterfaceOptions>(context.Configuration.GetSection("L3Interface"));
            services.Configure<OverlayTransportOptions>(context.Configuration.GetSection("OverlayTransport"));
            services.Configure<LoggingOptions>(context.Configuration.GetSection("Logging"));
            services.Configure<DiagnosticsOptions>(context.Configuration.GetSection("Diagnostics"));
            services.Configure<RuntimePathsOptions>(context.Configuration.GetSection("RuntimePaths"))
                .PostConfigure<RuntimePathsOptions>(options => options.DiagnosticRole = "gateway");
            services.Configure<UpdateOptions>(context.Configuration.GetSection("Updates"));
            services.Configure<UdpDataPlaneOptions>(context.Configuration.GetSection("UdpDataPlane"));
            services.Configure<AccessLevelOptions>(context.Configuration.GetSection("AccessLevels"));
            // Built by a factory because the client takes plain option values rather than IOptions
            // wrappers; it is resolved on first use, so DesktopDeviceSession, which is registered
            // further down, is available by then.
            services.AddSingleton(provider => new GatewayOwnershipClient(
                provider.GetRequiredService<IServerHttpClientFactory>(),
                provider.GetRequiredService<IOptions<ServerConnectionOptions>>().Value,
                provider.GetRequiredService<IOptions<AccessLevelOptions>>().Value,
                provider.GetRequiredService<DesktopDeviceSession>()));
            // One permit store instance is shared by every consumer, including the hosted permit
            // worker registered next.
            services.AddSingleton<GatewayAccessPermitStore>();
            services.AddHostedService<GatewayAccessPermitWorker>();
            services.Configure<RawL3ForwarderOptions>(context.Configuration.GetSection("RawL3Forwarder"));

            services.AddSingleton<RuntimePathBuilder>();
            // Created once per host, for the gateway role and the launch mode captured in
            // BuildHost.
            services.AddSingleton<IPrivilegedClient>(_ =>
                PrivilegedStartup.CreateDesktopClient(PrivilegedRole.Gateway, launch));
            services.AddSingleton<IDeviceIdentityProvider, WindowsDeviceIdentityProvider>();
            services.AddSingleton(provider =>
            {
                var identity = provider.GetRequiredService<IDeviceIdentityProvider>().GetIdentity();
                var server = provider.GetRequiredService<IOptions<ServerConnectionOptions>>().Value;
                var baseAddress = new Uri($"{server.ServerBaseUrl.TrimEnd('/')}/", UriKind.Absolute);
                // Device secrets live under the user's roaming AppData folder and are keyed by
                // this device's id.
                var secretStore = new WindowsDesktopDeviceSecretStore(
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PelroTro", "credentials", "desktop-device"),
                    identity.DeviceId);
                // The session carries the single role "gateway". Fallback addresses are normalized
                // with a trailing slash the same way, and the list is empty unless
                // AutoFailoverEnabled is set.
                return new DesktopDeviceSession(
                    baseAddress,
                    identity.DeviceId,
                    ["gateway"],
                    secretStore.GetSecret,
                    insecureHttpOrigin: server.InsecureHttpCompatibilityOrigin,
                    fallbackBaseAddresses: server.AutoFailoverEnabled
                        ? server.FallbackBaseUrls.Select(value => new Uri($"{value.TrimEnd('/')}/"))
                        : []);
            });
            services.AddSingleton<DesktopDeviceWebSocketConnector>();
            // GetValue<bool> returns false for a missing key, so the screen tunnel API and its
            // worker are registered only when the flag is explicitly true.
            if (context.Configuration.GetValue<bool>("ProductMode:ScreenProductCapability"))
            {
                services.AddSingleton(provider => new ScreenTunnelApi(
                    provider.GetRequiredService<IServerHttpClientFactory>(),
                    provider.GetRequiredService<IServerEndpointSelector>(),
                    provider.GetRequiredService<DesktopDeviceWebSocketConnector>(),
                    ScreenHttpCarrier.TryCreate(
                        context.Configuration["ProductMode:ScreenHttpTlsOrigin"],
                        provider.GetRequiredService<IOptions<ServerConnectionOptions>>().Value.InsecureHttpCompatibilityOrigin,
                        provider.GetRequiredService<DesktopDeviceSession>())));
                // The worker is registered as a singleton and then added as a hosted service from
                // that same instance, so anything resolving GatewayScreenWorker talks to the
                // running worker. The keep-awake, RDP, SFTP and overlay workers below follow the
                // same pattern.
                services.AddSingleton<GatewayScreenWorker>();
                services.AddHostedService(provider => provider.GetRequiredService<GatewayScreenWorker>());
            }
            services.AddSingleton<IServerCatalogResolver, ServerCatalogResolver>();
            // This post-configure runs after the ServerConnection section is bound, so every
            // reader of IOptions<ServerConnectionOptions>, including the factories above, sees its
            // adjustments.
            services.AddSingleton<IPostConfigureOptions<ServerConnectionOptions>, ServerConnectionPostConfigure>();
            services.AddSingleton<IServerHealthProbe, HttpServerHealthProbe>();
            services.AddSingleton<IServerEndpointSelector, ServerEndpointSelector>();
            services.AddSingleton<IServerHttpClientFactory, ServerHttpClientFactory>();
            services.AddHostedService<ServerEndpointRecoveryWorker>();
            services.AddHostedService<RuntimeDiagnosticWorker>();
            // One settings store instance serves three roles: the concrete type,
            // IGatewayLocalSettingsStore, and a post-configure step for GatewayOptions. Through
            // the last role, its values are applied over the bound Gateway section when
            // GatewayOptions is first read.
            services.AddSingleton<GatewayLocalSettingsStore>();
            services.AddSingleton<IGatewayLocalSettingsStore>(provider => provider.GetRequiredService<GatewayLocalSettingsStore>());
            services.AddSingleton<IPostConfigureOptions<GatewayOptions>>(provider => provider.GetRequiredService<GatewayLocalSettingsStore>());
            services.AddSingleton<IGatewayRuntimeConfiguration, GatewayRuntimeConfiguration>();
            services.AddSingleton<IWindowsKeepAwakeManager, PrivilegedKeepAwakeManager>();
            services.AddSingleton<GatewayKeepAwakeService>();
            services.AddSingleton<IGatewayKeepAwakeService>(provider => provider.GetRequiredService<GatewayKeepAwakeService>());
            services.AddHostedService(provider => provider.GetRequiredService<GatewayKeepAwakeService>());
            services.AddSingleton<IGatewaySessionConfigurationLeaseManager, GatewaySessionConfigurationLeaseManager>();
            services.AddSingleton<IGatewayAccessPolicyStore, GatewayAccessPolicyStore>();
            // The timeout is clamped to 1–30 seconds: HttpTimeoutMs 500 gives 1 s, 0 gives 1 s,
            // and 60000 gives 30 s.
            services.AddSingleton<HttpClient>(provider =>
            {
                var server = provider.GetRequiredService<IOptions<ServerConnectionOptions>>().Value;
                return provider.GetRequiredService<IServerHttpClientFactory>()
                    .Create(TimeSpan.FromMilliseconds(Math.Clamp(server.HttpTimeoutMs, 1000, 30000)));
            });
            services.AddSingleton<IConnectionInfoFormatter, GatewayConnectionInfoFormatter>();
            services.AddSingleton<IClipboardService, WpfClipboardService>();
            services.AddSingleton<IControlPlaneClient, HttpControlPlaneClient>();
            services.AddSingleton<ICommandAgentClient, HttpCommandAgentClient>();
            services.AddSingleton<IIncomingEngineerActivityStore, IncomingEngineerActivityStore>();
            services.AddSingleton<DiagnosticAppRun>();
            services.AddSingleton<ILocalDiagnosticQueue, LocalDiagnosticQueue>();
            services.AddSessionDiagnostics("gateway");
            services.AddSingleton<IDiagnosticEventClient, HttpDiagnosticEventClient>();
            services.AddSingleton<IDiagnosticUploadPolicy, DiagnosticUploadPolicy>();
            services.AddHostedService<DiagnosticUploadWorker>();
            services.AddSingleton<IApplicationActivityState, ApplicationActivityState>();
            services.AddSingleton<ISystemIdleMonitor, SystemIdleMonitor>();
            services.AddSingleton<IDiagnosticTransferStatusStore, DiagnosticTransferStatusStore>();
            services.AddSingleton<IDiagnosticBundleUploadQueue, PersistentDiagnosticBundleUploadQueue>();
            services.AddSingleton<IDiagnosticBundleClient, HttpDiagnosticBundleClient>();
            services.AddHostedService<DiagnosticBundleUploadWorker>();
            // ActivatorUtilities passes PrivilegedRole.Gateway as an extra constructor argument
            // and resolves the other parameters from the container.
            services.AddSingleton<IDesktopServiceUpdate>(provider =>
                ActivatorUtilities.CreateInstance<DesktopServiceUpdate>(provider, PrivilegedRole.Gateway));
            services.AddSingleton<IUpdatePackageService, UpdatePackageService>();
            services.AddSingleton<IUpdateStatusStore, UpdateStatusStore>();
            services.AddSingleton<IUpdateRestartContext, WpfUpdateRestartContext>();
            services.AddSingleton<IUpdateInstallerService, UpdateInstallerService>();
            services.AddSingleton<ITestUpdateInstallationAuthorizer, TestUpdateInstallationAuthorizer>();
            services.AddSingleton<IUpdateApplicationLifetime, WpfUpdateApplicationLifetime>();
            services.AddHostedService<UpdateArtifactMaintenanceWorker>();
            services.AddHostedService<UpdateCheckWorker>();
            services.AddHostedService<AutomaticUpdateInstallWorker>();
            services.AddSingleton<ICommandApprovalService, AllowCommandApprovalService>();
            services.AddSingleton<IApplicationRestartService, UpdaterApplicationRestartService>();
            services.AddHostedService<CommandAgentWorker>();
            services.AddSingleton<ISessionManager, StubSessionManager>();
            services.AddSingleton<RdpTunnelApi>();
            services.AddSingleton<IRdpHostProbe, WindowsRdpHostProbe>();
            services.AddSingleton<GatewayRdpWorker>();
            services.AddHostedService(provider => provider.GetRequiredService<GatewayRdpWorker>());
            services.AddSingleton<SftpTunnelApi>();
            services.AddSingleton<ISftpHostLauncher, WindowsSftpHostLauncher>();
            services.AddSingleton<GatewaySftpWorker>();
            services.AddHostedService(provider => provider.GetRequiredService<GatewaySftpWorker>());
            services.AddSingleton<IRelayTransport, StubRelayTransport>();
            services.AddSingleton<IWindowsInterfaceConfigurator, PowerShellWindowsInterfaceConfigurator>();
            services.AddSingleton<IWindowsNatConfigurator, PowerShellWindowsNatConfigurator>();
            services.AddSingleton(provider =>
            {
                var options = provider.GetRequiredService<IOptions<RawL3ForwarderOptions>>().Value;
                // Port bounds are cast to ushort, so the options must hold values within 0–65535.
                // The TCP established idle timeout is in minutes, while the closing, UDP and ICMP
                // timeouts are in seconds.
                return new NatTable(new NatTableOptions(
                    (ushort)options.TranslatedPortStart,
                    (ushort)options.TranslatedPortEnd,
                    options.MaxMappingsPerSession,
                    options.MaxMappingsTotal,
                    TimeSpan.FromMinutes(options.TcpEstablishedIdleMinutes),
                    TimeSpan.FromSeconds(options.TcpClosingTimeoutSeconds),
                    TimeSpan.FromSeconds(options.UdpIdleSeconds),
                    TimeSpan.FromSeconds(options.IcmpIdleSeconds)));
            });
            services.AddSingleton<RawL3PacketTranslator>();
            services.AddSingleton<IWinDivertSessionFactory, WinDivertSessionFactory>();
            services.AddSingleton<ILanNetworkCommandRunner, LanNetworkCommandRunner>();
            services.AddSingleton<WindowsLanAdapterService>();
            services.AddSingleton<ILanAdapterService, PrivilegedLanAdapterService>();
            services.AddSingleton<IClientLanManagementService, ClientLanManagementService>();
            services.AddHostedService<StartupNetworkDiagnosticsWorker>();
            services.AddHostedService<LanAdapterLifecycleWorker>();
            services.AddSingleton<IWintunRuntimeProbe, PrivilegedWintunRuntimeProbe>();
            services.AddSingleton<PrivilegedTunnelAdapter>();
            services.AddSingleton<ITunnelAdapter>(provider => provider.GetRequiredService<PrivilegedTunnelAdapter>());
            services.AddSingleton<IL3PacketAdapter, WindowsL3PacketAdapter>();
            services.AddSingleton<HttpPacketTunnelTransport>();
            services.AddSingleton<WebSocketPacketTunnelTransport>();
            services.AddSingleton<IUdpSessionCredentialStore, UdpSessionCredentialStore>();
            // Transient, unlike its neighbours: each resolution creates a new UDP data-plane
            // transport instance.
            services.AddTransient<UdpDataPlaneTransport>();
            services.AddSingleton<UdpPacketTunnelTransport>();
            // The transport is chosen once, at first resolution. UDP is used when
            // UdpDataPlane:Enabled is set; otherwise WebSocket if the overlay mode is
            // HttpWebSocket, else plain HTTP. Because the result is a singleton, later option
            // changes do not switch it.
            services.AddSingleton<IPacketTunnelTransport>(provider =>
            {
                if (provider.GetRequiredService<IOptions<UdpDataPlaneOptions>>().Value.Enabled)
                {
                    return provider.GetRequiredService<UdpPacketTunnelTransport>();
                }

                var overlayOptions = provider.GetRequiredService<IOptions<OverlayTransportOptions>>().Value;
                return overlayOptions.ProtocolMode == OverlayProtocolMode.HttpWebSocket
                    ? provider.GetRequiredService<WebSocketPacketTunnelTransport>()
                    : provider.GetRequiredService<HttpPacketTunnelTransport>();
            });
            services.AddSingleton<IRoutePolicyEvaluator, RoutePolicyEvaluator>();
            services.AddSingleton<IOverlayDiagnostics, OverlayDiagnostics>();
            services.AddSingleton<INetworkTransportHealthStore, NetworkTransportHealthStore>();
            services.AddSingleton<OverlayDiagnosticsSnapshotProvider>();
            // IDiagnosticsSnapshotProvider has two registrations: resolving IEnumerable of it
            // yields both providers, while resolving a single instance returns the last one, the
            // SessionPerformanceTracker.
            services.AddSingleton<IDiagnosticsSnapshotProvider>(provider => provider.GetRequiredService<OverlayDiagnosticsSnapshotProvider>());
            services.AddSingleton<SessionPerformanceTracker>();
            services.AddSingleton<ISessionPerformanceTracker>(provider => provider.GetRequiredService<SessionPerformanceTracker>());
            services.AddSingleton<IDiagnosticsSnapshotProvider>(provider => provider.GetRequiredService<SessionPerformanceTracker>());
            services.AddSingleton<IIcmpPingSender, SystemIcmpPingSender>();
            services.AddSingleton<IcmpGatewayLanPacketHandler>();
            services.AddSingleton<TcpGatewayLanPacketHandler>();
            services.AddSingleton<UdpGatewayLanPacketHandler>();
            // The ICMP, TCP and UDP handlers are registered by concrete type; the composite is the
            // only IGatewayLanPacketHandler registration.
            services.AddSingleton<IGatewayLanPacketHandler, CompositeGatewayLanPacketHandler>();
            services.AddSingleton<OverlayPacketOrchestrator>();
            services.AddSingleton<GatewayOverlayPacketPipeline>();
            services.AddSingleton<GatewayOverlayPacketHandler>();
            services.AddSingleton<GatewayOverlayWorker>();
            services.AddHostedService(provider => provider.GetRequiredService<GatewayOverlayWorker>());
            services.AddSingleton<IPeerToPeerTransport, StubPeerToPeerTransport>();
            services.AddSingleton<ILanProbeService, LanProbeService>();
            services.AddSingleton<IRouteManager, StubRouteManager>();
            services.AddSingleton<IEventJournal, InMemoryEventJournal>();
            services.AddSingleton<IDiagnosticsBundleService, DiagnosticsBundleService>();
            // Both are singletons; OnStartup casts the window's DataContext to
            // GatewayMainViewModel, and a DataContext of another type throws InvalidCastException
            // inside OnStartup's second try.
            services.AddSingleton<GatewayMainViewModel>();
            services.AddSingleton<MainWindow>();
        })
        .Build();

    /// <summary>
    /// async void, so each stage is wrapped in try/catch and every failure path ends in a recovery
    /// window, a report, or a shutdown. The order is: screen request, privileged preparation,
    /// single instance, crash handlers, migration capture, host, window.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        // A screen-view request is refused before any privileged or host work, and the app exits
        // with code -1.
        if (LocalScreenStartup.IsRequested(e.Args))
        {
            MessageBox.Show("Просмотр экрана недоступен в этой версии PelroTro.", "PelroTro", MessageBoxButton.OK, MessageBoxImage.Information);
            Shutdown(-1);
            return;
        }

        DesktopLaunch launch;
        try
        {
            // ShowUi shows the local actions window and shuts down only if that window cannot be
            // shown; HandedOff exits with 0; any other value continues to the host.
            launch = await PrivilegedStartup.PrepareDesktopAsync(PrivilegedRole.Gateway, e.Args);
            if (launch == DesktopLaunch.ShowUi)
            {
                if (!LocalActionsWindow.TryShow(PrivilegedRole.Gateway)) Shutdown();
                return;
            }
            if (launch == DesktopLaunch.HandedOff)
            {
                Shutdown(0);
                return;
            }
        }
        catch (Exception exception) when (
            e.Args.Length == 0 &&
            PrivilegedStartup.ShouldShowStartupFailure(exception))
        {
            StartupRecoveryWindow.ShowFor(PrivilegedRole.Gateway, exception);
            return;
        }
        catch (Exception exception)
        {
            await ShowStartupFailureAsync("gateway", exception, PrivilegedStartup.ShouldShowStartupFailure(exception));
            Shutdown(-1);
            return;
        }

        try
        {
            // When acquisition fails, the out guard is still used: it signals the primary
            // instance, is disposed by the using block, and this process exits with 0.
            _singleInstance = SingleInstanceApplicationGuard.TryAcquire(SingleInstanceName, out var guard)
                ? guard
                : null;
            if (_singleInstance is null)
            {
                using (guard)
                {
                    guard!.SignalPrimaryInstance();
                }
                Shutdown(0);
                return;
            }
            // Handlers are installed only in the primary instance, after the single-instance
            // check, and before the host starts, so host startup errors are caught too.
            InstallCrashHandlers();
            // The migration result is captured before the host starts but logged only after a
            // logger exists.
            var migrationError = InstallerMigrationCompletion.Capture(PrivilegedRole.Gateway);
            _host = BuildHost(launch);
            await _host.StartAsync();
            var logger = _host.Services.GetRequiredService<ILogger<App>>();
            logger.LogInformation("PelroTro Client host started.");
            if (migrationError != null)
            {
                logger.LogWarning("Migration plan retained: {Error}", migrationError);
            }
            // Records the start event with the current version from the Updates section.
            _host.Services.GetRequiredService<IDiagnosticEventSink>().Track(
                "app.started",
                "GatewayApp opened",
                "info",
                "gateway",
                technical: new Dictionary<string, object?>
                {
                    ["appVersion"] = _host.Services.GetRequiredService<IOptions<UpdateOptions>>().Value.CurrentVersion
                });

            var mainWindow = _host.Services.GetRequiredService<MainWindow>();
            _gatewayViewModel = (GatewayMainViewModel)mainWindow.DataContext;
            // The window is observed before it is assigned to MainWindow and before the activation
            // listener starts.
            StartupFailureReporter.ObserveMainWindow(mainWindow, PrivilegedRole.Gateway);
            MainWindow = mainWindow;
            // Listening starts only after MainWindow is assigned, so a signal from a later
            // instance always finds a window to activate.
            _singleInstance.StartActivationListener(RequestMainWindowActivation);
            // When the arguments mark a hidden restart after an update, the window is created and
            // assigned but not shown; a later activation request shows it.
            if (!UpdateStartupOptions.ShouldStartHidden(e.Args))
            {
                mainWindow.Show();
            }
            else
            {
                logger.LogInformation("PelroTro Client restarted hidden after update.");
            }
            // Readiness is marked only after the window exists. Migration cleanup then runs
            // without being awaited; its own catch logs failures, so no task exception goes
            // unobserved.
            await InstallerMigrationBootstrap.MarkReadyAsync(
                PrivilegedRole.Gateway,
                e.Args,
                _host.Services.GetRequiredService<IPrivilegedClient>());
            _ = CompleteMigrationAsync();
        }
        catch (Exception exception) when (e.Args.Length == 0 && MainWindow is null)
        {
            if (_host is not null)
            {
                try
                {
                    using var stopCts = new CancellationTokenSource(TimeSpan.FromSeconds(3));
                    await _host.StopAsync(stopCts.Token);
                }
                catch
                {
                }
                try
                {
                    _host.Dispose();
                }
                catch
                {
                }
                _host = null;
            }
            StartupRecoveryWindow.ShowFor(PrivilegedRole.Gateway, exception);
            return;
        }
        catch (Exception exception)
        {
            // Every other failure writes a report, shows the dialog and exits with -1.
            await ShowStartupFailureAsync("gateway", exception);
            Shutdown(-1);
            return;
        }

        // Reached only on the successful path; the early returns skip it.
        base.OnStartup(e);
    }

    /// <summary>
    /// Runs without being awaited from OnStartup; a failed or incomplete cleanup becomes a warning
    /// and leaves pending files in place.
    /// </summary>
    private async Task CompleteMigrationAsync()
    {
        try
        {
            var result = await InstallerMigrationCompletion.CompleteAsync(
                PrivilegedRole.Gateway,
                _host!.Services.GetRequiredService<IPrivilegedClient>());
            if (!result.Completed)
            {
                _host.Services.GetRequiredService<ILogger<App>>().LogWarning(
                    "Migration cleanup retained pending files: {Error}",
                    result.Error);
            }
        }
        catch (Exception exception)
        {
            // The null-conditional calls let this catch log nothing rather than throw when the
            // host or logger is already gone.
            _host?.Services.GetService<ILogger<App>>()?.LogWarning(
                exception, "Migration cleanup did not finish; old files retained.");
        }
    }

    /// <summary>
    /// The session diagnostics and the closing event are queued before the host stops. The stop is
    /// bounded to three seconds, a timeout is logged as a warning, and the host is disposed even if
    /// stopping throws. The guard is released last.
    /// </summary>
    protected override async void OnExit(ExitEventArgs e)
    {
        if (_host is not null)
        {
            try
            {
                _gatewayViewModel?.QueueActiveSessionDiagnostics();
                _host.Services.GetService<IDiagnosticEventSink>()?.Track(
                    "app.closed",
                    "GatewayApp closed",
                    "info",
                    "gateway");
                using var stopCts = new CancellationTokenSource(TimeSpan.FromSeconds(3));
                await _host.StopAsync(stopCts.Token);
            }
            catch (OperationCanceledException)
            {
                _host.Services.GetService<ILogger<App>>()?.LogWarning("PelroTro Client host stop timed out.");
            }
            finally
            {
                _host.Dispose();
            }
        }

        _singleInstance?.Dispose();
        base.OnExit(e);
    }

    /// <summary>
    /// Shows the window if it is hidden, for example after a hidden restart, and restores it if
    /// minimized. Setting Topmost to true and then back to false raises it above other windows
    /// without keeping it on top.
    /// </summary>
    private void ActivateMainWindow()
    {
        var window = MainWindow;
        if (window is null) return;
        if (!window.IsVisible) window.Show();
        if (window.WindowState == WindowState.Minimized) window.WindowState = WindowState.Normal;
        window.Activate();
        window.Topmost = true;
        window.Topmost = false;
        window.Focus();
    }

    /// <summary>
    /// The listener callback can arrive on another thread, so it is marshalled onto the UI
    /// dispatcher; it is dropped once dispatcher shutdown has begun.
    /// </summary>
    private void RequestMainWindowActivation()
    {
        if (Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished) return;
        Dispatcher.BeginInvoke(ActivateMainWindow);
    }

    /// <summary>
    /// The failure is queued for reporting and written to a crash file before any dialog is shown,
    /// so both exist even when showDialog is false. role names the report and the message, while
    /// the queue always uses the gateway role.
    /// </summary>
    private static async Task ShowStartupFailureAsync(string role, Exception exception, bool showDialog = true)
    {
        await StartupFailureReporter.QueueAsync(PrivilegedRole.Gateway, exception);
        var reportPath = CrashReportWriter.WriteStartupFailure(role, exception);
        if (!showDialog) return;
        MessageBox.Show(
            $"PelroTro не удалось запустить ({role}).\n\n{exception.Message}\n\nЖурнал ошибки: {reportPath}",
            "Ошибка запуска PelroTro",
            MessageBoxButton.OK,
            MessageBoxImage.Error);
    }

    /// <summary>
    /// The handlers read _host through null checks because they can fire before the host is built
    /// or after a failed startup has cleared it.
    /// </summary>
    private void InstallCrashHandlers()
    {
        if (_crashHandlersInstalled)
        {
            return;
        }

        _crashHandlersInstalled = true;
        // Dispatcher exceptions are written to a report, logged, tracked as critical and shown.
        // Handled is then set so the application keeps running instead of terminating.
        DispatcherUnhandledException += (_, args) =>
        {
            var crashReportPath = CrashReportWriter.Write("gateway", "dispatcher-unhandled", args.Exception);
            _host?.Services.GetService<ILogger<App>>()?.LogError(args.Exception,
                "Dispatcher unhandled exception. CrashReport={CrashReport}",
                crashReportPath);
            _host?.Services.GetService<IDiagnosticEventSink>()?.Track(
                "critical_error",
                args.Exception.Message,
                "critical",
                "gateway",
                errorType: args.Exception.GetType().Name,
                technical: new Dictionary<string, object?> { ["crashReport"] = crashReportPath });
            MessageBox.Show(
                "PelroTro Шлюз перехватил ошибку и продолжит работу.\n\n" + args.Exception.Message + "\n\nTXT-отчёт: " + crashReportPath,
                "Ошибка PelroTro Шлюз",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            args.Handled = true;
        };

        // An AppDomain unhandled exception cannot stop the process from ending, so it is only
        // written and logged; an exception object that is not an Exception is ignored.
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            if (args.ExceptionObject is Exception exception)
            {
                var crashReportPath = CrashReportWriter.Write("gateway", "appdomain-unhandled", exception);
                _host?.Services.GetService<ILogger<App>>()?.LogCritical(exception,
                    "Fatal unhandled exception. CrashReport={CrashReport}",
                    crashReportPath);
            }
        };

        // SetObserved marks the faulted task's exception as handled once it has been reported and
        // logged.
        TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            var crashReportPath = CrashReportWriter.Write("gateway", "unobserved-task", args.Exception);
            _host?.Services.GetService<ILogger<App>>()?.LogError(args.Exception,
                "Unobserved task exception. CrashReport={CrashReport}",
                crashReportPath);
            args.SetObserved();
        };
    }
}

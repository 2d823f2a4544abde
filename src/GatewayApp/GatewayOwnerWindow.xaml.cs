/*
 * Signs an engineer into a cloud account, either with login and password or through the default
 * browser, then registers this Client with that account and sets DialogResult to true. Both
 * sign-in buttons go through BindAccountAsync. It blocks overlapping runs with a busy flag, links
 * each attempt's cancellation to the window's lifetime, and turns failures into status text.
 * SetBusyState has to be called after every change to the busy flag or to the browser-login source
 * so that the controls stay in step. Closing the window cancels the lifetime source, disposes the
 * services and clears the held tokens.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using PelroTro.Core.Configuration;
using PelroTro.Transport.Cloud;
using PelroTro.Transport.Configuration;
using PelroTro.Shared.Accounts;

namespace PelroTro.GatewayApp;

public partial class GatewayOwnerWindow : Window
{
    private readonly GatewayOwnershipClient _ownership;
    private readonly EngineerCloudService _account;
    /// <summary>
    /// Shared with _account and with the registration helper. It is cleared after success, in every
    /// attempt's finally, and on close, so tokens never outlive an attempt.
    /// </summary>
    private readonly TransientEngineerAccountTokenStore _tokens = new();
    /// <summary>
    /// Cancelled only when the window closes. Every attempt links to it, so closing aborts a
    /// pending sign-in.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Non-null only while a browser sign-in is waiting. It points at that attempt's linked source
    /// so the cancel button stops just that attempt. It is reset to null once registration starts.
    /// </summary>
    private CancellationTokenSource? _browserLogin;
    /// <summary>
    /// Shared by the bind and forgot-password handlers so only one operation runs at a time.
    /// </summary>
    private bool _busy;

    public GatewayOwnerStatus? ConfirmedOwner { get; private set; }
    public string? ConfirmedAccountName { get; private set; }

    public GatewayOwnerWindow(GatewayOwnershipClient ownership, ServerConnectionOptions server, IServerEndpointSelector endpoints)
    {
        InitializeComponent();
        _ownership = ownership;
        _account = new EngineerCloudService(
            new Uri(server.ServerBaseUrl.TrimEnd('/') + "/"),
            _tokens,
            webSiteOrigin: server.InsecureHttpCompatibilityOrigin,
            endpoints: endpoints);
        // The pairing section is shown only when the ownership client supplies a device link. The
        // link is disposed in Closed.
        var deviceLink = ownership.CreateDeviceLinkClient();
        if (deviceLink is not null)
        {
            DevicePairingHost.Child = new AccountDeviceLinkPanel(deviceLink, _lifetime.Token);
            DevicePairingSection.Visibility = Visibility.Visible;
        }

        if (!_ownership.Enabled)
        {
            Title = "Аккаунт — PelroTro Client";
            AccountTitle.Text = "Аккаунт";
            AccountDescription.Text = "Подключите этот Client к своему аккаунту PelroTro.";
            BrowserDescription.Text =
                "Client появится в разделе «Мои компьютеры» аккаунта. ID, ключи и настройки доступа сохраняются. Объекты добавляются отдельно.";
            AccountLoginLabel.Text = "Логин аккаунта";
            BindButton.Content = "Подключиться к аккаунту";
        }

        Loaded += (_, _) => LoginInput.Focus();
        PreviewKeyDown += (_, args) =>
        {
            if (args.Key == Key.Escape)
            {
                args.Handled = true;
                Close();
            }
        };
        // The lifetime source is cancelled before disposal, so pending awaits observe cancellation
        // instead of working against disposed services.
        Closed += (_, _) =>
        {
            PasswordInput.Clear();
            _lifetime.Cancel();
            deviceLink?.Dispose();
            _account.Dispose();
            _tokens.Clear();
        };
    }

    /// <summary>
    /// With a null name the login card stays, so the user can sign in to confirm the name.
    /// Otherwise the login controls are hidden. An empty level shows only the status. The Loaded
    /// handler runs after the constructor's one, so focus ends on the close button, but only if
    /// this is called before the window loads.
    /// </summary>
    internal void ShowBoundAccount(string? accountName, string level, string status)
    {
        AccountTitle.Text = accountName ?? "Аккаунт привязан";
        AccountDescription.Text = level.Length == 0
            ? status
            : status + "\nУровень доступа: " + level;
        if (accountName is null)
        {
            AccountLoginTitle.Text = "Подтвердить имя аккаунта";
            BrowserDescription.Text =
                "Войдите в привязанный аккаунт, чтобы показать его имя в верхней панели.";
            return;
        }
        AccountLoginCard.Visibility = BrowserDescription.Visibility = ConnectionPasswordNote.Visibility = Visibility.Collapsed;
        Loaded += (_, _) => CloseAccountButton.Focus();
    }

    internal void ShowAccountStatus(string status) =>
        StatusText.Text = status;

    private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton != MouseButton.Left)
        {
            return;
        }

        // A double-click toggles maximize. Only a single press reaches DragMove.
        if (e.ClickCount == 2)
        {
            WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
            return;
        }

        DragMove();
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();

    private async void BindButton_Click(object sender, RoutedEventArgs e)
    {
        await BindAccountAsync(async cancellationToken =>
        {
            try
            {
                await _account.LoginAsync(LoginInput.Text, PasswordInput.Password, cancellationToken);
            }
            finally
            {
                PasswordInput.Clear();
            }
        }, browserLogin: false);
    }

    private async void BrowserRegistrationButton_Click(object sender, RoutedEventArgs e)
    {
        await BindAccountAsync(async cancellationToken =>
        {
            // The browser path does not use the typed password, so it is discarded up front.
            PasswordInput.Clear();
            await _account.LoginWithBrowserAsync(OpenBrowserAsync, "gateway", cancellationToken);
        }, browserLogin: true);
    }

    /// <summary>
    /// Authenticates the account, then registers this Client in it.
    /// </summary>
    private async Task BindAccountAsync(Func<CancellationToken, Task> authenticate, bool browserLogin)
    {
        if (_busy)
        {
            return;
        }

        _busy = true;
        ConfirmedOwner = null;
        ConfirmedAccountName = null;
        // Cancelled either by the cancel button or by closing the window. It is disposed when the
        // method returns.
        using var pending = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        _browserLogin = browserLogin ? pending : null;
        SetBusyState();
        StatusText.Text = browserLogin
            ? "Открываю сайт. Завершите регистрацию или войдите в существующий аккаунт и подтвердите вход в Client."
            : "Подтверждаю аккаунт…";
        try
        {
            var result = await GatewayAccountRegistration.AuthenticateAndBindAsync(
                _ownership,
                _account,
                _tokens,
                authenticate,
                onRegistering: () =>
                {
                    // Authentication is done, so the cancel button is hidden for the registration
                    // step.
                    _browserLogin = null;
                    SetBusyState();
                    StatusText.Text = "Регистрирую Client в аккаунте…";
                },
                pending.Token);
            // A cancel that lands after the helper completes still counts as cancelled, so no
            // owner is recorded.
            pending.Token.ThrowIfCancellationRequested();
            ConfirmedOwner = result.Owner;
            ConfirmedAccountName = result.DisplayName ?? result.Login;
            _tokens.Clear();
            DialogResult = true;
        }
        catch (OperationCanceledException)
        {
            StatusText.Text = "Вход отменён или сервер не ответил вовремя.";
        }
        catch (TimeoutException)
        {
            StatusText.Text = "Время ожидания входа через сайт истекло. Нажмите «Войти или зарегистрироваться», чтобы повторить.";
        }
        catch (HttpRequestException)
        {
            StatusText.Text = "Сервер PelroTro недоступен. Проверьте подключение и повторите вход.";
        }
        catch (Win32Exception)
        {
            StatusText.Text = "Не удалось открыть браузер. Проверьте браузер по умолчанию и повторите регистрацию.";
        }
        catch (Exception exception)
        {
            StatusText.Text = exception.Message;
        }
        finally
        {
            // Runs after a success as well, so the tokens are cleared on every path.
            _tokens.Clear();
            _browserLogin = null;
            _busy = false;
            SetBusyState();
        }
    }

    private void CancelBrowserLoginButton_Click(object sender, RoutedEventArgs e)
    {
        // The button is disabled immediately. SetBusyState keeps it disabled once cancellation is
        // requested.
        CancelBrowserLoginButton.IsEnabled = false;
        _browserLogin?.Cancel();
    }

    /// <summary>
    /// Shares the busy flag but leaves _browserLogin alone, so no cancel button appears.
    /// </summary>
    private async void ForgotPasswordButton_Click(object sender, RoutedEventArgs e)
    {
        if (_busy)
        {
            return;
        }

        _busy = true;
        SetBusyState();
        try
        {
            await OpenBrowserAsync(_account.GetAccountWebsiteUri(forgotPassword: true), _lifetime.Token);
            StatusText.Text = "Открыта страница восстановления. После изменения пароля войдите в аккаунт заново.";
        }
        catch (Exception exception)
        {
            StatusText.Text = exception.Message;
        }
        finally
        {
            _busy = false;
            SetBusyState();
        }
    }

    private void SetBusyState()
    {
        BrowserRegistrationButton.IsEnabled = ForgotPasswordButton.IsEnabled = !_busy;
        PasswordInput.IsEnabled = LoginInput.IsEnabled = BindButton.IsEnabled = !_busy;
        CancelBrowserLoginButton.Visibility = _browserLogin is null ? Visibility.Collapsed : Visibility.Visible;
        // Enabled only while a browser attempt exists and has not been cancelled yet.
        CancelBrowserLoginButton.IsEnabled = _browserLogin is not null && !_browserLogin.IsCancellationRequested;
    }

    private static Task OpenBrowserAsync(Uri address, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // UseShellExecute is required to open a URL with the default browser on .NET Core, where
        // it defaults to false. The launch is synchronous, so a completed task is returned to fit
        // the callback shape that LoginWithBrowserAsync takes.
        Process.Start(new ProcessStartInfo(address.AbsoluteUri) { UseShellExecute = true });
        return Task.CompletedTask;
    }
}

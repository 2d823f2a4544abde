/*
 * Links this computer to an account in two steps: Inspect sends the typed code through the client
 * and, on success, shows the returned account name and device id and reveals the approve button.
 * Approve sends that same inspected code and target back. Any edit to the text drops the target
 * and hides approve, so a code must be inspected again. While a request runs the panel is
 * disabled, and cancellation or errors appear as status text.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using PelroTro.Transport.Cloud;

namespace PelroTro.Shared.Accounts;

// A small control that inspects a device-link code and, after the user confirms, approves linking this computer to the shown account.
public sealed class AccountDeviceLinkPanel : StackPanel
{
    private readonly AccountDeviceLinkClient _client;
    private readonly CancellationToken _lifetime;
    private readonly TextBox _code = new() { MaxLength = 64, MinHeight = 40 };
    private readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 8) };
    private readonly Button _inspect = new() { Content = "Проверить код", MinHeight = 40 };
    private readonly Button _approve = new() { Content = "Подтвердить привязку к этому аккаунту", MinHeight = 40, Visibility = Visibility.Collapsed };
    private AccountDeviceLinkTarget? _target;
    /// <summary>
    /// The exact text passed to InspectAsync; approval sends this value rather than rereading the
    /// box.
    /// </summary>
    private string _inspectedCode = "";

    public AccountDeviceLinkPanel(AccountDeviceLinkClient client, CancellationToken lifetime)
    {
        _client = client; _lifetime = lifetime;
        Children.Add(new TextBlock
        {
            Text = "Получите код в разделе «Мои компьютеры» на сайте и введите его здесь. Привязка не меняет ID, ключи и сетевые настройки.",
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10)
        });
        AutomationProperties.SetName(_code, "Код привязки компьютера");
        Children.Add(_code); Children.Add(_inspect); Children.Add(_status); Children.Add(_approve);
        _code.TextChanged += (_, _) => { _target = null; _approve.Visibility = Visibility.Collapsed; };
        _inspect.Click += async (_, _) =>
        {
            // Disabling the whole panel also locks the text box, so the code cannot change while
            // inspection is in flight.
            IsEnabled = false; _approve.Visibility = Visibility.Collapsed;
            try { _inspectedCode = _code.Text; _target = await _client.InspectAsync(_inspectedCode, _lifetime); _status.Text = $"Аккаунт: {_target.AccountName}\nКомпьютер: {_target.DeviceId}\nПодтвердите, что хотите привязать этот компьютер к указанному аккаунту."; _approve.Visibility = Visibility.Visible; }
            catch (OperationCanceledException) { _status.Text = "Проверка отменена."; }
            catch (Exception ex) { _status.Text = ex.Message; }
            finally { IsEnabled = true; }
        };
        _approve.Click += async (_, _) =>
        {
            // A second guard beside the TextChanged reset: a click with no inspected target, or
            // after the text was edited, does nothing.
            if (_target is null || _code.Text != _inspectedCode) return;
            IsEnabled = false;
            // Clearing a non-empty code raises TextChanged, which nulls _target, so a repeated
            // click is ignored.
            try { await _client.ApproveAsync(_inspectedCode, _target, _lifetime); _code.Clear(); _status.Text = "Привязка подтверждена сервером. Обновите список компьютеров в личном кабинете."; _approve.Visibility = Visibility.Collapsed; }
            catch (OperationCanceledException) { _status.Text = "Подтверждение отменено."; }
            catch (Exception ex) { _status.Text = ex.Message; }
            finally { IsEnabled = true; }
        };
    }
}

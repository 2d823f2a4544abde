/*
 * Shows the gateway's main window. The bound account's name is fetched from the ownership client
 * once when the window loads. The account button opens a modal owner dialog that is filled in
 * before it is shown, and the owner it confirms replaces that name. Each time the window becomes
 * visible again, it refreshes the update offer and the view model's store-backed values.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Extensions.Options;
using PelroTro.Core.Configuration;
using PelroTro.GatewayApp.ViewModels;
using PelroTro.Transport.Cloud;
using PelroTro.Transport.Configuration;

namespace PelroTro.GatewayApp;

public partial class MainWindow : Window
{
    private readonly GatewayMainViewModel _viewModel;
    private readonly GatewayOwnershipClient _ownership;
    private readonly ServerConnectionOptions _server;
    private readonly IServerEndpointSelector _endpoints;

    public MainWindow(
        GatewayMainViewModel viewModel,
        GatewayOwnershipClient ownership,
        IOptions<ServerConnectionOptions> server,
        IServerEndpointSelector endpoints)
    {
        InitializeComponent();
        DataContext = _viewModel = viewModel;
        _ownership = ownership;
        _server = server.Value;
        _endpoints = endpoints;
        // A hidden window that is shown again offers a postponed update afresh and rereads the stores.
        IsVisibleChanged += (_, _) =>
        {
            // Only the change to visible matters; hiding the window does nothing here.
            if (!IsVisible) return;
            UpdateOffer.OnWindowOpened();
            _viewModel.Refresh();
        };
        // This async handler catches every failure itself and puts the message into the account
        // label, so an unreachable server leaves the window usable.
        Loaded += async (_, _) =>
        {
            try
            {
                ShowOwner(await _ownership.GetOwnerAsync(CancellationToken.None));
            }
            catch (Exception exception)
            {
                _viewModel.AccountName = "Владелец не известен: " + exception.Message;
            }
        };
    }

    private void ShowOwner(GatewayOwnerStatus? owner) =>
        _viewModel.AccountName = owner is null ? "Не привязан к аккаунту" : owner.AccountName ?? "Аккаунт привязан";

    private async void AccountButton_Click(object sender, RoutedEventArgs e)
    {
        var window = new GatewayOwnerWindow(_ownership, _server, _endpoints) { Owner = this };
        try
        {
            // Read before the window is shown: ShowBoundAccount only takes effect then.
            if (await _ownership.GetOwnerAsync(CancellationToken.None) is { } owner)
            {
                window.ShowBoundAccount(owner.AccountName, owner.Level, owner.Status);
                // The main label is updated as well, so the dialog and the window show the same
                // owner.
                ShowOwner(owner);
            }
        }
        catch (Exception exception)
        {
            window.ShowAccountStatus("Не удалось узнать владельца: " + exception.Message);
        }
        // Only an accepted dialog with a confirmed owner changes the label. The confirmed name is
        // preferred, then the owner's own name, then the generic bound text.
        if (window.ShowDialog() == true && window.ConfirmedOwner is not null)
        {
            _viewModel.AccountName = window.ConfirmedAccountName ?? window.ConfirmedOwner.AccountName ?? "Аккаунт привязан";
        }
    }
}

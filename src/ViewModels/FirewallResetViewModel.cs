/*
 * Resets the firewall through IFirewallResetService in one command, showing the text the service
 * returns in Output and logging success or failure to ActivityLog.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WinRepairSuite.Helpers;
using WinRepairSuite.Models;
using WinRepairSuite.Services;

namespace WinRepairSuite.ViewModels;

public partial class FirewallResetViewModel : ObservableObject
{
    private const string PaneTitle = "Firewall Reset";

    private readonly IFirewallResetService _service;

    [ObservableProperty]
    private bool isBusy;

    [ObservableProperty]
    private string output = string.Empty;

    public FirewallResetViewModel(IFirewallResetService service)
    {
        _service = service;
    }

    [RelayCommand(CanExecute = nameof(CanRun))]
    private async Task ResetFirewallAsync()
    {
        IsBusy = true;
        Output = string.Empty;

        try
        {
            // The returned text replaces Output wholesale; no cancellation token is passed, so
            // this view model cannot cancel a reset.
            Output = await _service.ResetFirewallAsync();
            ActivityLog.Record(PaneTitle, "Firewall restored to default rules", ActivityOutcome.Success);
        }
        catch (Exception ex)
        {
            Output = "Firewall reset failed: " + ex.Message;
            ActivityLog.Record(PaneTitle, "Firewall reset failed: " + ex.Message, ActivityOutcome.Failed);
        }
        finally
        {
            // IsBusy carries no can-execute notification attribute, so the command is re-queried
            // here explicitly after both success and failure.
            IsBusy = false;
            ResetFirewallCommand.NotifyCanExecuteChanged();
        }
    }

    private bool CanRun() => !IsBusy;
}

using CommunityToolkit.Mvvm.ComponentModel;

namespace WinRepairSuite.Models;

/// <summary>
/// One row of a step checklist. It raises change notifications, so a row already on screen
/// updates in place when its step finishes.
/// </summary>
public partial class OperationStep : ObservableObject
{
    public OperationStep(string name, bool isPending)
    {
        Name = name;
        this.isPending = isPending;
    }

    public string Name { get; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasRun))]
    private bool isPending;

    [ObservableProperty]
    private CheckState state = CheckState.Unknown;

    [ObservableProperty]
    private string finding = string.Empty;

    [ObservableProperty]
    private string detail = string.Empty;

    /// <summary>True once the step is no longer waiting to run.</summary>
    public bool HasRun => !IsPending;
}

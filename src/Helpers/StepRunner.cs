using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using WinRepairSuite.Models;

namespace WinRepairSuite.Helpers;

/// <summary>
/// The checklist of a multi-step run: one row per step, closed by name as each step reports,
/// plus the overall progress that StepProgress shows.
/// </summary>
public class StepRunner : ObservableObject
{
    private int _completed;

    /// <summary>What a step is called in the progress text, e.g. "stage".</summary>
    public string Noun { get; set; } = "step";

    public ObservableCollection<OperationStep> Steps { get; } = new();

    /// <summary>Completed steps as 0-100.</summary>
    public double ProgressPercent => Steps.Count == 0 ? 0 : _completed * 100.0 / Steps.Count;

    /// <summary>For example "2 of 4 stages complete"; empty while there are no rows.</summary>
    public string ProgressText => Steps.Count == 0
        ? string.Empty
        : $"{_completed} of {Steps.Count} {Noun}{(Steps.Count == 1 ? "" : "s")} complete";

    /// <summary>Replaces the rows with one pending row per name.</summary>
    public void Begin(IEnumerable<string> names)
    {
        Steps.Clear();
        foreach (var name in names)
            Steps.Add(new OperationStep(name, isPending: true));
        SetCompleted(0);
    }

    /// <summary>Closes the row of that name in place; an unknown name is ignored.</summary>
    public void Complete(string name, CheckState state, string finding, string detail)
    {
        var step = Steps.FirstOrDefault(s => s.Name == name);
        if (step is null) return;
        bool wasPending = step.IsPending;
        step.State = state;
        step.Finding = finding;
        step.Detail = detail;
        step.IsPending = false;
        if (wasPending) SetCompleted(_completed + 1);
    }

    /// <summary>
    /// Closes the rows still pending with this finding. They do not count as complete.
    /// </summary>
    public void AbandonRemaining(string finding)
    {
        foreach (var step in Steps.Where(s => s.IsPending))
        {
            step.Finding = finding;
            step.IsPending = false;
        }
    }

    /// <summary>Removes every row.</summary>
    public void Reset()
    {
        Steps.Clear();
        SetCompleted(0);
    }

    private void SetCompleted(int completed)
    {
        _completed = completed;
        OnPropertyChanged(nameof(ProgressPercent));
        OnPropertyChanged(nameof(ProgressText));
    }
}

using System.Collections;
using System.Windows;
using System.Windows.Controls;

namespace WinRepairSuite.Views.Controls;

/// <summary>
/// A self-contained checklist plus overall progress bar — the per-step progress display a multi-step
/// operation reports while it runs.
/// It only displays what it is handed; the owning view model drives its <see cref="Steps"/> and the two
/// progress properties.
/// </summary>
public partial class StepProgress : UserControl
{
    /// <summary>Card heading, e.g. "Overall progress".</summary>
    public static readonly DependencyProperty TitleProperty =
        DependencyProperty.Register(nameof(Title), typeof(string), typeof(StepProgress), new PropertyMetadata("Progress"));

    /// <summary>
    /// The steps being shown.
    /// </summary>
    public static readonly DependencyProperty StepsProperty =
        DependencyProperty.Register(nameof(Steps), typeof(IEnumerable), typeof(StepProgress), new PropertyMetadata(null));

    /// <summary>Overall progress, 0–100, driving the bar's width.</summary>
    public static readonly DependencyProperty ProgressPercentProperty =
        DependencyProperty.Register(nameof(ProgressPercent), typeof(double), typeof(StepProgress), new PropertyMetadata(0.0));

    /// <summary>Right-aligned caption above the bar, e.g. "3 of 6 complete".</summary>
    public static readonly DependencyProperty ProgressTextProperty =
        DependencyProperty.Register(nameof(ProgressText), typeof(string), typeof(StepProgress), new PropertyMetadata(string.Empty));

    public StepProgress()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Falls back to "Progress" when no title is set.
    /// </summary>
    public string Title
    {
        get => (string)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    /// <summary>
    /// Non-generic IEnumerable so any collection can be bound. It stays null until the owner
    /// supplies one.
    /// </summary>
    public IEnumerable? Steps
    {
        get => (IEnumerable?)GetValue(StepsProperty);
        set => SetValue(StepsProperty, value);
    }

    /// <summary>
    /// Nothing here clamps the value. The setter stores whatever the view model supplies, so
    /// keeping it within 0–100 is the caller's responsibility.
    /// </summary>
    public double ProgressPercent
    {
        get => (double)GetValue(ProgressPercentProperty);
        set => SetValue(ProgressPercentProperty, value);
    }

    /// <summary>
    /// Defaults to empty, so no caption shows until the owner sets one.
    /// </summary>
    public string ProgressText
    {
        get => (string)GetValue(ProgressTextProperty);
        set => SetValue(ProgressTextProperty, value);
    }
}

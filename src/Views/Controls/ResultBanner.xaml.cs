using System.Windows;
using System.Windows.Controls;
using WinRepairSuite.Models;

namespace WinRepairSuite.Views.Controls;

/// <summary>
/// Coloured banner for an operation's final result. The banner state is bound rather than
/// hard-coded per outcome.
/// </summary>
public partial class ResultBanner : UserControl
{
    /// <summary>
    /// Defaults to CheckState.Ok, so a banner whose State is never set reports Ok.
    /// </summary>
    public static readonly DependencyProperty StateProperty =
        DependencyProperty.Register(nameof(State), typeof(CheckState), typeof(ResultBanner),
            new PropertyMetadata(CheckState.Ok));

    /// <summary>
    /// Empty-string default means the getter's cast yields empty text, not null, until a value is
    /// set.
    /// </summary>
    public static readonly DependencyProperty HeadlineProperty =
        DependencyProperty.Register(nameof(Headline), typeof(string), typeof(ResultBanner),
            new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty DetailProperty =
        DependencyProperty.Register(nameof(Detail), typeof(string), typeof(ResultBanner),
            new PropertyMetadata(string.Empty));

    /// <summary>
    /// Typed as object so any content, not only a button, can be supplied. It is null by default,
    /// meaning there is no action.
    /// </summary>
    public static readonly DependencyProperty ActionProperty =
        DependencyProperty.Register(nameof(Action), typeof(object), typeof(ResultBanner),
            new PropertyMetadata(null));

    public ResultBanner()
    {
        InitializeComponent();
    }

    /// <summary>The verdict the banner reports; drives its colour.</summary>
    public CheckState State
    {
        get => (CheckState)GetValue(StateProperty);
        set => SetValue(StateProperty, value);
    }

    /// <summary>The one-line verdict shown in bold.</summary>
    public string Headline
    {
        get => (string)GetValue(HeadlineProperty);
        set => SetValue(HeadlineProperty, value);
    }

    /// <summary>Optional supporting sentence under the headline.</summary>
    public string Detail
    {
        get => (string)GetValue(DetailProperty);
        set => SetValue(DetailProperty, value);
    }

    /// <summary>
    /// What to do next — typically a button.
    /// </summary>
    public object? Action
    {
        get => GetValue(ActionProperty);
        set => SetValue(ActionProperty, value);
    }
}

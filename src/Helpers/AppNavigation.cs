namespace WinRepairSuite.Helpers;

/// <summary>
/// Lets a page send the user to another page by its sidebar label, without holding the
/// navigation view model.
/// </summary>
public static class AppNavigation
{
    /// <summary>Set by NavigationViewModel; opens the page with the given label.</summary>
    public static Action<string>? RequestNavigate { get; set; }

    /// <summary>Does nothing until the sidebar has set RequestNavigate.</summary>
    public static void GoTo(string label) => RequestNavigate?.Invoke(label);
}

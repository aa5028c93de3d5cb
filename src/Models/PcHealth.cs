using System.Collections.Generic;

namespace WinRepairSuite.Models;

/// <summary>One factor feeding the PC Health Score.</summary>
public class HealthFactor
{
    /// <summary>
    /// IsOk treats a MaxPoints of zero or less as passing. With MaxPoints 20, Points of 17 or more
    /// pass.
    /// </summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>What the factor measured, in plain language.</summary>
    public string Detail { get; set; } = string.Empty;

    /// <summary>Points this factor contributed.</summary>
    public double Points { get; set; }

    /// <summary>Most it could have contributed.</summary>
    public double MaxPoints { get; set; }

    /// <summary>
    /// Whether the factor contributed at least 85% of its own maximum.
    /// </summary>
    public bool IsOk => MaxPoints <= 0 || Points >= MaxPoints * 0.85;
}

/// <summary>The finished diagnosis the view renders.</summary>
public class HealthReport
{
    /// <summary>
    /// IsHealthy is Score &gt;= 75, so 75 counts as healthy and 74 does not.
    /// </summary>
    public int    Score { get; set; }
    public string Label { get; set; } = string.Empty;
    public string Headline { get; set; } = string.Empty;
    public string StatusText { get; set; } = string.Empty;

    /// <summary>
    /// Whether the machine reads as healthy - a score of 75 or more.
    /// </summary>
    public bool IsHealthy => Score >= 75;

    public List<HealthFactor> Factors { get; set; } = new();
}

using System;

namespace WinRepairSuite.Models;

/// <summary>One installed third-party driver package.</summary>
public class DriverInfoModel
{
    /// <summary>The published name inside the driver store, e.g. oem42.inf.</summary>
    public string PublishedName { get; set; } = string.Empty;

    /// <summary>The original INF name the driver shipped with, e.g. netwlan.inf.</summary>
    public string OriginalName { get; set; } = string.Empty;

    /// <summary>The vendor who supplied the driver.</summary>
    public string ProviderName { get; set; } = string.Empty;

    /// <summary>The device class, e.g. "Network adapters" or "Display adapters".</summary>
    public string ClassName { get; set; } = string.Empty;

    /// <summary>The class GUID.</summary>
    public string ClassGuid { get; set; } = string.Empty;

    /// <summary>
    /// Left unset, this is DateTime.MinValue.
    /// </summary>
    public DateTime DriverDate { get; set; }
    /// <summary>
    /// Kept as text. Compared as strings, "10.0" sorts before "9.0".
    /// </summary>
    public string   DriverVersion { get; set; } = string.Empty;

    /// <summary>Whether a signature component is present in the package.</summary>
    public bool IsSigned { get; set; }

    /// <summary>The certificate signer, when the package is signed.</summary>
    public string SignerName { get; set; } = string.Empty;

    public DriverStatus Status { get; set; }
}

using WinRepairSuite.Models;

namespace WinRepairSuite.Services;

/// <summary>
/// Secure local file deletion - a single file or a whole folder tree.
/// </summary>
public interface ISecureDeleteService
{
    /// <summary>Live output echo of the running operation.</summary>
    event EventHandler<CommandOutputEventArgs>? OnOutput;

    /// <summary>
    /// Read-only pre-execution scan result preview of what is about to be
    /// destroyed.
    /// </summary>
    Task<WipePreview> PreviewAsync(string[] paths, CancellationToken cancellationToken);

    /// <summary>
    /// Securely wipes each of <paramref name="paths"/> (files and/or folders).
    /// </summary>
    Task<OperationResult> SecureDeleteAsync(string[] paths, int passes, CancellationToken cancellationToken);

    /// <summary>
    /// Deletes <paramref name="copies"/>.
    /// </summary>
    OperationResult RemoveShadowCopies(IReadOnlyList<ShadowCopyInfo> copies);
}

/*
 * Lists the drivers installed in the running Windows image and exports them to a folder, both by
 * launching dism. Listing captures dism's standard output through a private runner that returns an
 * empty string on any failure or cancellation. It parses that text as a pipe-separated table and
 * falls back to a block parser for key: value output when the table yields no rows. Both parsers
 * apply the same status rule: unsigned first, then older than three years, else OK. Export streams
 * each output line through OnOutput and returns the exit code and text in an OperationResult.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using WinRepairSuite.Models;

namespace WinRepairSuite.Services;

public class DriverService : IDriverService
{
    public event EventHandler<CommandOutputEventArgs>? OnOutput;

    /// <summary>
    /// Returns an empty list rather than throwing when dism fails, is canceled or prints nothing,
    /// because the runner reduces all of those to an empty string.
    /// </summary>
    public async Task<List<DriverInfoModel>> GetInstalledDriversAsync(CancellationToken cancellationToken)
    {
        var drivers = new List<DriverInfoModel>();

        // Run DISM to get driver info
        var output = await RunDismCommandAsync("/online /get-drivers /format:table", cancellationToken);

        if (string.IsNullOrEmpty(output))
        {
            return drivers;
        }

        // Parse DISM table output
        var lines = output.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);

        // Stays false until the header row appears, so banner text printed before the table is
        // never split as data.
        bool parsingTable = false;

        foreach (var line in lines)
        {
            // Check if this is the table header line
            if (line.Contains("Published Name") && line.Contains("Original File Name"))
            {
                parsingTable = true;
                continue;
            }

            // Skip separator lines
            if (line.StartsWith("---"))
                continue;

            if (parsingTable)
            {
                // Split by pipe - the separator in the table format
                var parts = line.Split('|');
                // Lines with fewer than six pipe-separated cells, such as status text after the
                // table, are skipped.
                if (parts.Length >= 6)
                {
                    try
                    {
                        // Cell 2 is never read. Cells 0, 1, 3 and 4 give the names, class and
                        // provider, cell 5 the date, 6 the version and 7 the signed flag, the last
                        // two only when present.
                        var driver = new DriverInfoModel
                        {
                            PublishedName = parts[0].Trim(),
                            OriginalName = parts.Length > 1 ? parts[1].Trim() : "",
                            ClassName = parts.Length > 3 ? parts[3].Trim() : "",
                            ProviderName = parts.Length > 4 ? parts[4].Trim() : "",
                            DriverVersion = parts.Length > 6 ? parts[6].Trim() : "",
                        };

                        // Parse date - format often is YYYY-MM-DD or MM/DD/YYYY
                        if (parts.Length > 5 && DateTime.TryParse(parts[5].Trim(), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var date))
                        {
                            driver.DriverDate = date;
                        }

                        // Parse signed state
                        if (parts.Length > 7)
                        {
                            // Matched after trimming and lowercasing, so True, YES or Signed all
                            // count; other text sets false, and a row without an eighth cell keeps
                            // the model's initial IsSigned.
                            var signed = parts[7].Trim().ToLowerInvariant();
                            driver.IsSigned = signed == "true" || signed == "yes" || signed == "signed";
                        }

                        // Determine status
                        if (!driver.IsSigned)
                        {
                            driver.Status = DriverStatus.Unsigned;
                        }
                        else if (driver.DriverDate != default && driver.DriverDate < DateTime.Now.AddYears(-3))
                        {
                            driver.Status = DriverStatus.Outdated;
                        }
                        else
                        {
                            driver.Status = DriverStatus.OK;
                        }

                        drivers.Add(driver);
                    }
                    catch
                    {
                        // Skip malformed lines
                    }
                }
            }
        }

        // If table parsing didn't work, try the alternative format parsing (less common)
        if (drivers.Count == 0)
        {
            drivers = ParseDefaultFormat(output);
        }

        return drivers;
    }

    /// <summary>
    /// Builds one record per block that starts with a Published Name line and ends with a Signer
    /// line; the Signer line sets signing and status and commits the record. Lines before the first
    /// Published Name, or between a Signer line and the next Published Name, are ignored because
    /// current is null there.
    /// </summary>
    private List<DriverInfoModel> ParseDefaultFormat(string output)
    {
        var drivers = new List<DriverInfoModel>();
        var lines = output.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);

        DriverInfoModel? current = null;

        foreach (var line in lines)
        {
            var trimmed = line.Trim();

            // A new Published Name discards any record still open, so a block that never reached a
            // Signer line is dropped.
            if (trimmed.StartsWith("Published Name", StringComparison.OrdinalIgnoreCase))
            {
                current = new DriverInfoModel { PublishedName = GetValueAfterColon(trimmed) };
            }
            else if (current != null)
            {
                if (trimmed.StartsWith("Original File Name", StringComparison.OrdinalIgnoreCase))
                {
                    current.OriginalName = GetValueAfterColon(trimmed);
                }
                else if (trimmed.StartsWith("Class Name", StringComparison.OrdinalIgnoreCase))
                {
                    current.ClassName = GetValueAfterColon(trimmed);
                }
                else if (trimmed.StartsWith("Provider Name", StringComparison.OrdinalIgnoreCase))
                {
                    current.ProviderName = GetValueAfterColon(trimmed);
                }
                else if (trimmed.StartsWith("Driver Version", StringComparison.OrdinalIgnoreCase))
                {
                    current.DriverVersion = GetValueAfterColon(trimmed);
                }
                else if (trimmed.StartsWith("Date", StringComparison.OrdinalIgnoreCase))
                {
                    // A date that fails to parse leaves DriverDate at default, which the status
                    // check below treats as not outdated.
                    var dateStr = GetValueAfterColon(trimmed);
                    if (DateTime.TryParse(dateStr, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var date))
                    {
                        current.DriverDate = date;
                    }
                }
                else if (trimmed.StartsWith("Signer", StringComparison.OrdinalIgnoreCase))
                {
                    current.SignerName = GetValueAfterColon(trimmed);
                    // An empty signer or the phrase Not digitally signed, in any letter case,
                    // marks the driver unsigned.
                    current.IsSigned = !string.IsNullOrWhiteSpace(current.SignerName) &&
                                       !current.SignerName.Equals("Not digitally signed", StringComparison.OrdinalIgnoreCase);

                    if (!current.IsSigned)
                    {
                        current.Status = DriverStatus.Unsigned;
                    }
                    else if (current.DriverDate != default && current.DriverDate < DateTime.Now.AddYears(-3))
                    {
                        current.Status = DriverStatus.Outdated;
                    }
                    else
                    {
                        current.Status = DriverStatus.OK;
                    }

                    drivers.Add(current);
                    current = null;
                }
            }
        }

        return drivers;
    }

    /// <summary>
    /// Returns the trimmed text after the first colon, or empty when there is no colon or nothing
    /// follows it. For example, "Published Name : oem12.inf" gives "oem12.inf", and any later
    /// colons stay in the value.
    /// </summary>
    private static string GetValueAfterColon(string line)
    {
        var colonIndex = line.IndexOf(':');
        if (colonIndex < 0 || colonIndex >= line.Length - 1)
            return "";
        return line.Substring(colonIndex + 1).Trim();
    }

    public async Task<OperationResult> ExportDriversAsync(string destinationPath, CancellationToken cancellationToken)
    {
        OnOutput?.Invoke(this, new CommandOutputEventArgs($"Exporting drivers to: {destinationPath}", false));
        // The destination is quoted so a path containing spaces reaches dism as one argument.
        var arguments = $"/online /export-driver /destination:\"{destinationPath}\"";

        var startInfo = new ProcessStartInfo("dism", arguments)
        {
            CreateNoWindow = true,
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8
        };

        using var process = new Process { StartInfo = startInfo, EnableRaisingEvents = true };
        // Canceling kills dism if it is still running; any exception from the check or Kill is
        // swallowed so the callback cannot throw.
        using var registration = cancellationToken.Register(() =>
        {
            try
            {
                if (!process.HasExited)
                {
                    process.Kill();
                }
            }
            catch
            {
                // ignore
            }
        });

        var outputTcs = new TaskCompletionSource<bool>();
        var errorTcs = new TaskCompletionSource<bool>();
        var fullOutput = new StringBuilder();

        process.OutputDataReceived += (s, e) =>
        {
            if (e.Data == null)
            {
                outputTcs.TrySetResult(true);
            }
            else
            {
                lock (fullOutput) fullOutput.AppendLine(e.Data);
                OnOutput?.Invoke(this, new CommandOutputEventArgs(e.Data, false));
            }
        };

        process.ErrorDataReceived += (s, e) =>
        {
            if (e.Data == null)
            {
                errorTcs.TrySetResult(true);
            }
            else
            {
                lock (fullOutput) fullOutput.AppendLine(e.Data);
                OnOutput?.Invoke(this, new CommandOutputEventArgs(e.Data, true));
            }
        };

        try
        {
            process.Start();
        }
        catch (Exception ex)
        {
            return new OperationResult(false, -1, $"Failed to start DISM export: {ex.Message}");
        }

        process.BeginOutputReadLine();
        process.BeginErrorReadLine();

        try
        {
            // The catch runs only when the token is already canceled as Task.Run is called. A
            // cancel during the wait kills dism through the registration, and the method then
            // returns a result built from the killed process's exit code.
            await Task.Run(() => process.WaitForExit(), cancellationToken);
        }
        catch (OperationCanceledException)
        {
            return new OperationResult(false, -1, "Driver export canceled by user.");
        }

        // Waits for the null end-of-stream callbacks so fullOutput holds every line before it is
        // used in a failure message.
        await Task.WhenAll(outputTcs.Task, errorTcs.Task);

        var exitCode = process.ExitCode;
        var success = exitCode == 0;

        // Success reports only the destination; failure includes the exit code and all collected
        // output from both streams.
        return new OperationResult(
            success,
            exitCode,
            success ? $"Drivers exported successfully to {destinationPath}" : $"Export failed with exit code {exitCode}.\n{fullOutput}"
        );
    }

    /// <summary>
    /// Runs dism and returns its standard output. Standard error is only drained, and any exception
    /// during start, waiting or cancellation yields an empty string instead of propagating.
    /// </summary>
    private async Task<string> RunDismCommandAsync(string arguments, CancellationToken cancellationToken)
    {
        var startInfo = new ProcessStartInfo("dism", arguments)
        {
            CreateNoWindow = true,
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8
        };

        using var process = new Process { StartInfo = startInfo, EnableRaisingEvents = true };
        using var registration = cancellationToken.Register(() =>
        {
            try
            {
                if (!process.HasExited)
                {
                    process.Kill();
                }
            }
            catch
            {
                // ignore
            }
        });

        var outputTcs = new TaskCompletionSource<bool>();
        var errorTcs = new TaskCompletionSource<bool>();
        var output = new StringBuilder();

        process.OutputDataReceived += (s, e) =>
        {
            if (e.Data == null)
            {
                outputTcs.TrySetResult(true);
            }
            else
            {
                output.AppendLine(e.Data);
            }
        };

        process.ErrorDataReceived += (s, e) =>
        {
            if (e.Data == null)
            {
                errorTcs.TrySetResult(true);
            }
        };

        try
        {
            process.Start();

            process.BeginOutputReadLine();
            process.BeginErrorReadLine();

            await Task.Run(() => process.WaitForExit(), cancellationToken);
            await Task.WhenAll(outputTcs.Task, errorTcs.Task);
        }
        catch
        {
            return string.Empty;
        }

        return output.ToString();
    }
}

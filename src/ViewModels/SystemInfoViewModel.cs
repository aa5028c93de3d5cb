/*
 * Loads a system-information snapshot from a service at construction and on the refresh command,
 * exposing it with an error message, a busy flag, and formatted RAM and uptime strings. The
 * formatted properties are computed from SystemInfo and re-announced whenever it changes.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WinRepairSuite.Services;

namespace WinRepairSuite.ViewModels
{
    public partial class SystemInfoViewModel : ObservableObject
    {
        private readonly ISystemInfoService _service;

        [ObservableProperty]
        private WinRepairSuite.Models.SystemInfoModel? _systemInfo;

        [ObservableProperty]
        private bool _isBusy;

        [ObservableProperty]
        private string? _errorMessage;

        public SystemInfoViewModel(ISystemInfoService service)
        {
            _service = service;
            // Started without awaiting. RefreshAsync catches every exception itself, so the
            // discarded task does not surface errors.
            _ = RefreshAsync();
        }

        [RelayCommand]
        private async Task RefreshAsync()
        {
            IsBusy = true;
            // Cleared first so a successful retry removes an earlier failure message; a failure
            // keeps the previous SystemInfo.
            ErrorMessage = null;
            try
            {
                SystemInfo = await _service.GetSystemInfoAsync(CancellationToken.None);
            }
            catch (Exception ex)
            {
                ErrorMessage = $"Failed to load system info: {ex.Message}";
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// The formatted properties have no backing fields, so bindings learn of changes only
        /// through these notifications.
        /// </summary>
        partial void OnSystemInfoChanged(WinRepairSuite.Models.SystemInfoModel? value)
        {
            OnPropertyChanged(nameof(TotalRamFormatted));
            OnPropertyChanged(nameof(AvailableRamFormatted));
            OnPropertyChanged(nameof(UptimeFormatted));
        }

        public string TotalRamFormatted => SystemInfo is null ? "—" : FormatBytes(SystemInfo.TotalRamBytes);
        public string AvailableRamFormatted => SystemInfo is null ? "—" : FormatBytes(SystemInfo.AvailableRamBytes);
        /// <summary>
        /// Seconds are dropped: 1 day, 3 hours, 5 minutes and 40 seconds shows as "1d 3h 5m".
        /// </summary>
        public string UptimeFormatted => SystemInfo is null ? "—" : $"{SystemInfo.SystemUptime.Days}d {SystemInfo.SystemUptime.Hours}h {SystemInfo.SystemUptime.Minutes}m";

        public static string FormatBytes(long bytes)
        {
            string[] sizes = { "B", "KB", "MB", "GB", "TB" };
            double len = bytes;
            int order = 0;
            // Divides by 1024 until the value is under 1024 or the unit reaches TB. For example,
            // 1536 gives "1.5 KB", and negative values stay in bytes.
            while (len >= 1024 && order < sizes.Length - 1)
            {
                order++;
                len /= 1024;
            }
            return $"{len:0.##} {sizes[order]}";
        }
    }
}

/*
 * Reads antivirus and firewall health from the Windows Security Center API and maps it to a
 * ProtectionState. Each public getter passes one provider flag to a shared query, which turns any
 * failure or unrecognised health code into Unknown.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace WinRepairSuite.Services
{
    /// <summary>
    /// Reads antivirus and firewall protection state from the Windows Security Center API
    /// (wscapi.dll).
    /// </summary>
    [SupportedOSPlatform("windows")]
    public sealed class SecurityCenterService
    {
        [DllImport("wscapi.dll")]
        private static extern int WscGetSecurityProviderHealth(int providers, out int health);

        /// <summary>
        /// Provider values are bit flags passed to WscGetSecurityProviderHealth.
        /// </summary>
        private const int ProviderFirewall = 0x1;
        private const int ProviderAntivirus = 0x4;

        public ProtectionState GetAntivirusState() => Query(ProviderAntivirus);
        public ProtectionState GetFirewallState() => Query(ProviderFirewall);

        private static ProtectionState Query(int provider)
        {
            // A missing wscapi.dll, a missing entry point or any other exception becomes Unknown
            // instead of reaching the caller.
            try
            {
                // A nonzero return means the call failed, so the health value is ignored.
                if (WscGetSecurityProviderHealth(provider, out int health) != 0)
                    return ProtectionState.Unknown;

                // Codes 0 to 3 each map to a state. Any other code, such as 7, falls through to
                // Unknown.
                return health switch
                {
                    0 => ProtectionState.Good,
                    1 => ProtectionState.NotMonitored,
                    2 => ProtectionState.Poor,
                    3 => ProtectionState.Snoozed,
                    _ => ProtectionState.Unknown,
                };
            }
            catch (DllNotFoundException) { return ProtectionState.Unknown; }
            catch (EntryPointNotFoundException) { return ProtectionState.Unknown; }
            catch { return ProtectionState.Unknown; }
        }
    }
}

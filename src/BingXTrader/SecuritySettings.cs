/*
 * Plain data holder for a security check's last time, result and address, next due time, and
 * blocked flag.
 */
using System;

namespace BingXTrader
{
    public class SecuritySettings
    {
        public DateTime LastCheckTime { get; set; } = DateTime.MinValue;
        /// <summary>
        /// Evaluated when the object is created, so the default is 48 hours after construction, in
        /// UTC.
        /// </summary>
        public DateTime NextCheckTime { get; set; } = DateTime.UtcNow.AddHours(48);
        public bool LastCheckResult { get; set; } = true;
        public string LastCheckUrl { get; set; } = "";
        public bool IsBlocked { get; set; } = false;
    }
}

/*
 * Holds a user's identifier and API credentials, plus an optional validation date that stays null
 * until set.
 */
using System;

namespace BingXTrader
{
    public class UserConfig
    {
        public string Uid { get; set; } = string.Empty;
        public string ApiKey { get; set; } = string.Empty;
        public string ApiSecret { get; set; } = string.Empty;
        public DateTime? LastValidationDate { get; set; }
    }
}

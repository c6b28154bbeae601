/*
 * Plain mirror of license fields with derived checks. A fresh instance has the FREE tier, so both
 * tier checks are false.
 */
using System;
using System.Collections.Generic;

namespace Galtevex.Models;

/// <summary>Host-side mirror of the device's license status. Tier: FREE / BASIC / PRO.</summary>
public sealed class LicenseStatus
{
    public string Tier { get; set; } = "FREE";
    public string Source { get; set; } = "none";
    public int Kid { get; set; }
    public long ExpiresAt { get; set; }
    public long LeaseUntil { get; set; }
    public int DemoSecondsLeft { get; set; }
    public long BuildExpiresAt { get; set; }
    public bool BuildExpired { get; set; }
    public List<string> Feat { get; set; } = new();
    public string Sub { get; set; } = "";
    public string BuildKind { get; set; } = "RELEASE";

    /// <summary>
    /// The comparison ignores case, so "pro" and "Pro" also count.
    /// </summary>
    public bool IsPro => string.Equals(Tier, "PRO", StringComparison.OrdinalIgnoreCase);

    /// <summary>Paid in any tier (BASIC or PRO).</summary>
    public bool IsLicensed => IsPro || string.Equals(Tier, "BASIC", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Exact, case-sensitive match against the Feat entries; returns false when the list is empty.
    /// </summary>
    public bool HasFeature(string feature) => Feat.Contains(feature);
}

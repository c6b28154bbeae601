using System;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;

namespace Dashboard.Services;

/// <summary>Was ein WLED-Node von sich gibt, reichlich verdünnt — <c>/json</c>
/// ist riesig (Effekte, Paletten, Livedata), gebraucht wird eine Handvoll.</summary>
public sealed record WledInfo(string Name, string Version, int LedCount);

/// <summary>Ein gefundener Node — <see cref="Board"/> ist die Info-Board-ID
/// (32 ESP32, 34 ESP32-S3, 82 ESP8266).</summary>
public sealed record WledNode(string Name, string Ip, int Board, bool LedsOn, uint Build)
{
    /// <summary>
    /// Board 33 and 35 are named here as well, beyond the IDs listed in the summary.
    /// </summary>
    public string BoardText => Board switch
    {
        32 => "ESP32",
        33 => "ESP32-S2",
        34 => "ESP32-S3",
        35 => "ESP32-C3",
        82 => "ESP8266",
        _ => $"board {Board}",
    };

    public string Summary => $"{BoardText}, build {Build}, LEDs {(LedsOn ? "on" : "off")}";
}

using System;
using System.Text.Json.Serialization;

namespace Dashboard.Config;

/// <summary>
/// Eine Konfigurationsdatei (.jalnera / .json) als Ganzes: die Bloecke aus WebModels plus
/// Kollisionsschutz und LED-Streifen. Network, Collision und LedStrip bleiben null, wenn die Datei
/// sie nicht enthaelt; WebConfigCbor schreibt dann keine Keys dafuer.
/// </summary>
public sealed class WebConfigFile
{
    [JsonPropertyName("rig")]                                  public WebRig Rig { get; set; } = new();
    [JsonPropertyName("speed")]                                public WebSpeed Speed { get; set; } = new();
    [JsonPropertyName("setup")]                                public WebSetup Setup { get; set; } = new();
    [JsonPropertyName("network")]                              public WebNetwork? Network { get; set; }
    [JsonPropertyName("actuators")]                            public WebActuator[] Actuators { get; set; } = Array.Empty<WebActuator>();
    [JsonPropertyName("collision")]                            public WebCollision? Collision { get; set; }
    [JsonPropertyName("led_strip")]                            public WebLedStrip? LedStrip { get; set; }
}

/// <summary>
/// Kollisionsschutz: globales Enable plus die Cockpit-Boxen (der CBOR-Block hat zwei Slots).
/// </summary>
public sealed class WebCollision
{
    [JsonPropertyName("enable")]                               public int Enable { get; set; }
    [JsonPropertyName("boxes")]                                public WebCollisionBox[] Boxes { get; set; } = Array.Empty<WebCollisionBox>();
}

/// <summary>
/// Eine Box: Enable, Zentrum, Halbachsen und Yaw, alles ints wie auf dem Draht.
/// </summary>
public sealed class WebCollisionBox
{
    [JsonPropertyName("enable")]                               public int Enable { get; set; }
    [JsonPropertyName("cx")]                                   public int Cx { get; set; }
    [JsonPropertyName("cy")]                                   public int Cy { get; set; }
    [JsonPropertyName("cz")]                                   public int Cz { get; set; }
    [JsonPropertyName("hx")]                                   public int Hx { get; set; }
    [JsonPropertyName("hy")]                                   public int Hy { get; set; }
    [JsonPropertyName("hz")]                                   public int Hz { get; set; }
    [JsonPropertyName("yaw")]                                  public int Yaw { get; set; }
}

/// <summary>
/// LED-Streifen / WLED-Node: Enable, Name (max. 32 Byte), IP als Text, Helligkeit und die
/// LED-Bereiche je Aktuator.
/// </summary>
public sealed class WebLedStrip
{
    [JsonPropertyName("enable")]                               public int Enable { get; set; }
    [JsonPropertyName("wled_name")]                            public string WledName { get; set; } = "";
    [JsonPropertyName("wled_ip")]                              public string WledIp { get; set; } = "";
    [JsonPropertyName("brightness")]                           public int Brightness { get; set; }
    [JsonPropertyName("ranges")]                               public WebLedRange[] Ranges { get; set; } = Array.Empty<WebLedRange>();
}

/// <summary>
/// Ein LED-Bereich; Actuator -1 heisst "keinem Aktuator zugeordnet".
/// </summary>
public sealed class WebLedRange
{
    [JsonPropertyName("actuator")]                             public int Actuator { get; set; }
    [JsonPropertyName("start")]                                public int Start { get; set; }
    [JsonPropertyName("leds")]                                 public int Leds { get; set; }
    [JsonPropertyName("zero_at_end")]                          public int ZeroAtEnd { get; set; }
    [JsonPropertyName("gap")]                                  public int Gap { get; set; }
}

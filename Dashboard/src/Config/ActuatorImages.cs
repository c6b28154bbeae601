/*
 * Loads the bundled picture for an actuator type from the app's assets. Returns null when the
 * asset does not exist or loading throws.
 */
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace Dashboard.Config;

/// <summary>
/// Aktuator-Bilder (pics/actuators) je Type.
/// </summary>
public static class ActuatorImages
{
    private const string Base = "avares://Dashboard/Assets/pics/actuators/";

    public static Bitmap? Load(ActuatorType type)
    {
        try
        {
            // Any type not listed here gets the linear picture.
            string file = type switch
            {
                ActuatorType.Rotating => "act_rotating.png",
                ActuatorType.Belt or ActuatorType.BeltTorque => "act_belt.png",
                ActuatorType.PwmWind => "act_pwmwind.png",
                _ => "act_linear.png",
            };
            Uri uri = new(Base + file);
            return AssetLoader.Exists(uri) ? new Bitmap(AssetLoader.Open(uri)) : null;
        }
        catch
        {
            return null;
        }
    }
}

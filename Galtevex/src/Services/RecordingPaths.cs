namespace Galtevex.Services;

public static class RecordingPaths
{
    /// <summary>
    /// Fester Demo-Ordner der ausgelieferten Beispielaufnahme (datarecording neben
    /// der exe).
    /// </summary>
    public static string DemoFolder =>
        Path.Combine(AppContext.BaseDirectory, "datarecording");
}

// Stand-in for the BepInEx loader: log sources (BepInEx.Logging), printing to the console.
namespace BepInEx.Logging;

public class ManualLogSource
{
    private readonly string _sourceName;

    public ManualLogSource(string sourceName) => _sourceName = sourceName;

    public void LogInfo(object data) => Log("Info", data);
    public void LogWarning(object data) => Log("Warning", data);
    public void LogError(object data) => Log("Error", data);

    /// <summary>
    /// Writes straight to the console; BepInEx instead hands log events to its listeners.
    /// </summary>
    private void Log(string level, object data) => System.Console.WriteLine($"[{level}: {_sourceName}] {data}");
}

public static class Logger
{
    public static ManualLogSource CreateLogSource(string sourceName) => new(sourceName);
}

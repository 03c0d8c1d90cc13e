// Stand-in for the BepInEx loader: log sources (BepInEx.Logging), printing to the console.
namespace BepInEx.Logging;

public class ManualLogSource
{
    public ManualLogSource(string sourceName) => SourceName = sourceName;

    public string SourceName { get; }

    public void LogInfo(object data) => Log("Info", data);
    public void LogMessage(object data) => Log("Message", data);
    public void LogWarning(object data) => Log("Warning", data);
    public void LogError(object data) => Log("Error", data);

    private void Log(string level, object data) => System.Console.Out.WriteLine($"[{level}: {SourceName}] {data}");
}

public static class Logger
{
    public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);
}

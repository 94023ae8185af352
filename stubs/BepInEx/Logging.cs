// Stand-in for BepInEx's log source: prints "[Level  :Source] text" lines to standard output.
using System;
namespace BepInEx.Logging;
public class ManualLogSource
{
    private readonly string name;
    public ManualLogSource(string sourceName) => name = sourceName;
    public void LogInfo(object data) => Log("Info", data);
    public void LogWarning(object data) => Log("Warning", data);
    private void Log(string level, object data) => Console.Out.WriteLine($"[{level,-7}:{name}] {data}");
}

// Stand-in for BepInEx: plug-in attributes, the config file under BepInEx/config, and a console log.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
namespace BepInEx
{
 [AttributeUsage(AttributeTargets.Class)]
 public sealed class BepInPlugin : Attribute { public string GUID { get; } public string Name { get; } public string Version { get; } public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; } }
 [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
 public sealed class BepInDependency : Attribute
 {
  public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
  public string DependencyGUID { get; } public DependencyFlags Flags { get; }
  public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { this.DependencyGUID = DependencyGUID; this.Flags = Flags; }
 }
 public static class Paths { public static string BepInExRootPath { get; set; } = Path.Combine(Environment.CurrentDirectory, "BepInEx"); }
 public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
 {
  protected ManualLogSource Logger { get; }
  public ConfigFile Config { get; }
  protected BaseUnityPlugin() { var info = GetType().GetCustomAttribute<BepInPlugin>(); Logger = new ManualLogSource(info.Name); Config = new ConfigFile(Path.Combine(Paths.BepInExRootPath, "config", info.GUID + ".cfg"), true); }
 }
}
namespace BepInEx.Logging
{
 public sealed class ManualLogSource
 {
  public string SourceName { get; }
  public ManualLogSource(string sourceName) { SourceName = sourceName; }
  void Log(string level, object data) => Console.WriteLine("[" + level.PadRight(7) + ":" + SourceName + "] " + data);
  public void LogInfo(object data) => Log("Info", data);
  public void LogWarning(object data) => Log("Warning", data);
  public void LogError(object data) => Log("Error", data);
 }
}
namespace BepInEx.Configuration
{
 /// <summary>
 /// Setting Value here only stores it; in BepInEx, setting it raises SettingChanged and can save
 /// the file.
 /// </summary>
 public sealed class ConfigEntry<T> { public T Value { get; set; } }
 /// <summary>Reads "[Section]" and "Key = value" lines; each Bind writes the bound entries back with their descriptions.</summary>
 public sealed class ConfigFile
 {
  readonly string path; readonly Dictionary<string, string> read = new(); readonly List<(string Section, string Key, string Description, Func<string> Value)> bound = new();
  public ConfigFile(string configPath, bool saveOnInit)
  {
   path = configPath; string section = "";
   if (File.Exists(path)) foreach (var line in File.ReadAllLines(path).Select(l => l.Trim()))
    if (line.StartsWith("[")) section = line.Trim('[', ']');
    else if (!line.StartsWith("#") && line.Contains("=")) read[section + "." + line.Substring(0, line.IndexOf('=')).Trim()] = line.Substring(line.IndexOf('=') + 1).Trim();
  }
  public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
  {
   var entry = new ConfigEntry<T> { Value = defaultValue };
   if (read.TryGetValue(section + "." + key, out var text)) try { entry.Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
    catch (Exception e) when (e is FormatException or OverflowException) { Console.WriteLine("[Warning:BepInEx] " + section + "." + key + " = " + text + " cannot be read; the default " + defaultValue + " stays."); }
   bound.Add((section, key, description, () => Convert.ToString(entry.Value, CultureInfo.InvariantCulture).ToLowerInvariant()));
   Directory.CreateDirectory(Path.GetDirectoryName(path));
   // Each key gets only a description line, without the setting type and default value comment
   // lines that BepInEx writes.
   File.WriteAllText(path, string.Concat(bound.GroupBy(b => b.Section).Select(g => "[" + g.Key + "]\n\n" + string.Concat(g.Select(b => "## " + b.Description + "\n" + b.Key + " = " + b.Value() + "\n\n")))));
   return entry;
  }
 }
}

using System.IO;
using Newtonsoft.Json;
namespace TabsTeamfightTactics.Next;
/// <summary>
/// The run lives as JSON in BepInEx's config folder, so it survives restarts. A free-mode run is
/// never written: StartFreeMode saves the real run first, and the main menu reloads it from here.
/// </summary>
public static class RunStore {
 static string Folder => Path.Combine(BepInEx.Paths.ConfigPath, "TabsTeamfightTactics.Next");
 static string RunPath => Path.Combine(Folder, "run.json");
 public static RunData Load() {
  if (!File.Exists(RunPath)) return null;
  return JsonConvert.DeserializeObject<RunData>(File.ReadAllText(RunPath));
 }
 public static void Save(RunData run) {
  if (run == null || run.FreeMode) return;
  Directory.CreateDirectory(Folder); File.WriteAllText(RunPath, JsonConvert.SerializeObject(run));
 }
 /// <summary>The previous run is copied aside (one slot) rather than moved, so a new run that fails to start leaves it loadable.</summary>
 public static void Archive() { if (File.Exists(RunPath)) File.Copy(RunPath, Path.Combine(Folder, "run.previous.json"), true); }
}

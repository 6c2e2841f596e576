// The start: a console host that does the host's part and no more. It loads the plug-in as BepInEx
// would, opens the game's main menu on the stand-in host, runs frames, and plays one gesture a line
// from standard input (see README.md for the list).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx;
using DeepModTools;
using Landfall.TABS;
using Landfall.TABS.GameMode;
using Landfall.TABS.GameState;
using TabsTeamfightTactics.Next;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

System.Globalization.CultureInfo.CurrentCulture = System.Globalization.CultureInfo.InvariantCulture;
// Runs are saved in this folder, so a later start can continue the last one.
Paths.ConfigPath = args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "tabs-tactics-next");
Directory.CreateDirectory(Paths.ConfigPath);
var plugin = new GameObject("BepInEx_Manager").AddComponent<MainPlugin>();
UnityEngine.Object.DontDestroyOnLoad(plugin.gameObject);
SceneManager.LoadScene("MainMenu");
Settle();
GameObject hovered = null;
for (string line; (line = Console.ReadLine()) != null;)
{
    line = line.Trim(); if (line.Length == 0 || line.StartsWith("#")) continue;
    Console.WriteLine("> " + line);
    int cut = line.IndexOf(' '); string verb = cut < 0 ? line : line[..cut], rest = cut < 0 ? "" : line[(cut + 1)..].Trim();
    if (verb == "quit") break;
    try { Do(verb, rest); } catch (Exception e) { Console.WriteLine("  ! " + e.Message); }
    Settle();
}

void Do(string verb, string rest)
{
    var state = ServiceLocator.GetService<GameStateManager>();
    switch (verb)
    {
        case "show":
            foreach (var canvas in Screens())
            {
                var lines = new List<string>(); Show(canvas.transform, lines);
                if (lines.Count > 0) Console.WriteLine("  [" + canvas.name + "]\n    " + string.Join("\n    ", lines));
            }
            break;
        case "click": Click(Find(rest, typeof(IPointerClickHandler)), PointerEventData.InputButton.Left); break;
        case "right-click": Click(Find(rest, typeof(IPointerClickHandler)), PointerEventData.InputButton.Right); break;
        case "hover":
            var target = Find(rest, typeof(IPointerEnterHandler));
            if (hovered) ExecuteEvents.Execute(hovered, new PointerEventData(null), ExecuteEvents.pointerExitHandler);
            ExecuteEvents.Execute(hovered = target, new PointerEventData(null) { position = Centre(target) }, ExecuteEvents.pointerEnterHandler);
            break;
        case "drag":
        {
            // "drag <card> onto <card>" or "drag <card> onto unit <n>".
            var parts = rest.Split(" onto ", 2); var card = Find(parts[0], typeof(IBeginDragHandler)); var onto = parts[1].Trim();
            var other = onto.StartsWith("unit ") ? null : Find(onto, typeof(IBeginDragHandler));
            var drop = other ? new PointerEventData(null) { pointerEnter = other.GetComponentInChildren<TMP_Text>().gameObject, position = Centre(other) }
                : new PointerEventData(null) { position = Camera.main.WorldToScreenPoint(Field()[int.Parse(onto[5..]) - 1].transform.position) };
            ExecuteEvents.Execute(card, drop, ExecuteEvents.beginDragHandler);
            ExecuteEvents.Execute(card, drop, ExecuteEvents.dragHandler);
            ExecuteEvents.Execute(card, drop, ExecuteEvents.endDragHandler);
            break;
        }
        case "place":
        {
            // "place <roster card> <x> <z>": the card is clicked, then the game's brush places its unit at that ground point.
            var words = rest.Split(' '); float x = float.Parse(words[^2]), z = float.Parse(words[^1]);
            Click(Find(string.Join(" ", words[..^2]), typeof(IPointerClickHandler), PlacementUI.Instance), PointerEventData.InputButton.Left);
            var brush = ((CampaignGameMode)ServiceLocator.GetService<GameModeService>().CurrentGameMode).Brush;
            var unit = brush.PlaceUnit(brush.selected, new Vector3(x, 0, z), Team.Red);
            Console.WriteLine(unit ? "  placed " + Describe(unit) : "  refused");
            break;
        }
        case "remove":
            var removed = Field()[int.Parse(rest) - 1];
            if (removed.Team != Team.Red) { Console.WriteLine("  not yours"); break; }
            ((CampaignGameMode)ServiceLocator.GetService<GameModeService>().CurrentGameMode).Brush.RemoveUnitInternal(removed, Team.Red);
            break;
        case "start":
            Click(Native("StartButton"), PointerEventData.InputButton.Left);
            Console.WriteLine("  " + (state.GameState == GameState.RunningState ? "battle" : "still placing"));
            break;
        case "wait": StandIn.Run(float.Parse(rest)); break;
        case "units": { int n = 0; foreach (var u in Field()) Console.WriteLine("  #" + ++n + " " + Describe(u)); } break;
        case "placement": state.EnterPlacementState(); break;
        case "menu": Click(Native("MenuButton"), PointerEventData.InputButton.Left); break;
        case "language": Localizer.m_locale = Enum.Parse<Localizer.Language>(rest); break;
        default: Console.WriteLine("  unknown gesture"); break;
    }
}

// Frames until a started load has finished, as the game shows its loading screen meanwhile.
void Settle()
{
    StandIn.Frame(); StandIn.Frame();
    for (int i = 0; i < 600 && MainPlugin.Instance.Controller.Bridge.Loading; i++) StandIn.Frame();
}

// The screen's own canvases (not those floating over units), bottom first.
IEnumerable<Canvas> Screens() => Resources.FindObjectsOfTypeAll<Canvas>()
    .Where(c => c.isRootCanvas && c.renderMode != RenderMode.WorldSpace && c.gameObject.activeInHierarchy).OrderBy(c => c.sortingOrder);

// What takes the pointer: a click, a drag or a hover.
bool Takes(GameObject go, Type kind) => go.GetComponents<Component>().Any(c => kind.IsInstanceOfType(c) && (!(c is Behaviour b) || b.isActiveAndEnabled));
bool Target(GameObject go) => Takes(go, typeof(IPointerClickHandler)) || Takes(go, typeof(IBeginDragHandler)) || Takes(go, typeof(IPointerEnterHandler));
// A text as it reads on screen: rich-text tags off, lines joined.
string Plain(TMP_Text t) => Regex.Replace(t.text, "<[^>]+>", "").Trim().Replace("\n", " | ");
string Label(GameObject go) => string.Join(" ", go.GetComponentsInChildren<TMP_Text>().Select(Plain).Where(t => t.Length > 0));

// Targets as [label] ("off" when they take no input), other texts as they read.
void Show(Transform node, List<string> lines)
{
    var go = node.gameObject; if (!go.activeInHierarchy) return;
    if (Target(go) && Label(go).Length > 0)
    {
        var button = go.GetComponent<Button>();
        lines.Add("[" + Label(go) + "]" + (button && !button.IsInteractable() ? " (off)" : "")); return;
    }
    var text = go.GetComponent<TMP_Text>();
    if (text && Plain(text).Length > 0) lines.Add(Plain(text));
    foreach (Transform child in node) Show(child, lines);
}

// The shown target taking this kind of gesture (on the screen, or within a part of it) whose label is the text;
// failing that, one of whose texts it is, then one whose label holds it. "<text> #n" takes the n-th such
// match in the order that show lists them; without it, the first, topmost screen first.
GameObject Find(string text, Type kind, Component within = null)
{
    var nth = Regex.Match(text, @"^(.+) #(\d+)$"); int skip = nth.Success ? int.Parse(nth.Groups[2].Value) - 1 : 0;
    if (nth.Success) text = nth.Groups[1].Value;
    IEnumerable<Component> roots = within ? new[] { within } : nth.Success ? Screens() : Screens().Reverse();
    var all = roots.SelectMany(c => c.GetComponentsInChildren<Transform>()).Select(t => t.gameObject)
        .Where(g => g.activeInHierarchy && Takes(g, kind)).ToList();
    return all.Where(g => Label(g) == text).Skip(skip).FirstOrDefault()
        ?? all.Where(g => g.GetComponentsInChildren<TMP_Text>().Any(t => Plain(t) == text)).Skip(skip).FirstOrDefault()
        ?? all.Where(g => Label(g).Contains(text, StringComparison.OrdinalIgnoreCase)).Skip(skip).FirstOrDefault()
        ?? throw new InvalidOperationException("nothing shown reads \"" + text + "\"" + (nth.Success ? " " + (skip + 1) + " times" : ""));
}

Vector2 Centre(GameObject go)
{
    var corners = new Vector3[4]; ((RectTransform)go.transform).GetWorldCorners(corners);
    return (corners[0] + corners[2]) / 2;
}

void Click(GameObject go, PointerEventData.InputButton button) =>
    ExecuteEvents.Execute(go, new PointerEventData(null) { button = button, position = Centre(go), pointerEnter = go }, ExecuteEvents.pointerClickHandler);

GameObject Native(string name) => PlacementUI.Instance.GetComponentsInChildren<Button>().First(b => b.name == name).gameObject;

// The bodies on the field, the player's first, each side front to back.
List<Unit> Field() => Resources.FindObjectsOfTypeAll<Unit>().Where(u => u.gameObject.activeInHierarchy && u.transform.parent == null)
    .OrderBy(u => u.Team).ThenBy(u => u.transform.position.x).ThenBy(u => u.transform.position.z).ToList();

string Describe(Unit u)
{
    var tactics = u.GetComponent<UnitState>();
    return u.Team + " " + Localizer.GetSinglePhrase(u.unitBlueprint.Entity.Name) + (tactics ? " " + tactics.Stars + "★" : "")
        + " at (" + u.transform.position.x + ", " + u.transform.position.z + ") health " + Math.Round(u.data.health) + "/" + Math.Round(u.data.maxHealth)
        + (tactics && tactics.Equipped.Count > 0 ? " gear " + string.Join(", ", tactics.Equipped.Select(g => UiText.Text(GearCatalog.Find(g.DefId)?.Name))) : "");
}

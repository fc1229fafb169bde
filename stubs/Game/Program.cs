// The game stand-in: it does the host's part for the plug-in and no more. It loads the plug-in as
// the BepInEx loader does, makes the world the plug-in expects (the local player, a ship at the
// origin with a helm and a bench, a chest, the inventory screen, the menu, the routed RPCs), runs the
// game loop in fixed steps of game time and plays the player's and the crew's part from commands
// read one a line from standard input.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

const float Step = 0.02f;
const string Commands = "commands: wait SECONDS, screen, stand, helm, sit, move X Z, inventory, chest, close, menu, resume, "
    + "click LABEL, volume V, peer play NAME SECONDS, peer pause, peer stop, world, quit";

if (args.Length != 1)
{
    Console.Error.WriteLine("usage: GameStandIn <game folder>");
    return 2;
}
CultureInfo.DefaultThreadCurrentCulture = CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
string gameFolder = Path.GetFullPath(args[0]);
Paths.PluginPath = Path.Combine(gameFolder, "BepInEx", "plugins");
Paths.ConfigPath = Path.Combine(gameFolder, "BepInEx", "config");
Directory.CreateDirectory(Paths.PluginPath);

// The loader: each [BepInPlugin] class of the plug-in's assembly becomes a component of a new GameObject.
var plugins = Assembly.Load("PhonkRowingMod").GetTypes().Where(t => t.GetCustomAttribute<BepInPlugin>() != null).Select(type =>
{
    // Each plug-in class gets a GameObject of its own, named after the class, whereas the BepInEx
    // chainloader adds every plug-in as a component of its single manager object.
    var pluginObject = new GameObject(type.Name);
    pluginObject.AddComponent(type);
    return pluginObject;
}).ToList();

// The world, which the game makes after the loader has run.
var shipObject = new GameObject("Ship");
Ship ship = shipObject.AddComponent<Ship>();
shipObject.AddComponent<Collider>();
var bench = new GameObject("Bench");
bench.transform.SetParent(shipObject.transform);
bench.transform.position = new Vector3(1f, 0.5f, 1f);
var chest = new GameObject("Chest").AddComponent<Container>();
var player = new GameObject("Player").AddComponent<Player>();
Player.m_localPlayer = player;
player.MoveTo(new Vector3(20f, 0f, 0f));
string place = "on foot at (20, 0)";
var inventory = new GameObject("InventoryGui").AddComponent<InventoryGui>();
var menu = new GameObject("Menu").AddComponent<Menu>();
new ZRoutedRpc(1L);
Console.WriteLine($"game stand-in: {gameFolder}; music goes in {Path.Combine(Paths.PluginPath, "PhonkRowingMusic")}");
Console.WriteLine(Commands);

GameObject ShownPanel()
{
    GameObject panel = inventory.m_playerGrid.parent.Find("PhonkPlayerPanel")?.gameObject;
    return panel != null && panel.activeInHierarchy ? panel : null;
}

string Label(Button button) => string.Concat(button.GetComponentsInChildren<Text>().Select(t => t.text));

void Screen()
{
    Console.WriteLine($"== screen at {Time.time:0.00} s: player {place}; inventory "
        + (InventoryGui.IsVisible() ? inventory.IsContainerOpen() ? "open with a chest" : "open" : "closed")
        + $"; menu {(Menu.IsVisible() ? "open" : "closed")}");
    AudioSource source = GameObject.Find("PhonkAudioSource")?.GetComponent<AudioSource>();
    AudioClip clip = source?.clip;
    Console.WriteLine(clip == null ? "music: no clip" : $"music: {clip.name} ({clip.length:0.0} s) at {source.time:0.0} s, "
        + $"{(source.isPlaying ? "playing" : "not playing")}, volume {source.volume:0.00}");
    GameObject panel = ShownPanel();
    if (panel == null) Console.WriteLine("panel: hidden");
    else
    {
        var rect = (RectTransform)panel.transform;
        Console.WriteLine($"panel: shown at ({rect.anchoredPosition.x:0}, {rect.anchoredPosition.y:0}), \"{panel.GetComponentInChildren<Text>().text}\", "
            + string.Join(" ", panel.GetComponentsInChildren<Button>().Select(b => $"[{Label(b)}]"))
            + $", volume slider {panel.GetComponentInChildren<Slider>().value:0.00}");
    }
    GameObject banner = GUIManager.CustomGUIFront.transform.Find("PhonkHudPanel")?.gameObject;
    if (banner == null || !banner.activeInHierarchy) Console.WriteLine("banner: hidden");
    else
    {
        Text text = banner.GetComponentInChildren<Text>();
        Color outline = text.GetComponent<Outline>().effectColor;
        Console.WriteLine($"banner: shown \"{text.text}\", scale {text.transform.localScale.x:0.000}, outline ({outline.r:0.00}, {outline.g:0.00}, {outline.b:0.00})");
    }
}

for (string line; (line = Console.ReadLine()) != null;)
{
    string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0) continue;
    string rest = string.Join(' ', words.Skip(1));
    try
    {
        switch (words[0])
        {
            case "quit":
                // Quitting destroys only the plug-in objects, so only their OnDestroy runs,
                // whereas Unity destroys every object of the scene when the application quits.
                plugins.ForEach(UnityEngine.Object.Destroy);
                return 0;
            case "wait":
                // Game time moves in whole frames of exactly 0.02 s, whereas Unity's frames vary
                // in length with the frame rate: wait 1 gives 50 frames, and wait 0.01 gives 0.5,
                // which rounds to even, so no frame runs.
                for (int frames = (int)Math.Round(float.Parse(rest) / Step); frames > 0; frames--) Engine.Frame(Step);
                break;
            case "screen": Screen(); break;
            case "stand": player.MoveTo(Vector3.zero, ship); place = "on the deck"; break;
            case "helm": player.MoveTo(new Vector3(0f, 1f, -4f), null, ship); place = "at the helm"; break;
            case "sit": player.MoveTo(bench.transform.position, seat: bench.transform); place = "on a bench"; break;
            case "move":
                player.MoveTo(new Vector3(float.Parse(words[1]), 0f, float.Parse(words[2])));
                place = $"on foot at ({words[1]}, {words[2]})";
                break;
            case "inventory": inventory.Show(); break;
            case "chest": inventory.Show(chest); break;
            case "close": inventory.Hide(); break;
            case "menu": menu.Show(); break;
            case "resume": menu.Hide(); break;
            case "click":
                Button button = ShownPanel()?.GetComponentsInChildren<Button>().FirstOrDefault(b => Label(b) == rest);
                if (button == null) Console.WriteLine($"no button \"{rest}\" on screen");
                else button.onClick.Invoke();
                break;
            case "volume":
                Slider slider = ShownPanel()?.GetComponentInChildren<Slider>();
                if (slider == null) Console.WriteLine("no volume slider on screen");
                else slider.value = float.Parse(rest);
                break;
            // Leaving the world and joining another gives the game a new network, and with it new routed RPCs.
            case "world": new ZRoutedRpc(1L); break;
            case "peer" when words[1] == "play":
                ZRoutedRpc.instance.HandleRoutedRPC(2L, "PhonkRowing_PlayTrack", string.Join(' ', words[2..^1]), float.Parse(words[^1]));
                break;
            case "peer" when words[1] == "pause": ZRoutedRpc.instance.HandleRoutedRPC(2L, "PhonkRowing_PauseTrack"); break;
            case "peer" when words[1] == "stop": ZRoutedRpc.instance.HandleRoutedRPC(2L, "PhonkRowing_StopTrack"); break;
            default: Console.WriteLine(Commands); break;
        }
    }
    catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException || e is ArgumentException)
    {
        Console.WriteLine($"cannot read \"{line}\"; {Commands}");
    }
}
return 0;

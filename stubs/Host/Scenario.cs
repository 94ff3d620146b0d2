// Stand-in for the game and its mod loader: what they do for the plug-in and no more. It builds the game's
// scene (a 1920x1080 screen, the director in state Main with its camera at the origin looking along +z,
// the local player, the menus), adds Plugin to a game object as the loader does, then runs scenario
// commands frame by frame and prints what the plug-in shows.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using NearbyHealth;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.UI;

namespace Host;

public sealed class Scenario
{
    private readonly TextWriter output;
    private readonly Dictionary<string, PlayerAvatar> players = new();
    private readonly GameObject escape;
    public Plugin Plugin { get; }
    public IReadOnlyDictionary<string, PlayerAvatar> Players => players;

    public Scenario(TextWriter output)
    {
        this.output = output;
        Engine.Clear();
        var director = new GameObject("GameDirector", typeof(GameDirector), typeof(RunManager), typeof(MenuManager)).GetComponent<GameDirector>();
        GameDirector.instance = director;
        director.currentState = GameDirector.gameState.Main;
        director.MainCamera = new GameObject("Main Camera", typeof(Camera)).GetComponent<Camera>();
        RunManager.instance = director.GetComponent<RunManager>();
        MenuManager.instance = director.GetComponent<MenuManager>();
        escape = new GameObject("MenuPageEsc", typeof(MenuPage), typeof(MenuPageEsc));
        escape.SetActive(false);
        MenuPageEsc.instance = escape.GetComponent<MenuPageEsc>();
        SemiFunc.menuLevel = false;
        PlayerAvatar.instance = Avatar("Local", 100, 100, new Vector3(0, 0, 0));
        PlayerAvatar.instance.isLocal = true;
        Plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();
    }

    public void Run(string line)
    {
        var words = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0 || words[0].StartsWith("#")) return;
        try
        {
            switch (words[0])
            {
                case "player": players[words[1]] = Avatar(words[1], int.Parse(words[2]), int.Parse(words[3]), Point(words, 4)); break;
                case "health": players[words[1]].playerHealth.health = int.Parse(words[2]); break;
                case "dead": players[words[1]].deadSet = true; break;
                case "leave": GameDirector.instance.PlayerList.Remove(players[words[1]]); UnityEngine.Object.Destroy(players[words[1]].gameObject); players.Remove(words[1]); break;
                case "wall": Box("Wall", words).tag = "Wall"; break;
                case "item": Box("Item", words, typeof(PhysGrabObject)).layer = LayerMask.NameToLayer("PhysGrabObject"); break;
                // The press lasts this one frame only, because Engine.Frame releases every key at
                // its end.
                case "press": Engine.Press(Key(words[1]), words.Skip(2).Select(Key).ToArray()); Engine.Frame(); break;
                // A second is always 60 frames of 1/60 second here, so "wait 0.5" runs 30 frames.
                case "wait": for (int frames = (int)Math.Round(Number(words[1]) * 60); frames > 0; frames--) Engine.Frame(); break;
                case "escape":
                    escape.SetActive(words[1] == "on");
                    MenuManager.instance.currentMenuPage = words[1] == "on" ? escape.GetComponent<MenuPage>() : null;
                    break;
                case "scene": Engine.ChangeScene(); break;
                case "show": Show(); break;
                default: Console.Error.WriteLine("unknown command: " + line); break;
            }
        }
        catch (Exception e) when (e is FormatException or IndexOutOfRangeException or KeyNotFoundException or ArgumentException)
        {
            Console.Error.WriteLine("bad line: " + line + " (" + e.Message + ")");
        }
    }

    /// <summary>Destroys the plug-in's object, so its OnDestroy runs.</summary>
    public void Stop() => UnityEngine.Object.Destroy(Plugin.gameObject);

    /// <summary>Each enabled canvas of the plug-in with every active object under it, then the game's own name labels.</summary>
    public void Show()
    {
        for (int index = 0; index < Plugin.transform.childCount; index++)
        {
            var canvas = Plugin.transform.GetChild(index).GetComponent<Canvas>();
            if (canvas && canvas.enabled) Print(canvas.transform, 0);
        }
        foreach (var pair in players) output.WriteLine("label " + pair.Key + (pair.Value.worldSpaceUIPlayerName.text.enabled ? " on" : " off"));
    }

    private void Print(Transform node, int depth)
    {
        if (!node.gameObject.activeSelf) return;
        var line = new StringBuilder(new string(' ', depth * 2)).Append(node.gameObject.name);
        if (node is RectTransform rect) line.Append(" at ").Append(Pair(rect.anchoredPosition)).Append(" size ").Append(Pair(rect.rect.size));
        if (node.localScale.x != 1) line.Append(" scale ").Append(Format(node.localScale.x));
        var group = node.GetComponent<CanvasGroup>();
        if (group) line.Append(" alpha ").Append(Format(group.alpha));
        var graphic = node.GetComponent<Graphic>();
        if (graphic && graphic.enabled)
        {
            Color32 color = graphic.color;
            line.Append(' ').Append(graphic.GetType().Name).Append($" #{color.r:X2}{color.g:X2}{color.b:X2}{color.a:X2}");
            if (graphic is Text text) line.Append(" \"").Append(text.text).Append("\" ").Append(text.fontSize);
            if (graphic.vertexCount >= 0) line.Append(" verts ").Append(graphic.vertexCount);
            if (graphic.canvasRenderer && graphic.canvasRenderer.GetAlpha() != 1) line.Append(" alpha ").Append(Format(graphic.canvasRenderer.GetAlpha()));
        }
        output.WriteLine(line);
        for (int index = 0; index < node.childCount; index++) Print(node.GetChild(index), depth + 1);
    }

    /// <summary>A teammate: head at the point, torso 0.5 lower, a body box on the Player layer, its own name label.</summary>
    private static PlayerAvatar Avatar(string name, int health, int maximum, Vector3 head)
    {
        var body = new GameObject(name, typeof(PlayerAvatar), typeof(PlayerHealth), typeof(PhotonView), typeof(BoxCollider), typeof(PlayerPhysPusher));
        body.layer = LayerMask.NameToLayer("Player");
        body.transform.position = head - Vector3.up * .5f;
        body.GetComponent<BoxCollider>().size = new Vector3(.6f, 1.4f, .6f);
        var visuals = new GameObject("Visuals", typeof(PlayerAvatarVisuals)).GetComponent<PlayerAvatarVisuals>();
        visuals.transform.SetParent(body.transform, false);
        visuals.transform.position = head;
        visuals.headLookAtTransform = visuals.transform;
        visuals.bodyTopUpTransform = body.transform;
        var label = new GameObject("Name label", typeof(RectTransform), typeof(WorldSpaceUIPlayerName), typeof(Text));
        label.transform.SetParent(body.transform, false);
        var avatar = body.GetComponent<PlayerAvatar>();
        avatar.playerName = name;
        avatar.photonView = body.GetComponent<PhotonView>();
        avatar.photonView.Owner = new Player { NickName = name };
        avatar.playerHealth = body.GetComponent<PlayerHealth>();
        avatar.playerHealth.health = health;
        avatar.playerHealth.maxHealth = maximum;
        avatar.playerHealth.healthSet = true;
        avatar.playerAvatarVisuals = visuals;
        avatar.worldSpaceUIPlayerName = label.GetComponent<WorldSpaceUIPlayerName>();
        avatar.worldSpaceUIPlayerName.text = label.GetComponent<Text>();
        avatar.worldSpaceUIPlayerName.text.text = name;
        GameDirector.instance.PlayerList.Add(avatar);
        return avatar;
    }

    private static GameObject Box(string name, string[] words, params Type[] components)
    {
        var box = new GameObject(name, components.Append(typeof(BoxCollider)).ToArray());
        box.transform.position = Point(words, 1);
        box.GetComponent<BoxCollider>().size = Point(words, 4);
        return box;
    }

    private static KeyCode Key(string name) => Enum.Parse<KeyCode>(name, true);
    private static Vector3 Point(string[] words, int at) => new(Number(words[at]), Number(words[at + 1]), Number(words[at + 2]));
    private static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);
    private static string Format(float value) => value.ToString("0.##", CultureInfo.InvariantCulture);
    private static string Pair(Vector2 value) => "(" + Format(value.x) + ", " + Format(value.y) + ")";
}

public static class Program
{
    /// <summary>Reads the scenario from the file named, or from standard input when there is none or it is "-".</summary>
    public static int Main(string[] args)
    {
        var scenario = new Scenario(Console.Out);
        var input = args.Length == 0 || args[0] == "-" ? Console.In : File.OpenText(args[0]);
        for (string line; (line = input.ReadLine()) != null;) scenario.Run(line);
        scenario.Stop();
        return 0;
    }
}

// The start: loads the scene that the serialized fields describe, runs the player loop in real time
// and turns each line of standard input into a player's action.
using System.Diagnostics;
using System.Reflection;
using MilkShake;
using TMPro;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.UI;

public class Program
{
    public readonly GameObject canvas = new("Canvas");
    /// <summary>
    /// The room template is not parented to the canvas, so Show never prints it; lobby is handed it
    /// as lobbyPref, with rooms as lobbyParent.
    /// </summary>
    public readonly GameObject prefab = new("Room", typeof(Button));
    public readonly GameObject menu;
    public readonly GameObject[] messages;
    public readonly Transform rooms, tab, top;
    private readonly BuzzerManager buzzer;
    private readonly Dictionary<string, Action<string>> commands;

    public Program()
    {
        // Components start only on the next PlayerLoop.Frame, so the NetworkManager's Awake, which
        // sets Singleton, and every other Awake or Start see the fields that Set fills below.
        new GameObject("NetworkManager", typeof(NetworkManager), typeof(UnityTransport));
        menu = Child(canvas, "Menu", typeof(lobby), typeof(NetCodeUI));
        var roomPanel = Child(menu, "RoomPanel");
        var roomName = Child(roomPanel, "RoomName", typeof(TMP_InputField)).GetComponent<TMP_InputField>();
        var host = Child(roomPanel, "Host", typeof(Button)).GetComponent<Button>();
        rooms = Child(roomPanel, "Rooms").transform;
        var playerName = Child(Child(menu, "PlayerPanel"), "PlayerName", typeof(TMP_InputField)).GetComponent<TMP_InputField>();
        // Order matters: Set hands indexes 0, 1 and 2 to erlaubt, vergeben and closed.
        messages = new[] { Child(canvas, "Name allowed"), Child(canvas, "Name taken"), Child(canvas, "Room closed") };
        tab = Child(canvas, "Tab").transform;
        tab.gameObject.tag = "Tab";
        Child(prefab, "Name", typeof(TMP_Text));
        var buzzerObject = Child(canvas, "Buzzer", typeof(BuzzerManager), typeof(PunishTimer), typeof(Shaker), typeof(Volume), typeof(AudioSource), typeof(Button));
        top = Child(buzzerObject, "Top").transform;
        top.position = new Vector2(0, 100);
        var geschafft = Child(buzzerObject, "Geschafft");
        // Print skips an inactive object with its whole subtree, so these stay out of Show until
        // they are activated.
        foreach (var hidden in messages.Append(geschafft))
            hidden.SetActive(false);

        var lob = menu.GetComponent<lobby>();
        var ui = menu.GetComponent<NetCodeUI>();
        // Each property name must match a non-public instance field of the component; shorthand
        // members such as host take the variable's name.
        Set(lob, new { inputField = roomName, lobbyPref = prefab, lobbyParent = rooms });
        Set(ui, new { host, inputField = playerName, erlaubt = messages[0], vergeben = messages[1], closed = messages[2], lob });
        buzzer = buzzerObject.GetComponent<BuzzerManager>();
        Set(buzzer, new
        {
            shaker = buzzer.GetComponent<Shaker>(), timer = buzzer.GetComponent<PunishTimer>(), top, geschafft,
            buzzerButton = buzzer.GetComponent<Button>(), volume = buzzer.GetComponent<Volume>(), ehhh = buzzer.GetComponent<AudioSource>()
        });
        // As Buzz asks of its caller: lock the buzzer when the press counts.
        buzzer.GetButton().onClick.AddListener(() =>
        {
            if (buzzer.Buzz())
                buzzer.actualBuzz();
        });
        // Keys are the first word of an input line; join takes a child index of rooms, so "join 0"
        // clicks the first listed room and a bad index throws.
        commands = new()
        {
            ["room"] = text =>
            {
                roomName.text = text;
                lob.NameEntered();
            },
            ["name"] = text =>
            {
                playerName.text = text;
                ui.NameEntered();
            },
            ["host"] = _ => host.onClick.Invoke(),
            ["list"] = _ => lob.ListLobbies(),
            ["join"] = text => rooms.GetChild(int.Parse(text)).GetComponent<Button>().onClick.Invoke(),
            ["leave"] = _ => ui.Disconnect(),
            ["open"] = _ => buzzer.Activate(),
            ["close"] = _ => buzzer.Deactivate(),
            ["buzz"] = _ => buzzer.GetButton().onClick.Invoke(),
            ["show"] = _ => Console.WriteLine(Show())
        };
    }

    private static GameObject Child(GameObject parent, string name, params Type[] components)
    {
        var child = new GameObject(name, components);
        child.transform.SetParent(parent.transform);
        return child;
    }

    /// <summary>
    /// Copies each property to the field of that name; if the component's type has no such
    /// non-public instance field, GetField returns null and the call throws.
    /// </summary>
    private static void Set(Component component, object fields)
    {
        foreach (var field in fields.GetType().GetProperties())
            component.GetType().GetField(field.Name, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(component, field.GetValue(fields));
    }

    public void Do(string line)
    {
        // Splits at the first space only: "room Quiz night" gives room and "Quiz night", and
        // "host" alone passes an empty string; an unknown first word throws KeyNotFoundException.
        var words = line.Split(' ', 2);
        commands[words[0]](words.Length > 1 ? words[1] : "");
    }

    public string Show()
    {
        // Needs a ColorAdjustments override already on the buzzer's volume profile; without one,
        // colour is null.
        buzzer.GetComponent<Volume>().profile.TryGet(out ColorAdjustments colour);
        return Print(canvas.transform, "") + $"saturation {colour.saturation.value} top {top.position.y}";
    }

    /// <summary>
    /// One line per active object: indent, name, a space and any TMP_Text text, e.g. "Canvas \n
    /// Menu \n"; an inactive object and its subtree add nothing.
    /// </summary>
    private static string Print(Transform shown, string indent) => !shown.gameObject.activeSelf ? ""
        : indent + shown.gameObject.name + " " + shown.GetComponent<TMP_Text>()?.text + "\n"
            + string.Concat(Enumerable.Range(0, shown.childCount).Select(i => Print(shown.GetChild(i), indent + "  ")));

    private static void Main()
    {
        var game = new Program();
        bool ended = false;
        new Thread(() =>
        {
            string line;
            while ((line = Console.ReadLine()) != null)
                PlayerLoop.Context.Post(l => game.Do((string)l), line);
            // The queue keeps order, so every command read before the end of input runs before the
            // loop stops.
            PlayerLoop.Context.Post(_ => ended = true, null);
        }).Start();
        var clock = Stopwatch.StartNew();
        while (!ended)
        {
            // Elapsed spans the last frame's work and the 16 ms sleep, so Time.deltaTime follows
            // wall-clock time; the first frame gets almost zero.
            PlayerLoop.Frame((float)clock.Elapsed.TotalSeconds);
            clock.Restart();
            Thread.Sleep(16);
        }
    }
}

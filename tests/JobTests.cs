/*
 * Drives the scene Program builds through its text commands and checks it through Show, the
 * captured console and the room files. Each test points BUZZER_ROOMS at its own temp folder. Other
 * players' rooms are made directly through LobbyService and RelayService, with a plain TcpListener
 * as their host. Game time passes only in Frames, at 0.25 s per frame with a short real sleep so
 * sockets can progress, and Until repeats that for up to 200 frames. Dispose shuts networking down
 * and destroys the three scene roots before the next test.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Unity.Netcode;
using Unity.Services.Lobbies.Models;
using Unity.Services.Relay.Models;
using UnityEngine;
using Xunit;

/// <summary>The jobs through the start's scene; the engine is static, so all in one class.</summary>
public class JobTests : IDisposable
{
    private readonly string folder = Directory.CreateTempSubdirectory().FullName;
    private readonly StringWriter log = new();
    private Program game;

    public JobTests()
    {
        // Set before any service call: UnityServices.Folder reads the variable on every access.
        Environment.SetEnvironmentVariable("BUZZER_ROOMS", folder);
        Console.SetOut(log);
        // This first frame makes PlayerLoop.Context the test thread's synchronization context, so
        // service awaits continue on a later frame.
        PlayerLoop.Frame(0);
    }

    public void Dispose()
    {
        // Every test has called Load by now, so game and NetworkManager.Singleton are set.
        NetworkManager.Singleton.Shutdown();
        foreach (var root in new[] { NetworkManager.Singleton.gameObject, game.canvas, game.prefab })
            UnityEngine.Object.Destroy(root);
        Frames(1);
    }

    private void Load()
    {
        game = new Program();
        Frames(0.5f);
    }

    private void Frames(float seconds)
    {
        // Runs one 0.25 s frame per started quarter second: Frames(0.5f) runs two frames,
        // Frames(2.25f) nine and Frames(20.5f) 82.
        for (float time = 0; time < seconds; time += 0.25f)
        {
            PlayerLoop.Frame(0.25f);
            Thread.Sleep(10);
        }
    }

    private bool Until(Func<bool> done)
    {
        // At most 200 frames, or 50 s of game time; the last check is returned, so Assert.True
        // fails on timeout.
        for (int i = 0; i < 200 && !done(); i++)
            Frames(0.25f);
        return done();
    }

    private T Wait<T>(Task<T> call)
    {
        // Result is read only after the task's posted continuation has had frames to run in.
        Until(() => call.IsCompleted);
        return call.Result;
    }

    private List<Lobby> Rooms() => Wait(LobbyService.Instance.QueryLobbiesAsync()).Results;

    private int Port(Lobby room) => Wait(RelayService.Instance.JoinAllocationAsync(room.Data["JoinCode"].Value)).RelayServer.Port;

    /// <summary>
    /// Live counts a room as up for 30 s after its last write: Age(25) leaves 5 s, and Age(31)
    /// makes it gone at once.
    /// </summary>
    private void Age(int seconds)
    {
        foreach (var room in Directory.GetFiles(folder, "*.json"))
            File.SetLastWriteTimeUtc(room, DateTime.UtcNow.AddSeconds(-seconds));
    }

    /// <summary>Another player's room; its host is a plain listener.</summary>
    private TcpListener OtherRoom(string name)
    {
        var allocation = Wait(RelayService.Instance.CreateAllocationAsync(9));
        var code = Wait(RelayService.Instance.GetJoinCodeAsync(allocation.AllocationId));
        var data = new Dictionary<string, DataObject> { { "JoinCode", new(DataObject.VisibilityOptions.Public, code) } };
        Wait(LobbyService.Instance.CreateLobbyAsync(name, 10, new CreateLobbyOptions { Data = data }));
        // CreateAllocationAsync freed this port after reading it, so the listener can take it.
        var host = new TcpListener(IPAddress.Loopback, allocation.RelayServer.Port);
        host.Start();
        return host;
    }

    private TcpListener ListOtherRoom()
    {
        var host = OtherRoom("Quiz night");
        Load();
        Assert.True(Until(() => game.rooms.childCount == 1));
        return host;
    }

    private TcpListener JoinOtherRoom()
    {
        var host = ListOtherRoom();
        game.Do("join 0");
        // Pending turns true once the game's client has opened a connection to the listener.
        Assert.True(Until(host.Pending));
        return host;
    }

    private Lobby Host()
    {
        Load();
        game.Do("room Quiz night");
        game.Do("host");
        Assert.True(Until(() => Rooms().Count == 1));
        Frames(1);
        return Rooms()[0];
    }

    [Fact]
    public void StartUpSignsInListsTheRoomsAndGreysTheBuzzer()
    {
        OtherRoom("Quiz night");
        Load();
        Assert.True(Until(() => game.Show().Contains("Name Quiz night")));
        Assert.EndsWith("saturation -90 top 70", game.Show());
    }

    [Fact]
    public void HostingCreatesTheNamedRoomWithItsJoinCodeAndHidesTheMenu()
    {
        var room = Host();
        Assert.Equal("Quiz night", room.Name);
        new TcpClient().Connect(IPAddress.Loopback, Port(room));
        Assert.DoesNotContain("RoomPanel", game.Show());
        Assert.DoesNotContain("already running", log.ToString());
    }

    [Fact]
    public void ClickingAListedRoomConnectsToItsHost()
    {
        JoinOtherRoom();
    }

    [Fact]
    public void HeartbeatKeepsTheRoomListedAndTheListIsRebuilt()
    {
        var room = Host();
        Age(25);
        // These frames pass 20.5 s of game time but far less wall-clock time, so the file, aged to
        // 25 s, is only this recent again if a heartbeat touched it.
        Frames(20.5f);
        Assert.True(File.GetLastWriteTimeUtc(Path.Combine(folder, room.Id + ".json")) > DateTime.UtcNow.AddSeconds(-10));
        Assert.Equal(1, game.rooms.childCount);
    }

    [Fact]
    public void LeavingRemovesThePlayerShutsDownAndBringsTheMenuBack()
    {
        var port = Port(Host());
        // An extra child under tab, which leaving is expected to clear.
        new GameObject("Player").transform.SetParent(game.tab);
        foreach (var message in game.messages)
            message.SetActive(true);
        game.Do("leave");
        Assert.True(Until(() => Rooms().Count == 0));
        Assert.Throws<SocketException>(() => new TcpClient().Connect(IPAddress.Loopback, port));
        Frames(0.25f);
        Assert.Equal(0, game.tab.childCount);
        Assert.StartsWith("Canvas \n  Menu \n    RoomPanel ", game.Show());
        Assert.DoesNotMatch("Name allowed|Name taken|Room closed", game.Show());
    }

    [Theory]
    [InlineData("no", "Name taken")]
    [InlineData("yes", "Name allowed")]
    [InlineData("", "Room closed")]
    public void DroppedByTheHostShowsTheNameCheckOrRoomClosed(string reason, string message)
    {
        // The listener sends the reason, then closes the connection at the end of the using block;
        // an empty reason means the host only closed it.
        using (var player = JoinOtherRoom().AcceptTcpClient())
            player.GetStream().Write(Encoding.UTF8.GetBytes(reason));
        Assert.True(Until(() => game.Show().Contains(message)));
        Assert.Equal(reason != "yes", game.menu.GetComponent<NetCodeUI>().IsNameSearch());
    }

    [Fact]
    public void TypedPlayerNameIsKept()
    {
        Load();
        game.Do("name Alice");
        Assert.Equal("Alice", game.menu.GetComponent<NetCodeUI>().playerName);
    }

    [Fact]
    public void JoiningARoomThatIsGoneIsLoggedAndConnectsNothing()
    {
        var host = ListOtherRoom();
        // 31 s puts the room past the 30 s Live window, so loading it throws
        // LobbyServiceException, which PlayerLoop.Run logs.
        Age(31);
        game.Do("join 0");
        Assert.True(Until(() => log.ToString().Contains("LobbyServiceException")));
        Frames(1);
        Assert.False(host.Pending());
    }

    [Fact]
    public void BuzzingWhileOpenShakesSoundsAndLocks()
    {
        Load();
        game.Do("open");
        game.Do("buzz");
        Assert.Matches("Shake .*\nSound at pitch", log.ToString());
        Assert.EndsWith("    Geschafft \nsaturation 0 top 70", game.Show());
    }

    [Fact]
    public void EarlyPressIsPunishedForPunishTimeAndOpeningDoesNotCutItShort()
    {
        Load();
        game.Do("buzz");
        // Nine frames, or 2.25 s of game time; the penalty from the early press is expected to
        // still block the presses below.
        Frames(2.25f);
        game.Do("buzz");
        game.Do("open");
        game.Do("buzz");
        Assert.DoesNotContain("Geschafft", game.Show());
        Frames(2.25f);
        game.Do("buzz");
        Assert.Contains("Geschafft", game.Show());
    }

    [Fact]
    public void OpeningRaisesAndColoursClosingGreysLowersAndHidesGeschafft()
    {
        Load();
        game.Do("open");
        Assert.EndsWith("saturation 0 top 100", game.Show());
        game.Do("buzz");
        game.Do("close");
        Assert.EndsWith("    Top \nsaturation -90 top 70", game.Show());
    }
}

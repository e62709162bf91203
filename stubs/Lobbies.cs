// Stand-in for the Lobby service: a room is a file, live while written or pinged in the last 30 s;
// the last player out removes it.
using System.Text.Json;
using Unity.Services.Authentication;
using static Unity.Services.Core.UnityServices;

namespace Unity.Services.Lobbies.Models;

public class LobbyServiceException(string message) : Exception(message);

public class CreateLobbyOptions
{
    public Dictionary<string, DataObject> Data;
}

public class LobbyService
{
    public static LobbyService Instance { get; } = new();

    private static string PathOf(string id) => Path.Combine(Folder, id + ".json");

    private static bool Live(string path) => File.GetLastWriteTimeUtc(path) > DateTime.UtcNow.AddSeconds(-30);

    private static Lobby Read(string path) => JsonSerializer.Deserialize<Lobby>(File.ReadAllText(path));

    private static Lobby Load(string id) => Live(PathOf(id)) ? Read(PathOf(id)) : throw new LobbyServiceException("No room " + id);

    private static Lobby Save(Lobby lobby)
    {
        File.WriteAllText(PathOf(lobby.Id), JsonSerializer.Serialize(lobby));
        return lobby;
    }

    public Task<Lobby> CreateLobbyAsync(string lobbyName, int maxPlayers, CreateLobbyOptions options) => Later(() =>
        Save(new Lobby { Id = Guid.NewGuid().ToString("N"), Name = lobbyName, MaxPlayers = maxPlayers, Data = options.Data, Players = { AuthenticationService.Instance.PlayerId } }));

    /// <summary>
    /// Takes no QueryLobbiesOptions, unlike the SDK's QueryLobbiesAsync, so nothing is filtered or
    /// paged.
    /// </summary>
    public Task<QueryResponse> QueryLobbiesAsync() => Later(() => new QueryResponse(Directory.GetFiles(Folder, "*.json").Where(Live).Select(Read).ToList()));

    public Task<Lobby> GetLobbyAsync(string lobbyId) => Later(() => Load(lobbyId));

    public Task SendHeartbeatPingAsync(string lobbyId) => Later(() =>
    {
        Load(lobbyId);
        File.SetLastWriteTimeUtc(PathOf(lobbyId), DateTime.UtcNow);
        return 0;
    });

    public Task<Lobby> JoinLobbyByIdAsync(string lobbyId) => Later(() =>
    {
        var lobby = Load(lobbyId);
        if (lobby.Players.Contains(AuthenticationService.Instance.PlayerId))
            return lobby;
        if (lobby.Players.Count >= lobby.MaxPlayers)
            throw new LobbyServiceException("Room is full");
        lobby.Players.Add(AuthenticationService.Instance.PlayerId);
        return Save(lobby);
    });

    public Task RemovePlayerAsync(string lobbyId, string playerId) => Later(() =>
    {
        var lobby = Load(lobbyId);
        if (!lobby.Players.Remove(playerId))
            throw new LobbyServiceException("Not in room " + lobbyId);
        if (lobby.Players.Count == 0)
            File.Delete(PathOf(lobbyId));
        else
            Save(lobby);
        return 0;
    });
}

public class Lobby
{
    public string Id { get; set; }
    public string Name { get; set; }
    public int MaxPlayers { get; set; }
    public Dictionary<string, DataObject> Data { get; set; }
    /// <summary>
    /// Bare player ids here; in the Lobby SDK, Players is a list of Player objects.
    /// </summary>
    public List<string> Players { get; set; } = new();
}

public record DataObject(DataObject.VisibilityOptions Visibility, string Value)
{
    public enum VisibilityOptions
    {
        /// <summary>
        /// The only option here; the SDK also has Member and Private.
        /// </summary>
        Public
    }
}

public record QueryResponse(List<Lobby> Results);

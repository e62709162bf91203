// Stand-in for the Relay service: an allocation is a free loopback port, saved in a file named by
// its join code.
using System.Net;
using System.Net.Sockets;
using static Unity.Services.Core.UnityServices;

namespace Unity.Services.Relay.Models;

public class RelayServiceException(string message) : Exception(message);

public class RelayService
{
    public static RelayService Instance { get; } = new();

    private static string CodePath(string joinCode) => Path.Combine(Folder, joinCode + ".code");

    private static string JoinCode(Guid allocationId) => allocationId.ToString("N")[..6].ToUpper();

    public Task<Allocation> CreateAllocationAsync(int maxConnections) => Later(() =>
    {
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        var allocation = new Allocation { AllocationId = Guid.NewGuid(), RelayServer = new(((IPEndPoint)free.LocalEndpoint).Port) };
        free.Stop();
        File.WriteAllText(CodePath(JoinCode(allocation.AllocationId)), allocation.RelayServer.Port.ToString());
        return allocation;
    });

    public Task<string> GetJoinCodeAsync(Guid allocationId) => Later(() => JoinCode(allocationId));

    public Task<JoinAllocation> JoinAllocationAsync(string joinCode) => Later(() => File.Exists(CodePath(joinCode))
        ? new JoinAllocation { RelayServer = new(int.Parse(File.ReadAllText(CodePath(joinCode)))) }
        : throw new RelayServiceException("Unknown join code " + joinCode));
}

public record RelayServer(int Port)
{
    public string IpV4 => IPAddress.Loopback.ToString();
}

public class Allocation
{
    public Guid AllocationId;
    public RelayServer RelayServer;
    /// <summary>
    /// Left null here, unlike Relay's allocations, which carry these bytes for the transport.
    /// </summary>
    public byte[] AllocationIdBytes, Key, ConnectionData;
}

public class JoinAllocation : Allocation
{
    public byte[] HostConnectionData;
}

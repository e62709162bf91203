/*
 * Connects players through Unity Relay and advertises each hosted game as a Lobby service room.
 * After anonymous sign-in, it lists rooms as buttons. The host path allocates a relay, stores its
 * join code in a new room and starts a host, while pressing a listed room joins it and starts a
 * client with that code. Once hostLobby is set, Update drives three countdowns: a heartbeat every
 * 20 seconds, a fresh copy of hostLobby every 2 seconds and a re-list every 10 seconds. LeaveLobby
 * clears hostLobby, which stops all three.
 */
using System;
using System.Collections.Generic;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using Unity.Services.Authentication;
using Unity.Services.Core;
using Unity.Services.Lobbies;
using Unity.Services.Lobbies.Models;
using Unity.Services.Relay;
using Unity.Services.Relay.Models;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using TMPro;

public class lobby : MonoBehaviour
{
    [SerializeField] private TMP_InputField inputField;
    [SerializeField] private GameObject lobbyPref;
    [SerializeField] private RectTransform lobbyParent;
    [SerializeField] private int maxPlayers = 10;
    public string lobbyName = "NoLobbyName";
    private Lobby hostLobby;
    private float heartBeatTimer = 20;
    private float heartBeatTimerMax = 20;
    private float pollTimer = 2f;
    private float pollTimerMax = 2f;
    private float refreshTimer = 10f;
    private float refreshTimerMax = 10f;

    // Start is called before the first frame update
    private async void Start()
    {
        heartBeatTimer = heartBeatTimerMax;
        await UnityServices.InitializeAsync();
        // The handler is attached before SignInAnonymouslyAsync so the sign-in it reports is
        // caught, and listing waits until sign-in finishes because lobby queries need a signed-in
        // player.
        AuthenticationService.Instance.SignedIn += () =>
        {
            Debug.Log("Signed in " + AuthenticationService.Instance.PlayerId);
        };
        await AuthenticationService.Instance.SignInAnonymouslyAsync();
        ListLobbies();
    }

    public async void CreateRelay()
    {
        try
        {
            // Asks for 9 connections besides the host, which together with the host gives the
            // default maxPlayers of 10.
            Allocation allocation = await RelayService.Instance.CreateAllocationAsync(9);

            string joinCode = await RelayService.Instance.GetJoinCodeAsync(allocation.AllocationId);

            // The host passes null for host connection data because it is that host; the final
            // true selects a secure DTLS connection.
            NetworkManager.Singleton.GetComponent<UnityTransport>().SetRelayServerData(allocation.RelayServer.IpV4,
                (ushort)allocation.RelayServer.Port,
                allocation.AllocationIdBytes,
                allocation.Key,
                allocation.ConnectionData,
                null,
                true);

            // Not awaited, so StartHost runs before the room exists.
            CreateLobby(joinCode);

            NetworkManager.Singleton.StartHost();
        }
        catch (RelayServiceException e)
        {
            Debug.Log(e);
        }
    }

    public async void JoinRelay(string joinCode)
    {
        try
        {
            JoinAllocation joinAllocation = await RelayService.Instance.JoinAllocationAsync(joinCode);

            // A client needs HostConnectionData to reach the host through the relay.
            NetworkManager.Singleton.GetComponent<UnityTransport>().SetRelayServerData(joinAllocation.RelayServer.IpV4,
                (ushort)joinAllocation.RelayServer.Port,
                joinAllocation.AllocationIdBytes,
                joinAllocation.Key,
                joinAllocation.ConnectionData,
                joinAllocation.HostConnectionData,
                true);

            NetworkManager.Singleton.StartClient();
        }
        catch (RelayServiceException e)
        {
            Debug.Log(e);
        }
    }

    public void NameEntered()
    {
        lobbyName = inputField.text;
    }

    public async void CreateLobby(string joinCode)
    {
        try
        {
            // The join code is stored as public data so every listed room carries it, and
            // ListLobbies reads it back under the same key.
            CreateLobbyOptions options = new CreateLobbyOptions
            {
                Data = new Dictionary<string, DataObject>
                {
                    { "JoinCode",  new DataObject(DataObject.VisibilityOptions.Public, joinCode) }
                }
            };

            hostLobby = await LobbyService.Instance.CreateLobbyAsync(lobbyName, maxPlayers, options);

            Debug.Log("Created lobby " + hostLobby.Name + " " + hostLobby.MaxPlayers);
        }
        catch (LobbyServiceException e)
        {
            Debug.Log(e);
        }
    }

    // Update is called once per frame
    void Update()
    {
        HandleLobbyHeartbeat();
        HandleLobbyPolling();
        AutoRefresh();
    }

    private async void HandleLobbyHeartbeat()
    {
        if (hostLobby == null) return;
        heartBeatTimer -= Time.deltaTime;
        // Counts down by frame time, so at 60 fps about 1200 frames pass between heartbeats; the
        // reset comes before the await, so later frames do not send again while the ping is in
        // flight.
        if (heartBeatTimer < 0f)
        {
            heartBeatTimer = heartBeatTimerMax;
            await LobbyService.Instance.SendHeartbeatPingAsync(hostLobby.Id);
        }
    }

    private void AutoRefresh()
    {
        if (hostLobby == null) return;
        refreshTimer -= Time.deltaTime;
        if (refreshTimer < 0f)
        {
            refreshTimer = refreshTimerMax;

            ListLobbies();
        }
    }

    private async void HandleLobbyPolling()
    {
        if (hostLobby == null) return;
        pollTimer -= Time.deltaTime;
        if (pollTimer < 0f)
        {
            pollTimer = pollTimerMax;

            // Replaces hostLobby with the current server copy of the room.
            hostLobby = await LobbyService.Instance.GetLobbyAsync(hostLobby.Id);
        }
    }

    public async void ListLobbies()
    {
        try
        {
            var queryResponse = await LobbyService.Instance.QueryLobbiesAsync();
            // Destroy takes effect only at the end of the frame, so childCount and the indices
            // stay fixed while this forward loop runs.
            for (int i = 0; i < lobbyParent.childCount; i++)
            {
                Destroy(lobbyParent.GetChild(i).gameObject);
            }
            Debug.Log("Lobbies found: " + queryResponse.Results.Count);
            foreach (var foundLobby in queryResponse.Results)
            {
                Debug.Log(foundLobby.Name + " " + foundLobby.MaxPlayers);
                GameObject obj = Instantiate(lobbyPref, lobbyParent);
                obj.transform.GetChild(0).GetComponent<TMP_Text>().text = foundLobby.Name;

                // Each button keeps its own foundLobby, so a press joins the room it shows with
                // the code saved by CreateLobby.
                obj.GetComponent<Button>().onClick.AddListener(() =>
                {
                    JoinLobby(foundLobby.Id, foundLobby.Data["JoinCode"].Value);
                });
            }
        }
        catch (LobbyServiceException e)
        {
            Debug.Log(e);
        }
    }

    private async void JoinLobby(string id, string joinCode)
    {
        try
        {
            await LobbyService.Instance.QueryLobbiesAsync();
            // The relay is joined only after the lobby join succeeds; a LobbyServiceException
            // skips it.
            hostLobby = await LobbyService.Instance.JoinLobbyByIdAsync(id);

            JoinRelay(joinCode);
        }
        catch (LobbyServiceException e)
        {
            Debug.Log(e);
        }
    }

    public async void LeaveLobby()
    {
        if (hostLobby == null) return;
        try
        {
            // hostLobby is cleared only on success, so after a failed removal the timers keep
            // running.
            await LobbyService.Instance.RemovePlayerAsync(hostLobby.Id, AuthenticationService.Instance.PlayerId);
            hostLobby = null;
        }
        catch (LobbyServiceException e)
        {
            Debug.Log(e);
        }
    }
}

/*
 * Drives the connection menu: the host button starts hosting through lobby.CreateRelay and hides
 * the menu's first two children, and Disconnect or a local disconnect brings them back. On a local
 * disconnect, the reason text chooses the notice: "no" shows vergeben, "yes" marks the name as
 * allowed, and any other reason shows closed. Both paths also destroy every entry under the object
 * tagged Tab.
 */
using Unity.Netcode;
using UnityEngine.SceneManagement;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class NetCodeUI : MonoBehaviour
{
    [SerializeField] private Button host;
    [SerializeField] private TMP_InputField inputField;
    public string playerName = "NoName";
    [SerializeField] private GameObject erlaubt;
    [SerializeField] private GameObject vergeben;
    [SerializeField] private GameObject closed;
    [SerializeField] private lobby lob;
    private bool nameAllowed;
    private bool connected;
    private Transform tabParent;

    private void Awake()
    {
        NetworkManager.Singleton.OnClientDisconnectCallback += (clientId) =>
        {
            // Only reacts when the disconnected id is this client's own.
            if (NetworkManager.Singleton.LocalClientId == clientId)
            {
                print("Disconnected");
                switch (NetworkManager.Singleton.DisconnectReason)
                {
                    case "no":
                        vergeben.SetActive(true);
                        closed.SetActive(false);
                        nameAllowed = false;
                        break;
                    case "yes":
                        vergeben.SetActive(false);
                        closed.SetActive(false);
                        nameAllowed = true;
                        break;
                    default:
                        vergeben.SetActive(false);
                        closed.SetActive(true);
                        nameAllowed = false;
                        break;
                }
                transform.GetChild(0).gameObject.SetActive(true);
                transform.GetChild(1).gameObject.SetActive(true);
                erlaubt.SetActive(nameAllowed);
                host.interactable = true;
                connected = false;
                // Counts down so removal by index stays correct; relies on tabParent having been
                // found in Start.
                for (int i = tabParent.childCount - 1; i >= 0; i--)
                {
                    Destroy(tabParent.GetChild(i).gameObject);
                }
            }
        };

        host.onClick.AddListener(() =>
        {
            // CreateRelay is async void and returns at its first await, so the menu hides before
            // the relay or host exists.
            lob.CreateRelay();
            connected = true;
            Hide();
        });
    }

    private void Start()
    {
        // FindGameObjectWithTag returns null when no object carries the Tab tag, so one must exist
        // in the scene.
        tabParent = GameObject.FindGameObjectWithTag("Tab").transform;
    }

    public void Disconnect()
    {
        // LeaveLobby is not awaited, so Shutdown runs while the room removal is still pending.
        lob.LeaveLobby();
        NetworkManager.Singleton.Shutdown();
        connected = false;
        erlaubt.SetActive(false);
        closed.SetActive(false);
        vergeben.SetActive(false);
        host.interactable = true;
        transform.GetChild(0).gameObject.SetActive(true);
        transform.GetChild(1).gameObject.SetActive(true);
        for (int i = tabParent.childCount - 1; i >= 0; i--)
        {
            Destroy(tabParent.GetChild(i).gameObject);
        }
    }
    

    private void Hide()
    {
        transform.GetChild(0).gameObject.SetActive(false);
        transform.GetChild(1).gameObject.SetActive(false);
    }

    public void NameEntered()
    {
        playerName = inputField.text;
    }

    public bool IsNameSearch()
    {
        // Stays true until a disconnect with reason "yes" sets nameAllowed, and Disconnect does
        // not reset it.
        return !nameAllowed;
    }
}

// Stand-in for Unity UI (UnityEngine.UI): a button is its click event.
using UnityEngine.Events;

namespace UnityEngine.UI
{
    public class Button : MonoBehaviour
    {
        public UnityEvent onClick = new();
        public bool interactable = true;
    }
}

// Stand-in for the engine's UnityEngine.Events and UnityEngine.SceneManagement.

namespace UnityEngine.Events
{
    public class UnityEvent
    {
        private Action listeners;

        public void AddListener(Action call) => listeners += call;

        /// <summary>
        /// Unity also calls persistent listeners; this doesn't.
        /// </summary>
        public void Invoke() => listeners?.Invoke();
    }
}

namespace UnityEngine.SceneManagement
{
    public static class SceneManager;
}

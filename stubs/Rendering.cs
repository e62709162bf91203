// Stand-in for the renderer's post-processing (UnityEngine.Rendering, URP's ColorAdjustments): a
// volume profile only holds its override; nothing is drawn.
namespace UnityEngine.Rendering
{
    public class Volume : MonoBehaviour
    {
        public VolumeProfile profile = new();
    }

    public class VolumeComponent
    {
    }

    public class ClampedFloatParameter
    {
        public float value;
    }

    public class VolumeProfile
    {
        private VolumeComponent component;

        public bool TryGet<T>(out T component) where T : VolumeComponent => (component = this.component as T) != null;

        public T Add<T>(bool overrides) where T : VolumeComponent, new() => (T)(component = new T());
    }
}

namespace UnityEngine.Rendering.Universal
{
    public class ColorAdjustments : VolumeComponent
    {
        public ClampedFloatParameter saturation = new();
    }
}

// Stand-in for the MilkShake camera-shake package: a shake is only logged.
using UnityEngine;

namespace MilkShake
{
    public class ShakeParameters
    {
    }

    public class Shaker : MonoBehaviour
    {
        public void Shake(ShakeParameters shakeData, int seed) => Debug.Log("Shake " + seed);
    }
}

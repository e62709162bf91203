// Stand-in for TextMeshPro (TMPro): texts and input fields only hold their text.
using UnityEngine;

namespace TMPro
{
    public class TMP_Text : MonoBehaviour
    {
        public string text;
    }

    public class TMP_InputField : TMP_Text;
}

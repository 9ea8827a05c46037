// Stand-in for the input system's UI input module: a plain component; pointer events are not
// generated from input here.
using UnityEngine.EventSystems;

namespace UnityEngine.InputSystem.UI
{
    public class InputSystemUIInputModule : UIBehaviour
    {
    }
}

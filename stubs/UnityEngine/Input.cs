// Stand-in for Unity's Input System (InputAction and its CallbackContext); no devices, an action is performed by a call.
using System;

namespace UnityEngine.InputSystem
{
    public sealed class InputAction
    {
        public struct CallbackContext
        {
            public bool performed { get; internal set; }
        }
        public string name { get; }
        public InputAction(string name) { this.name = name; }
        public event Action<CallbackContext> performed;
        // Stand-in only: the bound key was pressed.
        public void StandInPerform() => performed?.Invoke(new CallbackContext { performed = true });
    }
}

namespace UnityEngine.InputSystem.UI
{
    public sealed class InputSystemUIInputModule : MonoBehaviour { }
}

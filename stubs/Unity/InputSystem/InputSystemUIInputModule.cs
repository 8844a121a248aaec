// Stand-in for the Unity engine (not Unity's code): the Input System's UI module, written from the game's calls.
namespace UnityEngine.InputSystem.UI
{
    // A marker the scene's EventSystem object can hold; the EventSystem itself reads Mouse.current.
    public class InputSystemUIInputModule : MonoBehaviour { }
}

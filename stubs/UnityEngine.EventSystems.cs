// Stand-in for UnityEngine.EventSystems: the event system whose input modules pass clicks to the
// game's own UI while they are enabled.
namespace UnityEngine.EventSystems
{
    public class EventSystem : MonoBehaviour
    {
        public static EventSystem current;
    }

    public class BaseInputModule : MonoBehaviour { }
}

// Stands in for UnityEngine.EventSystems: pointer handler interfaces, PointerEventData, EventSystem, EventTrigger.
using System.Linq;

namespace UnityEngine.EventSystems
{
    public interface IPointerEnterHandler { void OnPointerEnter(PointerEventData eventData); }

    public interface IPointerExitHandler { void OnPointerExit(PointerEventData eventData); }

    public interface IPointerClickHandler { void OnPointerClick(PointerEventData eventData); }

    public class PointerEventData
    {
        public PointerEventData(EventSystem eventSystem = null) { }
    }

    public class EventSystem : MonoBehaviour
    {
        static EventSystem currentSystem;

        // The one set last, else the first live one.
        public static EventSystem current
        {
            get { return currentSystem != null ? currentSystem : FindObjectsOfType<EventSystem>().FirstOrDefault(); }
            set { currentSystem = value; }
        }

        public GameObject currentSelectedGameObject { get; private set; }

        public void SetSelectedGameObject(GameObject selected) { currentSelectedGameObject = selected; }
    }

    public class EventTrigger : MonoBehaviour, IPointerClickHandler
    {
        /// <summary>
        /// Empty here: Unity's EventTrigger runs the callbacks registered for a pointer click, and
        /// this stub holds no such entries.
        /// </summary>
        public virtual void OnPointerClick(PointerEventData eventData) { }
    }
}

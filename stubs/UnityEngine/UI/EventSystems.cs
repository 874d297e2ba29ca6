// Stand-in for Unity (UnityEngine.EventSystems): the current EventSystem and its selected object, pointer event data and the handler interfaces UI components implement.
namespace UnityEngine.EventSystems
{
    public class EventSystem : MonoBehaviour
    {
        private GameObject u_selected;

        public static EventSystem current { get; set; }

        public GameObject currentSelectedGameObject => u_selected;

        public void SetSelectedGameObject(GameObject selected)
        {
            if (u_selected == selected)
            {
                return;
            }
            // Only an InputField being deselected is told, by ending its edit; Unity also sends
            // deselect and select events to the handlers on both objects.
            GameObject previous = u_selected;
            u_selected = selected;
            UnityEngine.UI.InputField field = previous != null ? previous.GetComponent<UnityEngine.UI.InputField>() : null;
            if (field != null)
            {
                field.u_EndEdit();
            }
        }

        private void OnEnable()
        {
            if (current == null)
            {
                current = this;
            }
        }

        private void OnDisable()
        {
            // This clears current even when another EventSystem is still enabled; Unity falls back
            // to the next enabled one.
            if (current == this)
            {
                current = null;
            }
        }
    }

    public class BaseEventData
    {
        public BaseEventData(EventSystem eventSystem)
        {
        }
    }

    public class PointerEventData : BaseEventData
    {
        public enum InputButton
        {
            Left = 0
        }

        public PointerEventData(EventSystem eventSystem) : base(eventSystem)
        {
        }

        public Vector2 position { get; set; }
        public Vector2 scrollDelta { get; set; }
        public InputButton button { get; set; }
        public Camera pressEventCamera { get; set; }
    }

    public interface IEventSystemHandler
    {
    }

    public interface IPointerEnterHandler : IEventSystemHandler
    {
        void OnPointerEnter(PointerEventData eventData);
    }

    public interface IPointerExitHandler : IEventSystemHandler
    {
        void OnPointerExit(PointerEventData eventData);
    }

    public interface IPointerDownHandler : IEventSystemHandler
    {
        void OnPointerDown(PointerEventData eventData);
    }

    public interface IBeginDragHandler : IEventSystemHandler
    {
        void OnBeginDrag(PointerEventData eventData);
    }

    public interface IDragHandler : IEventSystemHandler
    {
        void OnDrag(PointerEventData eventData);
    }

    public interface IEndDragHandler : IEventSystemHandler
    {
        void OnEndDrag(PointerEventData eventData);
    }

    public interface IScrollHandler : IEventSystemHandler
    {
        void OnScroll(PointerEventData eventData);
    }
}

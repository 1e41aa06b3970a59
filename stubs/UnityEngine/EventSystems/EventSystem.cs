// Stand-in for UnityEngine.EventSystems' EventSystem: the current selection (input-field focus); pointer work is in StandIn.Engine.HandlePointer.
using TMPro;

namespace UnityEngine.EventSystems
{
    public sealed class EventSystem : MonoBehaviour
    {
        private GameObject _selected;

        public static EventSystem current { get; set; }

        public GameObject currentSelectedGameObject => _selected;

        /// <summary>Selects the object (or nothing); a deselected input field loses its focus, a selected one gets it.</summary>
        public void SetSelectedGameObject(GameObject selected)
        {
            if (ReferenceEquals(selected, _selected)) return;
            var old = _selected;
            _selected = selected;
            if (old != null) old.GetComponent<TMP_InputField>()?.OnDeselected();
            if (selected != null) selected.GetComponent<TMP_InputField>()?.OnSelected();
        }
    }
}

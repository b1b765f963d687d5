// Stand-in for UnityEngine.EventSystems (part of the UnityEngine stand-in, see README): the UI base
// behaviour, the EventSystem and input modules. They hold state only; clicks come from Button.Click.
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
    /// <summary>Base of the uGUI components.</summary>
    public abstract class UIBehaviour : MonoBehaviour
    {
        public virtual bool IsActive() => isActiveAndEnabled;
    }

    public class EventSystem : UIBehaviour
    {
        static readonly List<EventSystem> systems = new List<EventSystem>();

        /// <summary>The first enabled EventSystem, or null.</summary>
        public static EventSystem current => systems.Count > 0 ? systems[0] : null;

        void OnEnable() => systems.Add(this);
        void OnDisable() => systems.Remove(this);
    }

    [RequireComponent(typeof(EventSystem))]
    public abstract class BaseInputModule : UIBehaviour { }

    public class StandaloneInputModule : BaseInputModule { }

    public abstract class BaseRaycaster : UIBehaviour { }
}

namespace UnityEngine.InputSystem.UI
{
    /// <summary>The Input System's UI module; a plain component in the stand-in.</summary>
    public class InputSystemUIInputModule : EventSystems.BaseInputModule { }
}

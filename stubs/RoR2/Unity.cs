// Stand-in of the Unity engine (UnityEngine, UnityEngine.EventSystems) and of TextMeshPro (TMPro):
// only what the plug-in and the host's part call. Unity's messages (Awake, Update, OnDestroy)
// reach the components' own, often private, methods by reflection.
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine {
    public class Object {
        public string name;

        /// <summary>
        /// This acts at once and only on components, while Unity destroys at the end of the frame
        /// and also destroys whole GameObjects.
        /// </summary>
        public static void Destroy(Object obj) {
            if (obj is Component component) {
                component.gameObject.components.Remove(component);
                GameObject.Send(component, "OnDestroy");
            }
        }
    }

    public class Component : Object {
        public GameObject gameObject { get; internal set; }
    }

    public class Behaviour : Component { }

    public class MonoBehaviour : Behaviour { }

    public sealed class GameObject : Object {
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name) { this.name = name; }

        public bool activeSelf { get; private set; } = true;

        public void SetActive(bool value) { activeSelf = value; }

        public T AddComponent<T>() where T : Component, new() {
            var component = new T { gameObject = this };
            components.Add(component);
            Send(component, "Awake");
            return component;
        }

        public void SendMessage(string methodName) {
            foreach (var c in components.ToArray()) Send(c, methodName);
        }

        internal static void Send(Component component, string methodName) {
            var method = component.GetType().GetMethod(methodName,
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new System.Type[0], null);
            if (method != null) method.Invoke(component, null);
        }
    }
}

namespace UnityEngine.EventSystems {
    public class BaseEventData { }

    public class PointerEventData : BaseEventData { }

    public interface IPointerEnterHandler {
        void OnPointerEnter(PointerEventData eventData);
    }

    public interface IPointerExitHandler {
        void OnPointerExit(PointerEventData eventData);
    }
}

namespace TMPro {
    public class TMP_Text : UnityEngine.Behaviour {
        public float fontSize { get; set; }
    }

    public class TextMeshProUGUI : TMP_Text { }
}

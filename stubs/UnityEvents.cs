// Stand-in for the host (Unity): plain replacement so the plug-in runs; not the real API.
// Events, pointer input, scenes and command buffers.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
    public class UnityEvent
    {
        readonly List<UnityAction> calls = new();
        public void AddListener(UnityAction call) => calls.Add(call);
        public void Invoke() { foreach (var c in calls.ToArray()) c(); }
    }
}

namespace UnityEngine.SceneManagement
{
    /// <summary>
    /// Only Single exists in this stub; Unity's LoadSceneMode also has Additive.
    /// </summary>
    public enum LoadSceneMode { Single }
    public struct Scene
    {
        readonly string m_Name;
        internal Scene(string name) { m_Name = name; }
        public string name => m_Name;
        public bool isLoaded => m_Name != null && m_Name == SceneManager.loaded;
    }
    public static class SceneManager
    {
        internal static string loaded;
        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;
        // Takes effect at the next StandIn.Frame, as the engine loads at the end of the frame.
        public static void LoadScene(string sceneName) => StandIn.pendingScene = sceneName;
        public static Scene GetActiveScene() => new Scene(loaded);
        /// <summary>
        /// Any name gives a scene carrying that name here, whether or not it is loaded; Unity
        /// searches the loaded scenes and returns an invalid scene when none matches.
        /// </summary>
        public static Scene GetSceneByName(string name) => new Scene(name);
        internal static void Raise(Scene scene, LoadSceneMode mode)
        {
            foreach (var h in sceneLoaded?.GetInvocationList() ?? new Delegate[0])
                try { ((UnityAction<Scene, LoadSceneMode>)h)(scene, mode); } catch (Exception e) { Debug.LogException(e); }
        }
        internal static void Clear() { loaded = null; sceneLoaded = null; }
    }
}

namespace UnityEngine.Rendering
{
    public enum CameraEvent { AfterForwardAlpha }
    public class CommandBuffer
    {
        internal readonly List<(Renderer renderer, Material material, int submesh, int pass)> draws = new List<(Renderer, Material, int, int)>();
        public string name { get; set; }
        public void Clear() => draws.Clear();
        /// <summary>
        /// Only appends the call to draws in this stub; Unity's command buffer records a rendering
        /// command for the GPU.
        /// </summary>
        public void DrawRenderer(Renderer renderer, Material material, int submeshIndex = 0, int shaderPass = -1) => draws.Add((renderer, material, submeshIndex, shaderPass));
        public void Release() => draws.Clear();
    }
}

namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour { public virtual bool IsActive() => isActiveAndEnabled; }
    public class EventSystem : UIBehaviour { }
    /// <summary>
    /// The event system argument is dropped in this stub; Unity's BaseEventData keeps it.
    /// </summary>
    public class BaseEventData { public BaseEventData(EventSystem eventSystem) { } }
    public class PointerEventData : BaseEventData
    {
        public enum InputButton { Left, Right }
        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }
        public InputButton button { get; set; }
        public Vector2 position { get; set; }
        public GameObject pointerEnter { get; set; }
    }
    public interface IEventSystemHandler { }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
    public interface IBeginDragHandler : IEventSystemHandler { void OnBeginDrag(PointerEventData eventData); }
    public interface IDragHandler : IEventSystemHandler { void OnDrag(PointerEventData eventData); }
    public interface IEndDragHandler : IEventSystemHandler { void OnEndDrag(PointerEventData eventData); }

    public static class ExecuteEvents
    {
        public delegate void EventFunction<T1>(T1 handler, BaseEventData eventData);
        public static T ValidateEventData<T>(BaseEventData data) where T : class =>
            data as T ?? throw new ArgumentException("Invalid type: " + data?.GetType() + " passed to event expecting " + typeof(T));
        public static EventFunction<IPointerClickHandler> pointerClickHandler { get; } = (h, d) => h.OnPointerClick(ValidateEventData<PointerEventData>(d));
        public static EventFunction<IPointerEnterHandler> pointerEnterHandler { get; } = (h, d) => h.OnPointerEnter(ValidateEventData<PointerEventData>(d));
        public static EventFunction<IPointerExitHandler> pointerExitHandler { get; } = (h, d) => h.OnPointerExit(ValidateEventData<PointerEventData>(d));
        public static EventFunction<IBeginDragHandler> beginDragHandler { get; } = (h, d) => h.OnBeginDrag(ValidateEventData<PointerEventData>(d));
        public static EventFunction<IDragHandler> dragHandler { get; } = (h, d) => h.OnDrag(ValidateEventData<PointerEventData>(d));
        public static EventFunction<IEndDragHandler> endDragHandler { get; } = (h, d) => h.OnEndDrag(ValidateEventData<PointerEventData>(d));

        // Calls every active and enabled handler on the target itself; false when none.
        public static bool Execute<T>(GameObject target, BaseEventData eventData, EventFunction<T> functor) where T : IEventSystemHandler
        {
            if (target == null || !target.activeInHierarchy) return false;
            var handlers = target.GetComponents<Component>().Where(c => c is T && (!(c is Behaviour b) || b.isActiveAndEnabled)).Cast<T>().ToList();
            foreach (var h in handlers)
                try { functor(h, eventData); } catch (Exception e) { Debug.LogException(e); }
            return handlers.Count > 0;
        }
    }
}

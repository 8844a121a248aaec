// Stand-in for the Unity engine (not Unity's code): objects, components and the frame loop; Component, Behaviour, MonoBehaviour, written from the game's calls.
using System;
using System.Collections;
using UnityStandIn;

namespace UnityEngine
{
    // Created only through AddComponent, which sets its gameObject before the constructor runs.
    public class Component : Object
    {
        [NonSerialized] internal GameObject m_GameObject;

        public Component() { m_GameObject = CoreLoop.ConstructingFor; }

        public GameObject gameObject => m_GameObject;
        public Transform transform => m_GameObject?.m_Transform;
        public string tag { get => m_GameObject.tag; set => m_GameObject.tag = value; }
        public bool CompareTag(string tag) => m_GameObject.CompareTag(tag);

        internal override string GetName() => m_GameObject != null ? m_GameObject.name : base.GetName();

        internal override void SetName(string value)
        {
            if (m_GameObject != null) m_GameObject.name = value;
            else base.SetName(value);
        }

        public T GetComponent<T>() => m_GameObject.GetComponent<T>();
        public Component GetComponent(Type type) => m_GameObject.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => m_GameObject.TryGetComponent(out component);
        public T[] GetComponents<T>() => m_GameObject.GetComponents<T>();
        public T GetComponentInChildren<T>() => m_GameObject.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => m_GameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => m_GameObject.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_GameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => m_GameObject.GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => m_GameObject.GetComponentInParent<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        [NonSerialized] internal bool m_Enabled = true;

        public bool enabled
        {
            get => m_Enabled;
            set
            {
                if (m_Enabled == value) return;
                m_Enabled = value;
                if (this is MonoBehaviour mb) CoreLoop.EnabledChanged(mb);
            }
        }

        // For scripts: OnEnable has run and OnDisable has not run since.
        public bool isActiveAndEnabled =>
            this is MonoBehaviour mb ? mb.m_EnableCalled && !m_Destroyed
                : m_Enabled && m_GameObject != null && m_GameObject.activeInHierarchy;
    }

    // Declares no message method: messages (Awake, Update, ...) are found on subclasses by name.
    public class MonoBehaviour : Behaviour
    {
        [NonSerialized] internal bool m_Awoken, m_EnableCalled, m_StartCalled, m_StartQueued, m_Deferred;
        [NonSerialized] internal long m_Sequence;
        [NonSerialized] internal MessageTable m_Messages;

        /// <summary>
        /// Only the IEnumerator overload is declared here; Unity also has overloads that start a
        /// coroutine by method name.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine) => CoroutineScheduler.Start(this, routine);

        public void StopCoroutine(Coroutine routine) => CoroutineScheduler.Stop(this, routine);
        public void StopCoroutine(IEnumerator routine) => CoroutineScheduler.Stop(this, routine);
        public void StopAllCoroutines() => CoroutineScheduler.StopAll(this);

        /// <summary>
        /// Invoke is the only public invoke method in this stub; Unity's MonoBehaviour also
        /// declares InvokeRepeating, CancelInvoke and IsInvoking.
        /// </summary>
        public void Invoke(string methodName, float time) => CoreLoop.AddInvoke(this, methodName, time);
    }

    // The collider CreatePrimitive adds; nothing simulates physics.
    public class Collider : Component { }
}

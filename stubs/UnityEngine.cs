/*
 * Stand-in for the Unity engine (namespace UnityEngine), which cannot run here. It holds only the
 * members that the plug-in, its shared classes and the example host use: objects with the engine's
 * null rule, game objects and components, positions, time and keys moved by the host, and an
 * immediate-mode GUI that draws nothing but records what was drawn so the host can print it.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
#pragma warning disable CS0660, CS0661 // Equality stays by reference; only == and != follow the null rule.
    public class Object
    {
        private static int s_nextId;
        private readonly int _id = ++s_nextId;
        private bool _destroyed;

        public string name { get; set; } = "";

        public int GetInstanceID() => _id;

        /// <summary>Destroys at once; a game object takes its components with it.</summary>
        public static void Destroy(Object obj)
        {
            if (obj is GameObject gameObject)
            {
                foreach (Component component in gameObject.Components.ToArray()) Destroy(component);
            }
            else if (obj is Component component && component)
            {
                component.gameObject.Send(component, "OnDisable");
                component.gameObject.Send(component, "OnDestroy");
            }
            obj._destroyed = true;
        }

        // A destroyed object compares equal to null and converts to false, as in the engine.
        private static bool IsNull(Object? obj) => obj is null || obj._destroyed;
        public static bool operator ==(Object? left, Object? right) => IsNull(left) ? IsNull(right) : !IsNull(right) && ReferenceEquals(left, right);
        public static bool operator !=(Object? left, Object? right) => !(left == right);
        public static implicit operator bool(Object? obj) => !IsNull(obj);
    }
#pragma warning restore CS0660, CS0661

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; } = null!;
        public Transform transform => gameObject.transform;
        public T? GetComponent<T>() where T : Component => gameObject.GetComponent<T>();
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && this;
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public sealed class Transform : Component
    {
        public Vector3 position { get; set; }
        public Transform? parent { get; set; }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = [];

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this, name = name };
            Components.Add(transform);
        }

        public Transform transform { get; }

        /// <summary>Adds the component and runs its Awake, as the engine does.</summary>
        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this, name = name };
            Components.Add(component);
            Send(component, "Awake");
            return component;
        }

        public T? GetComponent<T>() where T : Component
        {
            foreach (Component component in Components)
            {
                if (component is T found && found) return found;
            }
            return null;
        }

        public T? GetComponentInParent<T>() where T : Component
        {
            for (Transform? current = transform; current != null; current = current.parent)
            {
                T? found = current.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return null;
        }

        /// <summary>Calls the named Unity message (Awake, Update, OnGUI...) on every component that has it.</summary>
        public void SendMessage(string methodName)
        {
            foreach (Component component in Components.ToArray())
            {
                if (component) Send(component, methodName);
            }
        }

        internal void Send(Component component, string methodName)
        {
            for (Type? type = component.GetType(); type != null; type = type.BaseType)
            {
                MethodInfo? method = type.GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, Type.EmptyTypes);
                if (method == null) continue;
                try { method.Invoke(component, null); }
                catch (TargetInvocationException exception) { Console.WriteLine($"[Exception in {methodName}] {exception.InnerException}"); }
                return;
            }
        }
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public float sqrMagnitude => x * x + y * y + z * z;

        public static Vector3 operator -(Vector3 left, Vector3 right) => new Vector3(left.x - right.x, left.y - right.y, left.z - right.z);
    }

    /// <summary>Both clocks are moved by the host.</summary>
    public static class Time
    {
        public static float time { get; set; }
        public static float realtimeSinceStartup { get; set; }
    }

    public enum KeyCode
    {
        None, Escape,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12
    }

    public static class Input
    {
        /// <summary>The key the host presses in this frame.</summary>
        public static KeyCode keyDown { get; set; }

        public static bool GetKeyDown(KeyCode key) => key != KeyCode.None && key == keyDown;
    }

    /// <summary>Records the labels and buttons of a frame in order; button number N (from 1) is clicked when the host sets clicked to N.</summary>
    public static class GUILayout
    {
        public static readonly List<string> drawn = [];
        public static int clicked { get; set; }
        private static int s_buttons;

        /// <summary>Starts a frame: forgets what was drawn and numbers buttons from 1 again.</summary>
        public static void BeginFrame()
        {
            drawn.Clear();
            s_buttons = 0;
        }

        public static void Label(string text) => drawn.Add(text);

        public static bool Button(string text)
        {
            drawn.Add($"[{++s_buttons}] {text}");
            return s_buttons == clicked;
        }
    }
}

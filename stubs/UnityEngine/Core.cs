// A stand-in for the engine, not the engine: objects, components, the scene's hierarchy and the
// host's part of their lifecycle, with only the members that the component, the example and the
// tests call. The host sets Camera.main, Screen.width and Renderer.isVisible itself.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
	public class Object {
		public virtual string name { get; set; }

		// A copy is named as the engine names clones.
		public static T Instantiate<T> (T original) where T : Object
		{
			var copy = (T)original.MemberwiseClone();
			copy.name = original.name + "(Clone)";
			return copy;
		}
	}

	public class ScriptableObject : Object {
		public static T CreateInstance<T> () where T : ScriptableObject, new() { return new T(); }
	}

	public class Component : Object {
		public GameObject gameObject { get; internal set; }
		public Transform transform { get { return gameObject.transform; } }
		public override string name { get { return gameObject.name; } }
		internal bool m_Awake;

		// The object itself, then its children depth first, in the order they were added.
		public T [] GetComponentsInChildren<T> (bool includeInactive) { return gameObject.in_children<T>().ToArray(); }
	}

	public class MonoBehaviour : Component {}

	// The stand-in has no rotation, so every transform faces +z.
	public class Transform : Component {
		public Vector3 position { get; set; }
		public Vector3 forward { get { return new Vector3(0, 0, 1); } }
		internal readonly List<Transform> m_Children = new List<Transform>();
		public Transform parent { set { value.m_Children.Add(this); } }
	}

	public class GameObject : Object {
		public Transform transform { get; }
		internal readonly List<Component> m_Components = new List<Component>();
		bool m_Active = true;

		public GameObject (string name)
		{
			this.name = name;
			transform = new Transform { gameObject = this };
		}

		// A component added to an active object is woken at once, as the host does.
		public T AddComponent<T> () where T : Component, new()
		{
			var component = new T { gameObject = this };
			m_Components.Add(component);
			if (m_Active)
				wake(component);
			return component;
		}

		public void SetActive (bool value)
		{
			if (value == m_Active)
				return;
			m_Active = value;
			foreach (var component in in_children<Component>())
			{
				if (value)
					wake(component);
				else
					send(component, "OnDisable");
			}
		}

		// Calls the method of that name, private or not, on each of the object's components.
		public void SendMessage (string methodName)
		{
			foreach (var component in m_Components)
				send(component, methodName);
		}

		internal IEnumerable<T> in_children<T> ()
		{
			return m_Components.OfType<T>().Concat(transform.m_Children.SelectMany(child => child.gameObject.in_children<T>()));
		}

		static void wake (Component component)
		{
			if (!component.m_Awake)
			{
				component.m_Awake = true;
				send(component, "Awake");
			}
			send(component, "OnEnable");
		}

		static void send (Component component, string method_name)
		{
			component.GetType().GetMethod(method_name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(component, null);
		}
	}

	public class Camera : Component {
		// The camera tagged as the main one, which the host sets.
		public static Camera main;
		public float fieldOfView = 60.0f;
		public float aspect = 16.0f / 9.0f;
	}

	public abstract class Renderer : Component {
		public bool isVisible = true;
		internal abstract Mesh drawn_mesh { get; }

		// The mesh's bounds moved to the renderer's position; without a mesh, empty bounds there.
		public Bounds bounds
		{
			get
			{
				Bounds local = drawn_mesh == null ? new Bounds() : drawn_mesh.bounds;
				return new Bounds { center = local.center + transform.position, extents = local.extents };
			}
		}
	}

	public class MeshFilter : Component {
		public Mesh sharedMesh;
	}

	public class MeshRenderer : Renderer {
		internal override Mesh drawn_mesh { get { return gameObject.m_Components.OfType<MeshFilter>().First().sharedMesh; } }
	}

	public class SkinnedMeshRenderer : Renderer {
		public Mesh sharedMesh;
		internal override Mesh drawn_mesh { get { return sharedMesh; } }
	}

	public static class Screen {
		public static int width = 1920;
	}

	public static class Debug {
		public static void LogWarningFormat (string format, params object [] args) { Console.WriteLine(format, args); }
	}
}

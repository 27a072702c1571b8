// Stand-in for the Unity engine (UnityEngine): no engine runs here. Only the members this app calls,
// doing what the engine does; Player.cs runs its frames.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace UnityEngine {
	public class Object {
		public string name;

		public static Object Instantiate(Object original) {
			// Only GameObjects are accepted, and fields copy shallowly, still pointing into the
			// original; Unity takes any Object and points in-hierarchy references at the copy.
			GameObject prefab = (GameObject)original;
			return prefab.Clone(null, prefab.name + "(Clone)");
		}

		// takes effect at the end of the frame
		public static void Destroy(Object obj) {
			// A component here throws on the cast; Unity's Destroy also removes single components.
			Player.destroyed.Add((GameObject)obj);
		}
	}

	public sealed class GameObject : Object {
		internal readonly List<Component> components = new List<Component>();
		public bool activeSelf { get; private set; } = true;
		public Transform transform { get; private set; }

		public GameObject(string name) {
			this.name = name;
			// Every object gets a RectTransform here; Unity gives non-UI objects a plain
			// Transform.
			transform = AddComponent<RectTransform>();
			Player.objects.Add(this);
		}

		internal bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

		public void SetActive(bool value) { activeSelf = value; }

		public T AddComponent<T>() where T : Component {
			// Awake and OnEnable are never called in this stub; Unity runs them inside
			// AddComponent on an active object.
			T component = (T)System.Activator.CreateInstance(typeof(T), true);
			component.gameObject = this;
			components.Add(component);
			return component;
		}

		public T GetComponent<T>() where T : Component => components.OfType<T>().FirstOrDefault();

		public T GetComponentInChildren<T>() where T : Component =>
			GetComponent<T>() ?? transform.children.Where(c => c.gameObject.activeSelf)
				.Select(c => c.gameObject.GetComponentInChildren<T>()).FirstOrDefault(c => c != null);

		internal GameObject Clone(Transform parent, string name) {
			GameObject copy = new GameObject(name) { activeSelf = activeSelf };
			foreach (Component c in components.Where(c => !(c is Transform))) copy.components.Add(c.CopyTo(copy));
			foreach (Transform child in transform.children) child.gameObject.Clone(copy.transform, child.gameObject.name);
			copy.transform.SetParent(parent, false);
			return copy;
		}
	}

	public class Component : Object {
		public GameObject gameObject { get; internal set; }
		public Transform transform => gameObject.transform;

		public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();
		public T GetComponentInChildren<T>() where T : Component => gameObject.GetComponentInChildren<T>();

		// calls the method on every MonoBehaviour of the object
		public void SendMessage(string methodName, object value = null) {
			object[] args = value == null ? new object[0] : new[] { value };
			bool received = false;
			foreach (MonoBehaviour b in gameObject.components.OfType<MonoBehaviour>().ToList()) received |= Player.Call(b, methodName, args);
			if (!received) Debug.LogError("SendMessage " + methodName + " has no receiver!");
		}

		internal virtual Component CopyTo(GameObject owner) {
			Component copy = (Component)MemberwiseClone();
			copy.gameObject = owner;
			return copy;
		}
	}

	public class Transform : Component {
		internal readonly List<Transform> children = new List<Transform>();
		internal Transform parent;

		public int childCount => children.Count;
		public Transform GetChild(int index) => children[index];
		/// <summary>
		/// Only a direct child's exact name matches; Unity's lookup also takes slash-separated
		/// paths.
		/// </summary>
		public Transform FindChild(string name) => children.FirstOrDefault(c => c.gameObject.name == name);

		/// <summary>
		/// worldPositionStays is ignored, as no positions exist here.
		/// </summary>
		public void SetParent(Transform p, bool worldPositionStays) {
			parent?.children.Remove(this);
			parent = p;
			p?.children.Add(this);
		}
	}

	public class RectTransform : Transform { }

	public class Behaviour : Component { }

	public class MonoBehaviour : Behaviour {
		public Coroutine StartCoroutine(IEnumerator routine) {
			Coroutine c = new Coroutine { routine = routine };
			c.Step();
			if (!c.done) Player.routines.Add(c);
			return c;
		}

		public void Invoke(string methodName, float time) {
			Player.invokes.Add((Player.time + time, this, methodName));
		}
	}

	public sealed class Coroutine {
		internal IEnumerator routine;
		internal object wait;
		internal bool done;

		internal bool Ready => wait switch {
			WaitForSeconds w => Player.time >= w.until,
			Coroutine c => c.done,
			WWW w => w.isDone,
			_ => true,
		};

		// runs to the next yield; an exception ends this coroutine only
		internal void Step() {
			try {
				if (routine.MoveNext()) wait = routine.Current;
				else done = true;
			}
			catch (System.Exception e) {
				Debug.LogException(e);
				done = true;
			}
		}
	}

	public sealed class WaitForSeconds {
		internal readonly float until;
		/// <summary>
		/// Counts real time from construction; Unity counts scaled time from the yield.
		/// </summary>
		public WaitForSeconds(float seconds) { until = Player.time + seconds; }
	}

	public sealed class WWWForm {
		internal readonly List<KeyValuePair<string, string>> fields = new List<KeyValuePair<string, string>>();
		public void AddField(string fieldName, string value) { fields.Add(new KeyValuePair<string, string>(fieldName, value)); }
		public void AddField(string fieldName, int i) { AddField(fieldName, i.ToString()); }
	}

	// posts the form through HttpClient, so the framework's proxy setting applies
	public sealed class WWW : System.IDisposable {
		static readonly HttpClient http = new HttpClient();
		readonly Task request;
		public string text { get; private set; } = string.Empty;
		public string error { get; private set; }

		public WWW(string url, WWWForm form) {
			request = Task.Run(async () => {
				try {
					using HttpResponseMessage response = await http.PostAsync(url, new FormUrlEncodedContent(form.fields));
					text = await response.Content.ReadAsStringAsync();
					if (!response.IsSuccessStatusCode) error = (int)response.StatusCode + " " + response.ReasonPhrase;
				}
				catch (System.Exception e) {
					error = e.Message;
				}
			});
		}

		internal bool isDone => request.IsCompleted;
		/// <summary>
		/// Empty, so the request keeps running; Unity's Dispose aborts it.
		/// </summary>
		public void Dispose() { }
	}

	public enum RuntimePlatform { Android, IPhonePlayer }
	public enum NetworkReachability { NotReachable, ReachableViaCarrierDataNetwork, ReachableViaLocalAreaNetwork }

	public static class Application {
		static string persistent = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "Elab");
		static string temporary = Path.Combine(Path.GetTempPath(), "Elab");

		public static string persistentDataPath { get => Directory.CreateDirectory(persistent).FullName; set => persistent = value; }
		public static string temporaryCachePath { get => Directory.CreateDirectory(temporary).FullName; set => temporary = value; }
		// the stand-ins play an Android phone
		public static RuntimePlatform platform => RuntimePlatform.Android;
		// stand-in setter: a test can go offline
		public static NetworkReachability internetReachability { get; set; } = NetworkReachability.ReachableViaLocalAreaNetwork;

		/// <summary>
		/// Only sets the flag the player's loops stop on; the caller keeps running.
		/// </summary>
		public static void Quit() { Player.Quitting = true; }
		// there is no browser: prints the address
		public static void OpenURL(string url) { System.Console.WriteLine("OpenURL: " + url); }
	}

	public static class SystemInfo {
		// stable for this machine; stand-in setter: a test can be a new device
		public static string deviceUniqueIdentifier { get; set; } = System.Environment.MachineName;
	}

	public static class Debug {
		public static void Log(object message) { System.Console.WriteLine(message); }
		public static void LogError(object message) { System.Console.WriteLine("Error: " + message); }
		public static void LogException(System.Exception exception) { System.Console.WriteLine("Exception: " + exception); }
	}

	public enum KeyCode { Escape }

	public struct LocationInfo {
		public float latitude;
		public float longitude;
	}

	// no GPS here
	public sealed class LocationService {
		public LocationInfo lastData;
		public void Start() { }
	}

	public static class Input {
		public static readonly LocationService location = new LocationService();
		public static bool GetKeyUp(KeyCode key) => Player.keyUp == key;
	}

	// no spinner here
	public static class Handheld {
		public static void StartActivityIndicator() { }
		public static void StopActivityIndicator() { }
	}

	public class Animator : Behaviour {
		internal string state;
		/// <summary>
		/// Only records the state name; nothing animates.
		/// </summary>
		public void Play(string stateName) { state = stateName; }
	}

	public class AssetBundle : Object {
		/// <summary>
		/// Only checks that the file exists and never reads it; Unity returns null for a file that
		/// is not a bundle.
		/// </summary>
		public static AssetBundle LoadFromFile(string path) => File.Exists(path) ? new AssetBundle { name = path } : null;
		public void Unload(bool unloadAllLoadedObjects) { }
	}

	public sealed class HideInInspectorAttribute : System.Attribute { }

	// no Java VM here
	public class AndroidJavaObject : System.IDisposable {
		public AndroidJavaObject(string className) { throw new System.NotSupportedException("No Java VM: " + className); }
		public T GetStatic<T>(string fieldName) => default;
		public T CallStatic<T>(string methodName, params object[] args) => default;
		public void Dispose() { }
	}

	public class AndroidJavaClass : AndroidJavaObject {
		public AndroidJavaClass(string className) : base(className) { }
	}
}

namespace UnityEngine.Events {
	public delegate void UnityAction();

	public class UnityEvent {
		event UnityAction listeners;
		public void AddListener(UnityAction call) { listeners += call; }
		public void Invoke() { listeners?.Invoke(); }
	}
}

namespace UnityEngine.UI {
	using UnityEngine.Events;

	public class Text : Behaviour {
		public string text;
	}

	public class Button : Behaviour {
		public class ButtonClickedEvent : UnityEvent { }
		public ButtonClickedEvent onClick = new ButtonClickedEvent();

		internal override Component CopyTo(GameObject owner) {
			Button copy = (Button)base.CopyTo(owner);
			copy.onClick = new ButtonClickedEvent();
			return copy;
		}
	}

	public class ScrollRect : Behaviour {
		public float verticalNormalizedPosition;
	}

	public class Slider : Behaviour {
		public float value;
	}

	// no layout engine here
	public static class LayoutRebuilder {
		public static void MarkLayoutForRebuild(RectTransform rect) { }
	}
}

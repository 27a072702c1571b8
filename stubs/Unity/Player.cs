// Stand-in for the Unity player: the engine's frame loop, driven by typed commands
// (click TEXT, key Escape, wait S, show) in place of a touch screen.
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

public static class Player {
	internal static readonly List<GameObject> objects = new List<GameObject>();
	internal static readonly List<GameObject> destroyed = new List<GameObject>();
	internal static readonly List<Coroutine> routines = new List<Coroutine>();
	internal static readonly List<(float at, MonoBehaviour target, string method)> invokes = new List<(float, MonoBehaviour, string)>();
	static readonly HashSet<MonoBehaviour> started = new HashSet<MonoBehaviour>();
	static readonly Stopwatch clock = Stopwatch.StartNew();
	internal static KeyCode? keyUp;
	public static bool Quitting;

	internal static float time => (float)clock.Elapsed.TotalSeconds;

	// empties the scene
	public static void Reset() {
		objects.Clear(); destroyed.Clear(); routines.Clear(); invokes.Clear(); started.Clear();
		keyUp = null;
		Quitting = false;
	}

	// calls a method by name, private ones too; false when the target has none
	internal static bool Call(object target, string method, params object[] args) {
		MethodInfo m = target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
		if (m == null) return false;
		try {
			m.Invoke(target, args);
		}
		catch (TargetInvocationException e) {
			UnityEngine.Debug.LogException(e.InnerException);
		}
		return true;
	}

	public static void Frame() {
		List<MonoBehaviour> behaviours = objects.Where(g => g.activeInHierarchy).SelectMany(g => g.components.OfType<MonoBehaviour>()).ToList();
		foreach (MonoBehaviour b in behaviours) if (started.Add(b)) Call(b, "Start");
		foreach (MonoBehaviour b in behaviours) Call(b, "Update");
		// Cleared before coroutines run, so Input.GetKeyUp is true only inside this frame's Update
		// calls; Unity keeps a key-up readable for the whole frame, coroutines included.
		keyUp = null;
		foreach (Coroutine c in routines.ToList()) if (c.Ready) c.Step();
		routines.RemoveAll(c => c.done);
		// Invokes fire by the real clock; Unity's Invoke follows scaled game time.
		foreach (var i in invokes.Where(i => i.at <= time).ToList()) {
			invokes.Remove(i);
			Call(i.target, i.method);
		}
		foreach (GameObject g in destroyed) Remove(g);
		destroyed.Clear();
		System.Threading.Thread.Sleep(10);
	}

	static void Remove(GameObject g) {
		g.transform.SetParent(null, false);
		foreach (GameObject o in All(g)) objects.Remove(o);
	}

	static IEnumerable<GameObject> All(GameObject g) =>
		new[] { g }.Concat(g.transform.children.SelectMany(c => All(c.gameObject)));

	// runs one command and returns what it prints
	public static string Command(string line) {
		string[] words = line.Trim().Split(' ', 2);
		string arg = words.Length > 1 ? words[1] : string.Empty;
		switch (words[0]) {
			case "click":
				float until = time + 30;
				Button button;
				while ((button = FindButton(arg)) == null && time < until && !Quitting) Frame();
				if (button == null) return "No button \"" + arg + "\"\n";
				button.onClick.Invoke();
				return string.Empty;
			case "key":
				keyUp = System.Enum.Parse<KeyCode>(arg);
				Frame();
				return string.Empty;
			case "wait":
				float end = time + float.Parse(arg, CultureInfo.InvariantCulture);
				while (time < end && !Quitting) Frame();
				return string.Empty;
			case "show":
				float limit = time + 60;
				while ((routines.Count > 0 || invokes.Count > 0) && time < limit && !Quitting) Frame();
				return Screen();
			default:
				return "Commands: click TEXT, key Escape, wait S, show\n";
		}
	}

	public static void Run(TextReader input) {
		string line;
		while (!Quitting && (line = input.ReadLine()) != null) System.Console.Write(Command(line));
		if (!Quitting) System.Console.Write(Command("show"));
	}

	static Button FindButton(string text) =>
		objects.Where(g => g.activeInHierarchy && g.GetComponent<Button>() != null)
			.FirstOrDefault(g => new[] { g.transform }.Concat(g.transform.children).Any(t => t.GetComponent<Text>()?.text == text))
			?.GetComponent<Button>();

	// each active object indented by depth: its Text in quotes, [ ] round a Button, its Animator state and Slider value
	public static string Screen() {
		StringBuilder sb = new StringBuilder();
		foreach (GameObject root in objects.Where(g => g.transform.parent == null)) Print(sb, root, 0);
		return sb.ToString();
	}

	static void Print(StringBuilder sb, GameObject g, int depth) {
		if (!g.activeSelf) return;
		string line = g.name;
		if (g.GetComponent<Text>() != null) line += " \"" + g.GetComponent<Text>().text + "\"";
		if (g.GetComponent<Button>() != null) line = "[" + line + "]";
		if (g.GetComponent<Animator>() != null) line += " <" + g.GetComponent<Animator>().state + ">";
		if (g.GetComponent<Slider>() != null) line += " (" + g.GetComponent<Slider>().value.ToString("0.00", CultureInfo.InvariantCulture) + ")";
		sb.Append(' ', depth * 2).AppendLine(line);
		foreach (Transform child in g.transform.children) Print(sb, child.gameObject, depth + 1);
	}
}

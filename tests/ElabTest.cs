/*
 * Base for the xunit test classes: the static constructor starts the service's entry point on a
 * free loopback port and sends all HttpClient traffic there, and each instance points the console
 * at log, empties the scene and resets static state. Tests call Boot, run player commands with Do
 * and read Log; because that state is static, tests run one at a time.
 */
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Runs the example's scene through the player's commands, with the web service stand-in in-process;
// each test is a new device on an empty scene.
public abstract class ElabTest : IDisposable {
	protected readonly StringWriter log = new StringWriter();
	readonly TextWriter console = Console.Out;
	protected CElabController elab;

	static ElabTest() {
		TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
		probe.Start();
		int port = ((IPEndPoint)probe.LocalEndpoint).Port;
		probe.Stop();
		MethodInfo service = Assembly.Load("Server").EntryPoint;
		new Thread(() => service.Invoke(null, new object[] { new[] { "--urls", "http://127.0.0.1:" + port } })) { IsBackground = true }.Start();
		HttpClient.DefaultProxy = new WebProxy("http://127.0.0.1:" + port);
		// Polls every 100 ms until the port accepts; the hundred-and-first refusal escapes the
		// filter and fails the type's initialisation.
		for (int i = 0; ; i++) {
			try { new TcpClient("127.0.0.1", port).Dispose(); return; }
			catch (SocketException) when (i < 100) { Thread.Sleep(100); }
		}
	}

	protected ElabTest() {
		Console.SetOut(log);
		Player.Reset();
		// Static events keep private delegate fields; nulling them drops handlers that earlier
		// tests' controllers subscribed.
		foreach (Type t in new[] { typeof(MsgBoxController), typeof(UM_InAppPurchaseManager), typeof(GooglePlayManager) })
			foreach (FieldInfo f in t.GetFields(BindingFlags.Static | BindingFlags.NonPublic))
				if (typeof(Delegate).IsAssignableFrom(f.FieldType)) f.SetValue(null, null);
		UM_InAppPurchaseManager.PaysForTest = false;
		GUIController.ProjectAssetBundle = null;
		Application.internetReachability = NetworkReachability.ReachableViaLocalAreaNetwork;
		SystemInfo.deviceUniqueIdentifier = Guid.NewGuid().ToString();
		string dir = Directory.CreateTempSubdirectory("elab").FullName;
		Application.persistentDataPath = dir + "/data";
		Application.temporaryCachePath = dir + "/cache";
	}

	protected void Boot() { elab = Program.Start(); }

	protected string Do(params string[] commands) => string.Concat(commands.Select(Player.Command));

	protected string Log => log.ToString();

	public void Dispose() { Console.SetOut(console); }
}

/*
 * xunit tests that drive the example scene with player commands against the in-process service,
 * grouped into start-up, gallery and purchase. Each checks the printed screen, controller fields
 * and the log, which also holds one line per service request because the console redirect covers
 * the whole process. click waits frames until its button is visible and show runs frames until
 * nothing is pending, so assertions see settled results.
 */
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using UnityEngine;
using Xunit;

public class StartTests : ElabTest {
	[Fact]
	public void StartUpMakesTheCacheConnectsTheStoreAndLoadsTheAccounts() {
		// GooglePlayManager reads the accounts from this variable; the finally clears it so later
		// tests boot with none.
		Environment.SetEnvironmentVariable("DEVICE_ACCOUNTS", "pupil@example.com,parent@example.com");
		try { Boot(); }
		finally { Environment.SetEnvironmentVariable("DEVICE_ACCOUNTS", null); }
		Assert.True(Directory.Exists(Application.persistentDataPath + "/ELAB"));
		// Debug.LogError prints with an Error: prefix, so this expects a message beginning
		// Connected logged as an error.
		Assert.Contains("Error: Connected", Log);
		Assert.Equal("pupil@example.com", elab.mAccountName);
	}

	[Fact]
	public void StartUIGetsTheDigiIdAndShowsHome() {
		Boot();
		string screen = Do("show");
		// With no accounts the email field carries the failure text; device_id is the Guid the
		// base constructor set.
		Assert.Contains("service: POST /digi/get_credentials.php email=FAILED (ACCOUNTS-LIST-EMPTY)&device_id=" + SystemInfo.deviceUniqueIdentifier, Log);
		Assert.Contains("DIGI_ID: " + elab.mDigiId, Log);
		Assert.True(elab.mDigiId > 0);
		Assert.Contains("HomeCanvas\n  [Button \"Start\"]", screen);
	}

	[Fact]
	public void StartUIOfflineShowsTheBoxAndOKQuits() {
		// Set before Boot so start-up already sees no network; no credentials request may reach
		// the service.
		Application.internetReachability = NetworkReachability.NotReachable;
		Boot();
		Assert.Contains("Message \"No internet connection found!", Do("show"));
		Assert.DoesNotContain("get_credentials", Log);
		Do("click OK");
		Assert.True(Player.Quitting);
	}

	[Fact]
	public void EscapeHidesTheProductInfoElseQuits() {
		Boot();
		Do("show");
		// The canvas and flag are set by hand: the first Escape is expected to hide the canvas
		// without quitting, the second to quit.
		CanvasManager.Instance.ProductInfoCanvas.SetActive(true);
		elab.ProductInfoShown = true;
		Do("key Escape");
		Assert.False(CanvasManager.Instance.ProductInfoCanvas.activeSelf);
		Assert.False(Player.Quitting);
		Do("key Escape");
		Assert.True(Player.Quitting);
	}
}

public class GalleryTests : ElabTest {
	[Fact]
	public void GalleryListsTheSubjects() {
		Boot();
		string screen = Do("click Start", "show");
		Assert.Equal(3, elab.ScrollContent.transform.childCount);
		Assert.Contains("[SubjectButton(Clone) \"Biology (Free models!)\"]", screen);
		Assert.Contains("[SubjectButton(Clone) \"Physics\"]", screen);
		// Roots print in creation order and the ELab root has no children, so MenuCanvas directly
		// follows it only when it is active.
		Assert.StartsWith("MenuCanvas", screen.Split("ELab\n")[1]);
		Assert.DoesNotContain("HomeCanvas", screen);
	}

	[Fact]
	public void GalleryShowsTheServiceErrorAndStops() {
		Boot();
		Do("show");
		// The service numbers devices from 1, so id 0 fails its Known check and the subjects
		// request returns the Unknown device! error.
		elab.mDigiId = 0;
		Do("click Start", "show");
		Assert.Contains("[Error] Unknown device!", Log);
		Assert.False(elab.MenuCanvas.activeSelf);
		Assert.False(elab.SubjectsLoaded);
	}

	[Fact]
	public void SubjectListsItsModelsWithTheFreeOnes() {
		Boot();
		string screen = Do("click Start", "click Biology (Free models!)", "show");
		Assert.Contains("SubjectsPanel <SubjectsPanelHide>", screen);
		Assert.Contains("ModelsPanel <ModelsPanelShow>\n    SelectedSubject \"Biology\"", screen);
		Assert.Contains("TextTitle \"Heart (Free!)\"\n          TextDesc \"The human heart and its chambers\"", screen);
		Assert.Contains("TextTitle \"Brain (Free!)\"", screen);
		Assert.Contains("TextTitle \"Animal cell\"", screen);
		screen = Do("click Back", "click Chemistry", "show");
		Assert.Equal(2, elab.ModelScrollContent.transform.childCount);
		Assert.Contains("TextTitle \"Atom (Free!)\"", screen);
		Assert.Contains("TextTitle \"Water molecule\"", screen);
	}

	[Fact]
	public void SubjectWithNoModelsOrUnknownStaysOnTheSubjects() {
		Boot();
		string screen = Do("click Start", "click Physics", "show");
		Assert.Contains("[Error] No models found for this subject!", Log);
		// Calls the private handler by reflection with subject id 99, for which the test expects
		// the service's Unknown subject! reply.
		typeof(CElabController).GetMethod("SubjectClickHandler", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(elab, new object[] { 99 });
		screen = Do("show");
		Assert.Contains("[Error] Unknown subject!", Log);
		Assert.Contains("SubjectsPanel <SubjectsPanelShow>", screen);
		Assert.Contains("ModelsPanel <ModelsPanelHide>", screen);
	}

	[Fact]
	public void ModelIsDownloadedUnzippedAndOpened() {
		Boot();
		string screen = Do("click Start", "click Biology (Free models!)", "click Brain (Free!)", "show");
		string cache = elab.BASEPATH + "/9d846010e7d93703861568cddbec145b"; // md5 of the model's url
		Assert.Contains("service: POST /digi/digi_activity.php model_id=2&digi_id=" + elab.mDigiId + "&os_type=1", Log);
		Assert.Contains("service: GET /models/Brain.zip", Log);
		// The stub's LoadFromFile names a bundle after its path and returns null for a missing
		// file, so the name check proves the unzipped bundle was found.
		Assert.True(File.Exists(cache + "/Brain.tub"));
		Assert.Equal(cache + "/Brain.unity3d", GUIController.ProjectAssetBundle.name);
		Assert.Contains("PanelsCanvas\n  [Button \"Gallery\"]", screen);
		Assert.Contains("ModelsPanel <ModelsPanelHide>", screen);
		Assert.False(GUIController.InteractivityLocked);

		// Opening a model without the Free mark, with no full access, is expected to leave
		// interaction locked.
		Do("click Gallery", "click Biology (Free models!)", "show", "click Animal cell", "show");
		Assert.True(GUIController.InteractivityLocked);
		Assert.False(GUIController.FULL_ACCESS);

		// Clearing the log limits the next checks to the second Brain open, which must come from
		// the cache.
		log.GetStringBuilder().Clear();
		screen = Do("click Gallery", "click Biology (Free models!)", "show", "click Brain (Free!)", "show");
		Assert.Contains("NEED DOWNLOAD: False", Log);
		Assert.DoesNotContain("GET /models/Brain.zip", Log);
		Assert.Contains("PanelsCanvas", screen);
	}

	[Fact]
	public void CancelStopsTheDownload() {
		Boot();
		Do("click Start", "click Chemistry", "show", "click Atom (Free!)", "show", "click Gallery", "click Chemistry", "show");
		// a network that never answers holds the download
		TcpListener silent = new TcpListener(IPAddress.Loopback, 0);
		// The listener never accepts, yet the system's backlog completes the connection, so a
		// request sent through it gets no reply.
		silent.Start();
		IWebProxy proxy = WebRequest.DefaultWebProxy;
		WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + ((IPEndPoint)silent.LocalEndpoint).Port);
		string screen;
		// wait 2 runs frames for two seconds so the box is up before Cancel; the finally restores
		// the proxy for later tests.
		try { screen = Do("click Water molecule", "wait 2", "click Cancel", "show"); }
		finally { WebRequest.DefaultWebProxy = proxy; silent.Stop(); }
		Assert.Contains("Cancelled: True", Log);
		Assert.DoesNotContain("OnClicked_GalleryItem (Water)", Log);
		Assert.DoesNotContain("PanelsCanvas", screen);
		Assert.DoesNotContain("MessageBox", screen);
		Assert.Contains("ModelsPanel <ModelsPanelShow>", screen);
		// a model in the cache still opens after a cancelled download
		Assert.Contains("PanelsCanvas", Do("click Atom (Free!)", "show"));
		// an address that the download can't start with closes the box as a cancel does
		Do("click Gallery", "click Chemistry", "show");
		foreach (string url in new[] { "http://api digiapp.example/models/Water.zip", "" }) {
			// Child 1 is the Water molecule button, second after Atom; its address becomes one
			// containing a space, then an empty one.
			elab.ModelScrollContent.transform.GetChild(1).GetComponent<CModelBundle>().mUrl = url;
			screen = Do("click Water molecule", "show");
			Assert.DoesNotContain("MessageBox", screen);
			Assert.Contains("ModelsPanel <ModelsPanelShow>", screen);
		}
		Assert.Contains("UriFormatException", Log);
		Assert.Contains("ArgumentOutOfRangeException", Log);
	}

	[Fact]
	public void BackCloseAndTheGalleryButtonReturnToTheSubjectsOrTheModel() {
		Boot();
		string screen = Do("click Start", "click Chemistry", "show", "click Back", "show");
		Assert.Contains("SubjectsPanel <SubjectsPanelShow>", screen);
		Assert.Contains("ModelsPanel <ModelsPanelHide>", screen);
		screen = Do("click Chemistry", "show", "click Close", "show");
		Assert.Contains("SubjectsPanel <SubjectsPanelShow>", screen);
		Assert.Contains("ModelsPanel <ModelsPanelHide>", screen);

		Do("click Chemistry", "show", "click Atom (Free!)", "show", "click Gallery");
		Assert.Contains("SubjectsPanel <SubjectsPanelShow>", Do("show"));
		// Back to model is the subjects panel's button wired to OnClick_Gallery_Button; with a
		// model open it returns to its PanelsCanvas.
		screen = Do("click Back to model", "show");
		Assert.Contains("SubjectsPanel <SubjectsPanelHide>", screen);
		Assert.Contains("PanelsCanvas", screen);
		screen = Do("click Gallery", "click Chemistry", "show", "click Close", "show");
		Assert.Contains("ModelsPanel <ModelsPanelHide>", screen);
		Assert.Contains("PanelsCanvas", screen);
	}
}

public class PurchaseTests : ElabTest {
	[Fact]
	public void UnpaidPurchaseFailsAndSaysSoOutsideHome() {
		Boot();
		// PaysForTest is false, so Subscribe reports failure; the button passes true and no box
		// shows, while false shows the failure text.
		string screen = Do("show", "click Buy full access", "show");
		Assert.Contains("service: POST /digi/digiapp_purchase_attempts.php digi_id=" + elab.mDigiId + "&product_type=elab_full_access&attempt=yes", Log);
		Assert.DoesNotContain("MessageBox", screen);
		elab.PurchaseProduct(Program.FullAccessProduct, false);
		Assert.Contains("Message \"Failed to purchase elab_full_access\"", Do("show"));
		Assert.DoesNotContain("digiapp_act_n", Log);
	}

	[Fact]
	public void PaidPurchaseIsActivatedAndReloadsTheGallery() {
		Boot();
		Do("show");
		// Subscribe now reports success with a transaction id, and activation is expected to
		// follow.
		UM_InAppPurchaseManager.PaysForTest = true;
		string screen = Do("click Buy full access", "show");
		Assert.Contains("service: POST /digi/digiapp_act_n.php activate=yes&digi_id=" + elab.mDigiId + "&product_type=elab_full_access", Log);
		Assert.Contains("Message \"The product was successfully licensed!\"", screen);
		screen = Do("click OK", "show");
		Assert.True(elab.IsPurchased);
		Assert.DoesNotContain("HomeCanvas", screen);
		Assert.Contains("[SubjectButton(Clone) \"Biology\"]", screen);
		Assert.Contains("TextTitle \"Brain\"", Do("click Biology", "show"));
	}

	[Fact]
	public void PaidWhileOfflineOffersRetryAndContactUs() {
		Boot();
		Do("show");
		UM_InAppPurchaseManager.PaysForTest = true;
		// Going offline after boot lets the store pay while the activation cannot reach the
		// service.
		Application.internetReachability = NetworkReachability.NotReachable;
		Do("click Buy full access", "show");
		Assert.Contains("[Error] Cannot connect to server to validate your purchase!", Log);
		// Last is the most recently built dialog; Answer runs its handlers at once, without a
		// frame, and NO is expected to open the contact page.
		MobileNativeDialog.Last.Answer(MNDialogResult.NO);
		Assert.Contains("OpenURL: http://api.digiapp.example/digi/digi_prob.php?digi_id=" + elab.mDigiId, Log);
		Assert.DoesNotContain("digiapp_act_n", Log);
		Application.internetReachability = NetworkReachability.ReachableViaLocalAreaNetwork;
		MobileNativeDialog.Last.Answer(MNDialogResult.YES);
		Assert.Contains("Message \"The product was successfully licensed!\"", Do("show"));
		Assert.Contains("service: POST /digi/digiapp_act_n.php activate=yes", Log);
	}
}

/*
 * Fetches subject and model lists as JSON from a web service and shows them as scrollable button
 * lists. It then downloads and caches each model's zip package and hands the unpacked model to
 * GUIController. Start prepares the cache folder, connects billing and asks for the device
 * accounts. StartUI then runs LoadSubjects, which waits for the account, obtains mDigiId and shows
 * the home canvas; after that, StartGallery fills the subjects panel. Picking a subject runs
 * LoadModels, and picking a model runs OnModelClick and its download coroutines, which share flags
 * polled once per second and a progress value applied in Update. Purchases go through
 * UM_InAppPurchaseManager and are reported to the server, with a retry path when offline.
 */
using UnityEngine;
using System.Collections;
using UnityEngine.UI;
using LitJson;
using System.Collections.Generic;
using System.Net;
using System.ComponentModel;

/// <summary>
/// Shape of the subjects response parsed by fastJSON in StartGallery; purchased becomes
/// IsPurchased, which decides the free labels and locks.
/// </summary>
public class JElabSubjects {
	public bool purchased;
	public JElabSubject[] subjects;
}

public class JElabSubject {
	public int subject_id;
	public string subject_name;
}

/// <summary>
/// Shape of the models response parsed in LoadModels; a null or empty models array makes LoadModels
/// stop with an error message.
/// </summary>
public class JElabModels {
	public int subject_id;
	public string subject_name;
	public JElabModel[] models;
};

/// <summary>
/// One model entry; url both names the zip to download and, hashed with CTools.MD5, names its cache
/// folder under BASEPATH.
/// </summary>
public class JElabModel {
	public int model_id;
	public string model_name;
	public string title;
	public string description;
	public string url;
	public bool is_animated;
};

public class CElabController : MonoBehaviour {
	/// <summary>
	/// Replaced in Start by persistentDataPath plus /ELAB; it holds one subfolder per downloaded
	/// model.
	/// </summary>
	public string BASEPATH = string.Empty; // internal cache path
	public static CElabController Instance;

	// assignables from unity
	public GameObject MenuCanvas;
	public GameObject ScrollContent; 
	public GameObject SubjectPrefab; 
	public Animator SubjectsPanelAnimator;
    public Animator ModelsPanelAnimator;
    public GameObject ModelScrollContent;
    public Text SelectedSubject;
    public GameObject ModelPrefab;
	public ScrollRect ModelsScrollView;

	// run-time variables
	public int mDigiId = -1;

	/// <summary>
	/// Set from the first device account, or to a failure marker when the list is empty; InitDevice
	/// sends it as email.
	/// </summary>
	[HideInInspector]
	public string mAccountName; // the current email

	/// <summary>
	/// Set after StartGallery fills the subjects list; until then the Show panel methods run
	/// LoadSubjects instead of animating.
	/// </summary>
	[HideInInspector]
	public bool SubjectsLoaded; 

	/// <summary>
	/// Copied from the subjects response; when false, PopulateUI, PopulateModelsUI and
	/// ModelClickHandler apply the free and locked rules.
	/// </summary>
	[HideInInspector]
	public bool IsPurchased;

	/// <summary>
	/// When true, PopulateModelsUI opens the first five Biology models for users without a
	/// purchase.
	/// </summary>
	private bool UsedRefcode;
	/// <summary>
	/// Set by the account callback, or by LoadSubjects after its 30 second wait, so that wait loop
	/// always ends.
	/// </summary>
	private bool fetchedDeviceAccounts;
	/// <summary>
	/// While false, LoadSubjects runs InitDevice before showing the home canvas.
	/// </summary>
	private bool inited;

	/// <summary>
	/// Lets Escape close the product info canvas instead of quitting; cleared whenever that canvas
	/// is hidden here.
	/// </summary>
	[HideInInspector]
	public bool ProductInfoShown;
	// download progress
	private string zipfilepath;
	private string unzipLocation;
	/// <summary>
	/// The active WebClient, shared by DownloadZipfileEx, the cancel handler and the completion
	/// handler; set to null once disposed.
	/// </summary>
	private System.Net.WebClient client;
	/// <summary>
	/// _downloadCompleted ends the polling loop in DownloadAndUnzip; each end path sets it last, so
	/// _downloadCancelled is already final when the loop sees it.
	/// </summary>
	private bool _downloadCompleted;
	private bool _downloadCancelled;
	/// <summary>
	/// _updateProgress and updatedProgressValue carry progress from the WebClient callback to
	/// Update, which forwards it to the message box each frame while the flag is set.
	/// </summary>
	private bool _updateProgress;
	private float updatedProgressValue;
	/// <summary>
	/// Remembers where a purchase started, so the purchase handlers hide the home canvas or the
	/// panels canvas accordingly.
	/// </summary>
	private bool isCalledFromHome = false;
	/// <summary>
	/// Holds productId, amount, currency, order id and time, in that order, for RetryReportPurchase
	/// after an offline report.
	/// </summary>
	private string[] bakPurchaseData = null;

	#region Unity Lifecycle Functions

	/// <summary>
	/// Assigns Instance at construction, so other scripts can reach this controller before Start
	/// runs; the last constructed instance wins.
	/// </summary>
	CElabController() {
		Instance = this;
	}

	void Start () {
		// The menu stays hidden until StartGallery has filled the subjects list and activates it.
		MenuCanvas.SetActive(false);
		inited = false;
		BASEPATH = Application.persistentDataPath + "/ELAB";
		if (!System.IO.Directory.Exists(BASEPATH)) {
			System.IO.Directory.CreateDirectory(BASEPATH);
		}
		Debug.LogError("BASEPATH: " + BASEPATH);

		// The handler is attached before Init so it is in place when the connection result
		// arrives.
		UM_InAppPurchaseManager.OnBillingConnectFinishedAction += OnBillingConnectFinishedAction;

		//connecting to the store
		SA_Singleton<UM_InAppPurchaseManager>.instance.Init();

		fetchedDeviceAccounts = false;
        // Same ordering as billing: the accounts handler is attached before the accounts request
        // starts.
        GooglePlayManager.ActionAvailableDeviceAccountsLoaded += ActionAvailableDeviceAccountsLoaded;
		GooglePlayManager.instance.RetrieveDeviceGoogleAccounts();
	}

	/// <summary>
	/// Takes the first account; fetchedDeviceAccounts is set on both branches, which releases the
	/// wait in LoadSubjects.
	/// </summary>
	private void ActionAvailableDeviceAccountsLoaded (System.Collections.Generic.List<string> accounts) {
		if (accounts.Count > 0) {
			mAccountName = accounts[0];
		} else {
			mAccountName = "FAILED (ACCOUNTS-LIST-EMPTY)";
		}
		fetchedDeviceAccounts = true;
	}
	
	/// <summary>
	/// Attached in StartUI when there is no connection, so confirming that message closes the app.
	/// </summary>
	private void OnMsgBox_Clicked_OK() {
		Application.Quit();
	}

	/// <summary>
	/// Without a connection it shows a message whose OK quits the app; otherwise it starts
	/// LoadSubjects.
	/// </summary>
	public void StartUI() {
	    if (!CTools.IsInternetConnected ()) {
		    MsgBoxController.Instance.DisplayMessageBox ("No internet connection found!\nPlease connect your mobile to internet and try again.");
		    MsgBoxController.OnClicked_OK += OnMsgBox_Clicked_OK;
		    return;
	    }
        StartCoroutine(LoadSubjects());
    }

    void Update() {
        // Escape first closes the product info canvas when it is open; a press with nothing shown
        // quits the app.
        if (Input.GetKeyUp(KeyCode.Escape)) {
            if (ProductInfoShown) {
				CanvasManager.Instance.HideProductInfoCanvas();
                ProductInfoShown = false;
            }
        else {
        	Application.Quit();
        }
        }

		// Progress from the download callback is applied here, once per frame, while a download
		// reports progress.
		if (_updateProgress) {
			UpdateProgress ();
		}
	}
	#endregion

		#region Helper Methods
	/// <summary>
	/// Wired to the message box Cancel only during a download; CancelAsync leads the completion
	/// handler to mark the download as cancelled.
	/// </summary>
	private void HandleOnClicked_Cancel() {
		if (client != null) client.CancelAsync();
	}

	// Returns true if response is an eLab JSON error message
	private bool CheckErrorResponse(string jsonstr) {
		bool retval = false;
		JsonData jsdata = JsonMapper.ToObject (jsonstr);
		// A response counts as an error only when its top-level object has both code and msg keys;
		// msg is shown in a native dialog, and true tells the caller to stop.
		if (((IDictionary)jsdata).Contains ("code") && ((IDictionary)jsdata).Contains ("msg")) {
			int code = (int)jsdata ["code"];
			string msg = (string)jsdata ["msg"];

			new MobileNativeMessage ("Error", msg);
			retval = true;
		}
		return retval;
	}

	// obtains from DDE (same as StudentId)
	private IEnumerator InitDevice() {
		// Posts the account, device id and location, then reads the plain-text reply as the digi
		// id.
		MNP.ShowPreloader(string.Empty, "Loading components...");
		string url = "http://api.digiapp.example/digi/get_credentials.php";
		WWWForm post = new WWWForm ();
		post.AddField ("email",		mAccountName);
		post.AddField ("device_id",	SystemInfo.deviceUniqueIdentifier);
		post.AddField ("latitude",	CLocation.Instance.GetLatitude().ToString());
		post.AddField ("longitude",	CLocation.Instance.GetLongitude().ToString());
		post.AddField ("getcreden", "yes");

		WWW www = new WWW (url, post);
		yield return www;
		MNP.HidePreloader();
		Debug.LogError ("DEV-UID: " + SystemInfo.deviceUniqueIdentifier + ", DIGI_ID: " + www.text);
		// int.TryParse sets mDigiId to 0 when the reply is not a number, so -1 remains only while
		// this has not run.
		int.TryParse (www.text, out mDigiId);
	}
	#endregion

	#region Subjects Methods
	// Loads json subjects from internet, fills scrollpanel 
	// fetches digi_id
	// fetches purchase status
	private IEnumerator LoadSubjects() {
		Debug.LogError ("LoadSubject ()");
		if (!fetchedDeviceAccounts) {
			Handheld.StartActivityIndicator();
			yield return new WaitForSeconds (0.5f); // wait until inited
			// After the first 0.5 second wait it polls once per second; after 30 polls, about 30.5
			// seconds in total, it forces the flag so InitDevice runs with whatever mAccountName
			// holds.
			int secondsWaited = 0;
			while (!fetchedDeviceAccounts) {
				yield return new WaitForSeconds (1.0f);
				secondsWaited++;
				if (secondsWaited >= 30) {
					Debug.LogError ("TIMED-OUT FETCHING GOOGLE DEVICE ACCOUNTS!");
					fetchedDeviceAccounts = true;
				}
			}
			Handheld.StopActivityIndicator();
        }

		// InitDevice is awaited so mDigiId is set before the home canvas is shown.
		if (!inited) {
			yield return StartCoroutine(InitDevice ());
		}

		CanvasManager.Instance.ShowHomeCanvas();
		yield return null;
	}

	/// <summary>
	/// Stops on an error response or a parse failure without marking SubjectsLoaded, leaving the
	/// menu hidden.
	/// </summary>
	public IEnumerator StartGallery() {
		CanvasManager.Instance.HideHomeCanvas();

        string subjectspath = BASEPATH + "/subjects.json";
		string subjectsstr = string.Empty;

        // check ONLINE
		yield return StartCoroutine(DownloadSubjects((Value) => {subjectsstr = Value;}));
		Debug.LogError("subjectsstr: " + subjectsstr);

		if (CheckErrorResponse (subjectsstr)) {
			yield break;
		}

		JElabSubjects jsubjects = null;
		try {
			jsubjects = fastJSON.JSON.Instance.ToObject<JElabSubjects> (subjectsstr);
			// IsPurchased must be set before PopulateUI, which reads it for the Biology label.
			IsPurchased = jsubjects.purchased;
		}
		catch (System.Exception e) {
			Debug.LogException (e);
			new MobileNativeMessage("Error", "Unknown error while parsing!");
			yield break;
		}

		// Only a successful parse reaches here; SubjectsLoaded is set last, so the Show panel
		// methods stop redirecting to LoadSubjects.
		PopulateUI (jsubjects);
		MenuCanvas.SetActive (true);
		SubjectsLoaded = true;
		yield return null;
    }

	// fills json_response dictionary with server response
	private IEnumerator DownloadSubjects(System.Action<string> json_response) {
		// Sends the language, the digi id and a request type; on a network error it shows the
		// error and still calls back, with an empty string.
		MNP.ShowPreloader(string.Empty, "Loading subjects...");
		// check ONLINE
		string url = "http://api.digiapp.example/digi/get_digi_subjects.php";

		WWWForm form = new WWWForm ();
		form.AddField ("lang_id", "" + Constants.CURRENT_LANGUAGE);
		form.AddField ("digi_id", "" + mDigiId);
		form.AddField ("get", "subjects");

		WWW www = new WWW (url, form);
		yield return www;

		string response = string.Empty;
        // error handling
		if (string.IsNullOrEmpty (www.error)) {
			response = www.text;
			Debug.LogError ("DownloadSubjects()-response: " + response);
		}
        else {
			new MobileNativeMessage("Error", www.error);
		}

		www.Dispose ();
		www = null;
		MNP.HidePreloader();
		json_response.Invoke (response); // return response through action
		yield return null;
	}

	/// <summary>
	/// Gets the student identifier from DDE.
	/// </summary>
	/// <returns>Coroutine enumerator; the identifier is passed to the callback (0 on failure).</returns>
	/// <param name="result_student_id">The student identifier.</param>
	private IEnumerator GetStudentId (System.Action<int> result_student_id) {
		int studid = 0;
		AndroidJavaObject playerActivityContext = null;
		// Gets the current Android activity from UnityPlayer and passes it to the static
		// getStudentId of the class named by Constants.DDE_CLASS; any JNI failure leaves studid at
		// 0.
		try {
			using (AndroidJavaClass actClass = new AndroidJavaClass ("com.unity3d.player.UnityPlayer")) {
				playerActivityContext = actClass.GetStatic<AndroidJavaObject> ("currentActivity");
				using (AndroidJavaClass dde = new AndroidJavaClass(Constants.DDE_CLASS)) {
					studid = dde.CallStatic<int> ("getStudentId", new object[] {playerActivityContext});
					Debug.LogError ("DDE.GetStudentId(): " + studid);
				}
			}
		}
		catch (System.Exception e) {
			Debug.LogError ("AndroidJNI Exception in call to getStudentId()!");
			Debug.LogException (e);
		}
		// The callback runs in every case after the try, with 0 when the Java call failed.
		result_student_id.Invoke(studid);
		yield return null;
	}

	// populates scrollview
	private void PopulateUI(JElabSubjects jsubjects) {
		// destroy previous children
		DestroyChildren(ScrollContent.transform);

		// create new children
		for (int i=0; i < jsubjects.subjects.Length; i++) {
			// Each subject becomes one button whose bundle keeps the id and name; without a
			// purchase, the Biology label gets " (Free models!)".
			JElabSubject sub = jsubjects.subjects[i];

			// instantiate 
			GameObject btnsubject = (GameObject)Instantiate(SubjectPrefab);
			CSubjectBundle bundle = btnsubject.GetComponent<CSubjectBundle>();			
			bundle.mSubjectId = sub.subject_id;
			bundle.mSubjectName = sub.subject_name;

			string btn_text = sub.subject_name;
			if (!IsPurchased && btn_text == "Biology") {
				btn_text += " (Free models!)";
			}
			// set text
			btnsubject.GetComponentInChildren<Text>().text = btn_text;

			// add onclicklistener
			int subject_id = sub.subject_id;
			// The lambda captures subject_id declared inside the loop body, so each button keeps
			// its own id.
			btnsubject.GetComponent<Button>().onClick.AddListener(()=>SubjectClickHandler(subject_id));

			// set parenttransform
			btnsubject.transform.SetParent (ScrollContent.transform, false);
		}

		// Marks the content for a layout rebuild so the new buttons get positioned.
		LayoutRebuilder.MarkLayoutForRebuild(ScrollContent.GetComponent<RectTransform>());
	}
		
	// handles /get subject models -> /download models
	private void SubjectClickHandler(int subject_id) {
		// Starts LoadModels and returns at once; the click itself does not wait for the download.
		Debug.LogError("SubjectID: " + subject_id);
		StartCoroutine(LoadModels(subject_id));
	}
	#endregion

		#region Models
	// Loads json models from internet, fills scrollpanel
	private IEnumerator LoadModels(int subject_id) {
		string modelsjsonpath = BASEPATH + "/models_" + subject_id + ".json";
		string modelscontent = string.Empty;

		// check ONLINE
		yield return StartCoroutine(DownloadModels(subject_id, (Value) => {modelscontent = Value;}));

		// Stops on an error JSON before parsing; after a successful parse, at least one model is
		// still required before the panels switch.
		if (CheckErrorResponse (modelscontent)) {
			yield break;
		}

		JElabModels models = null;

		try {
			models = fastJSON.JSON.Instance.ToObject<JElabModels> (modelscontent);
		}
		catch (System.Exception e) {
			Debug.LogException (e);
			new MobileNativeMessage("Error", "Unknown error while parsing models!");
			yield break;
		}

		// A null or empty array shows a message and leaves the subjects panel visible.
		if (models.models == null || models.models.Length < 1) {
			new MobileNativeMessage ("Error", "No models found for this subject!");
			yield break;
		}

		// Order: hide subjects, fill the list, then show models; ShowModelsPanel falls back to
		// LoadSubjects when SubjectsLoaded is false.
		HideSubjectsPanel();
		PopulateModelsUI (models);
		ShowModelsPanel ();
		yield return null;
	}

	private IEnumerator DownloadModels(int subject_id, System.Action<string> json_response) {
		// Same request and callback pattern as DownloadSubjects, but keyed by subject_id instead
		// of digi_id; network errors yield an empty response.
		MNP.ShowPreloader(string.Empty, "Loading models...");
		// check ONLINE
		string url = "http://api.digiapp.example/digi/get_digi_models.php";

		WWWForm form = new WWWForm ();
		form.AddField ("lang_id", "" + Constants.CURRENT_LANGUAGE);
		form.AddField ("subject_id", "" + subject_id);
		form.AddField ("get", "models");

		WWW www = new WWW (url, form);
		yield return www;

		string response = string.Empty;
		// error handling
		if (string.IsNullOrEmpty (www.error)) {
			response = www.text;
			Debug.LogError ("DownloadModels ()-response: " + response);
		}
		else {
			new MobileNativeMessage("Error", www.error);
		}

		www.Dispose ();
		www = null;
		MNP.HidePreloader();
		json_response.Invoke (response); // return response through action
		yield return null;
	}

	#region Show/Hide Panels
	/// <summary>
	/// Both show methods fall back to LoadSubjects when subjects are not loaded yet; the hide
	/// methods just play their animation.
	/// </summary>
	public void ShowSubjectsPanel() {
        if (!SubjectsLoaded) {
            StartCoroutine(LoadSubjects());
            return;
        }
        SubjectsPanelAnimator.Play("SubjectsPanelShow");
    }
	public void HideSubjectsPanel() {
        SubjectsPanelAnimator.Play("SubjectsPanelHide");
    }
	public void ShowModelsPanel() {
        if (!SubjectsLoaded) {
            StartCoroutine(LoadSubjects());
            return;
        }
        ModelsPanelAnimator.Play("ModelsPanelShow");
    }
	public void HideModelsPanel() {
        ModelsPanelAnimator.Play("ModelsPanelHide");
    }
    #endregion

	// destroys all children of the given transform
	private void DestroyChildren(Transform parent) {
		// destroy previous children		
        for (int i = 0; i < parent.childCount; i++) {
            // Destroy takes effect at the end of the frame, so childCount and the indices stay
            // stable while this loop runs.
            Transform child = parent.GetChild(i);
            Destroy(child.gameObject);
        }
	}
		
	// populates scrollview
	private void PopulateModelsUI(JElabModels jmodels) {
		// destroy previous children
		DestroyChildren(ModelScrollContent.transform);

		// create new children
		for (int i=0; i < jmodels.models.Length; i++) {
			// Each model becomes a button whose CModelBundle carries the data that
			// ModelClickHandler and OnModelClick need.
			JElabModel jmodel = jmodels.models[i];
		
			SelectedSubject.text = jmodels.subject_name;
			// instantiate 
			GameObject btnModel = (GameObject)Instantiate(ModelPrefab);
			CModelBundle bundle = btnModel.GetComponent<CModelBundle>();			
			bundle.mModelId = jmodel.model_id;
			bundle.mModelName = jmodel.model_name;
			bundle.mDescription = jmodel.description;
			bundle.mUrl = jmodel.url;
			bundle.mIsAnimated = jmodel.is_animated;

			// Free rules apply only without a purchase. In any subject, index 0 is free; in
			// Biology, a model named Brain is free, and with UsedRefcode indices 0 to 4 are open.
			// For example, Biology index 3 named Brain gets mIsFree true.
			bundle.mIsFree = false;
			bundle.mIsOpen = false;
			if (!IsPurchased) {
				// open free biology models
				if (jmodels.subject_name == "Biology") {
					if (bundle.mModelName == "Brain") bundle.mIsFree = true;
					if (UsedRefcode && i < 5) bundle.mIsOpen = true;
				}

				if (i == 0) {
					bundle.mIsFree = true;
				}
			}

			// set titletext
			string modeltitle = jmodel.title;
			// The title gets " (Free!)" when either flag is set, marking the models that unlock
			// full access without a purchase.
			if (!IsPurchased) {
				if ((bundle.mIsOpen) || bundle.mIsFree) {
					modeltitle += " (Free!)";
				}
			}
			// The model prefab needs children named TextTitle and TextDesc, each with a Text
			// component.
			btnModel.transform.FindChild ("TextTitle").GetComponent<Text> ().text = modeltitle;

            // set modeldescription
            btnModel.transform.FindChild("TextDesc").GetComponent<Text>().text = jmodel.description;

			// add onclicklistener
			btnModel.GetComponent<Button> ().onClick.AddListener (()=>ModelClickHandler(btnModel));

			// set parenttransform
			btnModel.transform.SetParent (ModelScrollContent.transform, false);
		}
		// Scrolls to the top so a new list does not open at the previous scroll position.
		ModelsScrollView.verticalNormalizedPosition = 1.0f;
		LayoutRebuilder.MarkLayoutForRebuild(ModelScrollContent.GetComponent<RectTransform>());
    }

    /// <summary>
    /// Access is full by default and is locked only when not purchased and the model is neither
    /// open nor free; the flags are set before OnModelClick starts.
    /// </summary>
    private void ModelClickHandler(GameObject button) {
		CModelBundle bundle = button.GetComponent<CModelBundle> ();
		Debug.LogError ("MODEL CLICKED: " + bundle.mModelName);
		GUIController.InteractivityLocked = false;
		GUIController.FULL_ACCESS = true;
		if (!IsPurchased && !bundle.mIsOpen && !bundle.mIsFree) {
			GUIController.InteractivityLocked = true;
			GUIController.FULL_ACCESS = false;
		}
		// download model async, then send message to GUIController for gallery handling
		StartCoroutine(OnModelClick(bundle));
    }

	/// <summary>
	/// Posts a purchase attempt and only logs the error or reply; PurchaseProduct does not wait on
	/// it.
	/// </summary>
	private IEnumerator ReportPurchaseAttempt(string productId) {
		string url = "http://api.digiapp.example/digi/digiapp_purchase_attempts.php";
		
		WWWForm post = new WWWForm ();
		post.AddField ("digi_id", mDigiId);
		post.AddField ("product_type", productId);
		post.AddField ("attempt", "yes");
		
		WWW www = new WWW (url, post);
		yield return www;

		Debug.LogError ("ReportPurchaseAttempt: " + (!string.IsNullOrEmpty(www.error) ? www.error : www.text));
	}

    private void DelayedQuit() {
        System.GC.Collect();
        Application.Quit();
    }
		
	// downloads model from internet if needed, then hands it over to the gallery
	private IEnumerator OnModelClick(CModelBundle bundle) {
		Debug.LogError ("REPORTING MODEL TRACK...");
		// Tracking is started, not awaited, so it runs alongside the cache check and the download.
		StartCoroutine(reportModelTrack(bundle.mModelId));

		// url md5, check if exists
		string urlmd5 = CTools.MD5 (bundle.mUrl);
		// The cache folder name is the MD5 of the model url, so the same url always maps to the
		// same folder.
		string cachedDir = BASEPATH + "/" + urlmd5;
		Debug.LogError ("CacheDir: " + cachedDir);
		bool needDownload = true;

		if (System.IO.Directory.Exists (cachedDir)) {
			string[] filearray = System.IO.Directory.GetFiles (cachedDir);
			bool tubexists = false;
			bool abexists = false;
			bool resexists = false;
			foreach (var entry in filearray) {
				string ext = System.IO.Path.GetExtension(entry);
				Debug.LogError("EXTENSION: " + ext);
				if (ext == ".tub") tubexists = true;
				if (ext == ".unity3d") abexists = true;
				if (ext == ".json") resexists = true;
			}
			// The cache counts as complete only when at least one .tub, one .unity3d and one .json
			// file are present; for example, .tub and .unity3d without .json forces a new
			// download.
			needDownload = !(tubexists && abexists && resexists);
		}

        HideModelsPanel();

		Debug.LogError("NEED DOWNLOAD: " + needDownload);
		// Reset here so a cached model, which skips the download, is treated as not cancelled.
		_downloadCancelled = false;
		if (needDownload) {
			// Cancel is wired only for the length of the download and removed afterwards.
			MsgBoxController.OnClicked_Cancel += HandleOnClicked_Cancel;
			MsgBoxController.Instance.DisplayMessageBox("Downloading model...", 0.0f, dynamicProgress:true);
			yield return new WaitForSeconds(1.0f);
			// Waits until the download and unzip finish or are cancelled before deciding where to
			// go.
			yield return StartCoroutine(DownloadAndUnzip(bundle.mUrl, cachedDir)); // wait for download&unzip
			Debug.LogError("RETURNED FROM DownloadAndUnzip()...");
			MsgBoxController.OnClicked_Cancel -= HandleOnClicked_Cancel;
			MsgBoxController.Instance.CloseMessageBox();
		}

		// GUIController receives the name, the animation flag and the folder path with a trailing
		// slash, then OnClicked_GalleryItem by SendMessage; after a cancel, the models panel
		// returns instead.
		if (!_downloadCancelled) {
			Debug.LogError ("Sending message OnClicked_GalleryItem (" + bundle.mModelName + ")");

			GUIController.Instance.ModelNameToLoad = bundle.mModelName;
			GUIController.Instance.IsAnimatedModel = bundle.mIsAnimated;
			GUIController.Instance.ContentDir = cachedDir + "/";
			GUIController.Instance.SendMessage ("OnClicked_GalleryItem", bundle.mModelName);
		}
		else {
			ShowModelsPanel();
		}
		yield return null;
	}

	/// <summary>
	/// Records the target, ensures the folder exists, starts the download, polls _downloadCompleted
	/// each second and unzips only when not cancelled.
	/// </summary>
	private IEnumerator DownloadAndUnzip(string url, string exportLocation) {
		unzipLocation = exportLocation;

		if(!System.IO.Directory.Exists(exportLocation)) 
		{
			System.IO.Directory.CreateDirectory(exportLocation);
		}
		_downloadCompleted = false;
		_downloadCancelled = false;
		// When the start fails, DownloadZipfileEx has already set both flags, so the loop exits at
		// once and nothing is unzipped.
		zipfilepath = DownloadZipfileEx(url);
		while (!_downloadCompleted) {
			yield return new WaitForSeconds(1.0f);
		}

		if (!_downloadCancelled) {
			// Unzip
			ZipUtil.Unzip(zipfilepath, exportLocation);
		}
		yield return null;
	}

	// starts the asynchronous zip download, returns the local zip path; a start that fails counts as cancelled
	private string DownloadZipfileEx(string url) {
		string zippath = null;
		try {
			// The zip keeps the url's last path segment including its slash; for a url ending in
			// /model.zip the file is temporaryCachePath/model.zip.
			zippath = Application.temporaryCachePath + url.Substring(url.LastIndexOf("/"));
			Debug.LogError("zippath made: " + zippath);
			client = new System.Net.WebClient();
			// Handlers are attached before the async download starts.
			client.DownloadProgressChanged += HandleDownloadProgressChanged;
			client.DownloadFileCompleted += HandleDownloadFileCompleted;
			System.Uri urlToUse = new System.Uri(url);
			
			client.DownloadFileAsync(urlToUse, zippath);
		}
		catch (System.Exception e) {
			Debug.LogException(e);
			// A failed start disposes the client and reports the download as both completed and
			// cancelled.
			if (client != null) { client.Dispose(); client = null; }
			_downloadCancelled = true;
			_downloadCompleted = true;
		}

		return zippath;
	}

	private void HandleDownloadFileCompleted (object sender, System.ComponentModel.AsyncCompletedEventArgs e) {
		Debug.LogError("ZIP FILE DOWNLOAD COMPLETED!");
		Debug.LogError(string.Format("Cancelled: {0}, Error: {1}", e.Cancelled, e.Error));
		_updateProgress = false;
		// Either a cancel or an error counts as cancelled, so a failed download is never unzipped;
		// progress updates stop and the client is released before _downloadCompleted frees the
		// polling loop.
		_downloadCancelled = (e.Cancelled || e.Error != null);
		if (client != null) { client.Dispose(); client = null; }

		_downloadCompleted = true;
	}

	void HandleDownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
	{
		// Converts the percentage to a 0 to 1 value; 45 percent becomes 0.45.
		updatedProgressValue = (float)e.ProgressPercentage/100.0f;
		_updateProgress = true;
	}

	private void UpdateProgress()
	{
		// Called from Update while _updateProgress is set.
		MsgBoxController.Instance.SetProgressValue(updatedProgressValue);
	}

	/// <summary>
	/// With an asset bundle already loaded, closing returns to the panels canvas; otherwise it goes
	/// back to subjects.
	/// </summary>
	public void OnClick_Close_ModelsPanel() {
		if (GUIController.ProjectAssetBundle != null) {
			HideModelsPanel();
			CanvasManager.Instance.ShowPanelsCanvas();
		}
		else {
			OnClick_Back_ModelsPanel();
		}
	}

	public void OnClick_Gallery_Button () {
		// Does nothing until GUIController.ProjectAssetBundle is set.
		if (GUIController.ProjectAssetBundle != null) {
			HideSubjectsPanel();
			CanvasManager.Instance.ShowPanelsCanvas();
		}
	}

    public void OnClick_Back_ModelsPanel() {
        HideModelsPanel();
        // ShowSubjectsPanel runs 0.4 seconds later, called by name, leaving time for the hide
        // animation; renaming that method breaks this call.
        Invoke("ShowSubjectsPanel", 0.4f);
    }

	/// <summary>
	/// Reports the track of selected model (returns immediately if no internet connection found)
	/// </summary>
	/// <returns>The model track result .</returns>
	/// <param name="modelId">Model identifier.</param>
	private IEnumerator reportModelTrack(int modelId) {
		// os_type is 1 on Android, 0 on iPhone and -1 elsewhere.
		int os_type = -1;
		if (Application.platform == RuntimePlatform.Android) os_type = 1;
		else if (Application.platform == RuntimePlatform.IPhonePlayer) os_type = 0;

		// Without a connection the report is dropped, not retried.
		if (!CTools.IsInternetConnected()) {
			Debug.LogError ("No internet connection found. Aborting reportModelTrack!");
			yield break;
		}

		string url = "http://api.digiapp.example/digi/digi_activity.php";
		WWWForm form = new WWWForm ();
		form.AddField ("model_id", modelId);
		form.AddField ("digi_id", mDigiId);
		form.AddField ("os_type", os_type);
		WWW www = new WWW (url, form);
		yield return www;

		if (!string.IsNullOrEmpty (www.error)) {
			Debug.LogError ("WWW error while tracking model!\n" + www.error);
		}

		yield return null;
	}
	#endregion

	#region IN-APP PURCHASE

	public void PurchaseProduct(string productId, bool calledFromHome) {
		// Reports the attempt without waiting, remembers the caller, then attaches the finish
		// handler before Subscribe; the handler detaches itself on the first result.
		StartCoroutine(ReportPurchaseAttempt(productId));
		isCalledFromHome = calledFromHome;
		UM_InAppPurchaseManager.OnPurchaseFlowFinishedAction += OnPurchaseFlowFinishedAction;
		SA_Singleton<UM_InAppPurchaseManager>.instance.Subscribe(productId);
	}

	//event listeners
	private void OnBillingConnectFinishedAction (UM_BillingConnectionResult result) {
		// Detaches itself first, so the connect result is handled once; on success it only logs
		// the product list.
		UM_InAppPurchaseManager.OnBillingConnectFinishedAction -= OnBillingConnectFinishedAction;
		
		//removing the event linster
		if(result.isSuccess) {
			Debug.LogError("Connected");
			Debug.LogError("InAppProducts COUNT: " + SA_Singleton<UM_InAppPurchaseManager>.instance.InAppProducts.Count);
			foreach (UM_InAppProduct tpl in SA_Singleton<UM_InAppPurchaseManager>.instance.InAppProducts) {
				Debug.Log("Id: " + tpl.id);
		       	Debug.Log("IsConsumable: " + tpl.IsConsumable);
				Debug.Log("Title: " + tpl.Title);
				Debug.Log("Description: " + tpl.Description);
				Debug.Log("Price: " + tpl.ActualPrice);
				Debug.Log("IOSId: " + tpl.IOSId);
				Debug.Log("AndroidId: " + tpl.AndroidId);
				Debug.Log("WP8Id: " + tpl.WP8Id);
			}
		} else {
			Debug.LogError("Failed to connect");
		}
	}

	private void OnPurchaseFlowFinishedAction (UM_PurchaseResult result) {
		// Hides product info and detaches before handling the result; success sends the store data
		// to the server, and failure shows a message only when not started from home.
		CanvasManager.Instance.HideProductInfoCanvas();
		ProductInfoShown = false;
		UM_InAppPurchaseManager.OnPurchaseFlowFinishedAction -= OnPurchaseFlowFinishedAction;
		
		//removing the event linster
		if (result.isSuccess) {
			if (isCalledFromHome) CanvasManager.Instance.HideHomeCanvas();
			Debug.Log("Product " + result.product.id + " purchase Success");
			// v2: report access to server, then validate
			StartCoroutine(reportPurchaseToServer (result.ProductId, result.product.ActualPrice, result.product.CurrencyCode, result.TransactionId, System.DateTime.Now.ToString()));
		} else {
			Debug.Log("Product " + result.product.id + " purchase Failed");
			if (!isCalledFromHome) {
				MsgBoxController.Instance.DisplayMessageBox("Failed to purchase " + result.product.Description);
			}
		}
	}

	private void HandleOnClicked_OK () {
		// Runs once after the license message: it detaches itself, restores the right canvas,
		// unlocks interactivity and reruns StartGallery, so the purchased flag and labels are
		// fetched again.
		MsgBoxController.OnClicked_OK -= HandleOnClicked_OK;

		if (isCalledFromHome) {
			CanvasManager.Instance.HideHomeCanvas();
		} else {
			CanvasManager.Instance.HidePanelsCanvas();
			HideModelsPanel();
			ShowSubjectsPanel();
		}
		
		GUIController.InteractivityLocked = false;
		
		StartCoroutine (StartGallery ());
	}

	/// <summary>
	/// Reports the purchase to server.
	/// </summary>
	/// <returns>The purchase to server.</returns>
	/// <param name="productId">Product identifier.</param>
	/// <param name="amount">Amount.</param>
	/// <param name="currency">USD / EUR</param>
	/// <param name="order_id">Order identifier of the store transaction.</param>
	private IEnumerator reportPurchaseToServer(string productId, string amount, string currency, string order_id, string purchase_time) {
		Debug.Log (string.Format ("reportPurchaseToServer (): params: productId: {0}, amount={1}, currency: {2}, order_id={3}, purchase_time={4}", productId, amount, currency, order_id, purchase_time));
		
		string url = "http://api.digiapp.example/digi/digiapp_act_n.php";
		
		// Online, it posts the purchase, logs the reply, clears the retry data and shows the
		// success message, whose OK runs HandleOnClicked_OK.
		if (CTools.IsInternetConnected()) {
			WWWForm post = new WWWForm ();
			post.AddField ("activate", "yes");
			post.AddField ("digi_id", mDigiId);
			post.AddField ("product_type", productId);
			
			post.AddField ("amount", amount);
			post.AddField ("currency_code", currency);
			post.AddField ("order_id", order_id);
			post.AddField ("purchase_time", purchase_time);
			
			WWW www = new WWW (url, post);
			yield return www;
			
			Debug.LogError ("DIGIAPP_ACT_N RESPONSE: " + www.text);
			bakPurchaseData = null;
			MsgBoxController.OnClicked_OK += HandleOnClicked_OK;
			MsgBoxController.Instance.DisplayMessageBox ("The product was successfully licensed!");
        }
        else { // no internet connection, try again after sync/connectivity
            // Offline, it stores the arguments for RetryReportPurchase and offers Retry or Contact
            // Us.
            bakPurchaseData = new string[] { productId, amount, currency, order_id, purchase_time };
            MobileNativeDialog dlg = new MobileNativeDialog("Error", "Cannot connect to server to validate your purchase!\nCheck your internet connectivity and try again.", "Retry", "Contact Us");
            dlg.OnComplete += OnNativeDialogClosed;
        }
	}

    private void OnNativeDialogClosed (MNDialogResult result) {
        // YES and NO map to the Retry and Contact Us buttons; SendMessage calls those private
        // methods by name on this object.
        if (result == MNDialogResult.YES) SendMessage("RetryReportPurchase");
        else if (result == MNDialogResult.NO) SendMessage("OnContactUs");
	}

    private void RetryReportPurchase() {
		// Repeats the report with the stored arguments in the order they were saved; if still
		// offline, it stores them again and asks once more.
		StartCoroutine (reportPurchaseToServer (bakPurchaseData[0], bakPurchaseData[1], bakPurchaseData[2], bakPurchaseData[3], bakPurchaseData[4]));
	}

	private void OnContactUs() {
		// Opens the support page with mDigiId in the query.
		string url = "http://api.digiapp.example/digi/digi_prob.php?digi_id=" + mDigiId;
		Application.OpenURL (url);
	}
	#endregion
}

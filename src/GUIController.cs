using UnityEngine;

public class GUIController : MonoBehaviour {
	public static GUIController Instance;
	public static bool InteractivityLocked;
	public static bool FULL_ACCESS;
	public static AssetBundle ProjectAssetBundle;

	// set by CElabController before it opens a model
	[HideInInspector]
	public string ModelNameToLoad;
	[HideInInspector]
	public bool IsAnimatedModel;
	[HideInInspector]
	public string ContentDir;

	GUIController() {
		Instance = this;
	}

	// loads the model's bundle from its cache folder and shows it
	private void OnClicked_GalleryItem(string modelName) {
		if (ProjectAssetBundle != null) ProjectAssetBundle.Unload(false);
		ProjectAssetBundle = AssetBundle.LoadFromFile(ContentDir + modelName + ".unity3d");
		CanvasManager.Instance.ShowPanelsCanvas();
	}
}

using UnityEngine;

/// <summary>
/// Per-button model data filled by PopulateModelsUI; mIsOpen and mIsFree are set only before
/// purchase.
/// </summary>
public class CModelBundle : MonoBehaviour {
	public int mModelId;
	public string mModelName;
	public string mDescription;
	public string mUrl;
	public bool mIsAnimated;
	public bool mIsOpen; // true -> can be downloaded for free
	public bool mIsFree;
}

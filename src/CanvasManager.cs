/*
 * Holds the app's three canvases and shows or hides them by toggling their active flag; each
 * constructor stores the newest instance in Instance, so callers need no reference of their own.
 */
using UnityEngine;

public class CanvasManager : MonoBehaviour {
	public static CanvasManager Instance;

	// assignables from unity
	public GameObject HomeCanvas;
	public GameObject PanelsCanvas;
	public GameObject ProductInfoCanvas;

	CanvasManager() {
		Instance = this;
	}

	public void ShowHomeCanvas() {
		HomeCanvas.SetActive(true);
	}

	public void HideHomeCanvas() {
		HomeCanvas.SetActive(false);
	}

	public void ShowPanelsCanvas() {
		PanelsCanvas.SetActive(true);
	}

	public void HidePanelsCanvas() {
		PanelsCanvas.SetActive(false);
	}

	public void HideProductInfoCanvas() {
		ProductInfoCanvas.SetActive(false);
	}
}

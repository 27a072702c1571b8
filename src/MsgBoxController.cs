/*
 * Drives one message box made of a text, a progress slider and OK and Cancel buttons:
 * DisplayMessageBox picks which controls show, SetProgressValue moves the bar, and either button
 * closes the box and then raises its static event for whoever subscribed.
 */
using UnityEngine;
using UnityEngine.UI;

public class MsgBoxController : MonoBehaviour {
	public static MsgBoxController Instance;
	public static event System.Action OnClicked_OK;
	public static event System.Action OnClicked_Cancel;

	// assignables from unity
	public GameObject MessageBox;
	public Text MessageText;
	public Slider ProgressBar;
	public GameObject OKButton;
	public GameObject CancelButton;

	MsgBoxController() {
		Instance = this;
	}

	// shows OK, or the progress bar and Cancel when the progress is dynamic
	public void DisplayMessageBox(string msg, float progress = 0.0f, bool dynamicProgress = false) {
		MessageText.text = msg;
		ProgressBar.value = progress;
		ProgressBar.gameObject.SetActive(dynamicProgress);
		CancelButton.SetActive(dynamicProgress);
		OKButton.SetActive(!dynamicProgress);
		MessageBox.SetActive(true);
	}

	public void SetProgressValue(float value) {
		ProgressBar.value = value;
	}

	public void CloseMessageBox() {
		MessageBox.SetActive(false);
	}

	public void OnClick_OK() {
		// The box closes before the event fires, so a handler can open a new box without it being
		// closed again afterwards.
		CloseMessageBox();
		if (OnClicked_OK != null) OnClicked_OK();
	}

	public void OnClick_Cancel() {
		CloseMessageBox();
		if (OnClicked_Cancel != null) OnClicked_Cancel();
	}
}

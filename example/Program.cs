// The host's part, in place of the engine's scene and splash screen: builds the scene with the app's
// classes, wires its buttons, starts the UI and runs the player on standard input.
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class Program {
	/// <summary>
	/// Product id that the Buy full access button passes to PurchaseProduct; the purchase tests use
	/// it too.
	/// </summary>
	public const string FullAccessProduct = "elab_full_access";

	public static void Main() {
		// Start builds the scene and runs its first frame before Run reads commands; Run returns
		// at the end of input or on quit.
		Start();
		Player.Run(System.Console.In);
	}

	// builds the scene, runs the first frame and starts the UI, as a splash screen would
	public static CElabController Start() {
		GameObject elab = new GameObject("ELab");
		// One root object carries every controller; the shown ones set their static Instance in
		// the constructor, which AddComponent runs at once.
		CElabController ctrl = elab.AddComponent<CElabController>();
		CanvasManager canvases = elab.AddComponent<CanvasManager>();
		MsgBoxController msgBox = elab.AddComponent<MsgBoxController>();
		elab.AddComponent<GUIController>();
		elab.AddComponent<CLocation>();

		ctrl.MenuCanvas = Node("MenuCanvas", null);
		GameObject subjects = Node("SubjectsPanel", ctrl.MenuCanvas);
		ctrl.SubjectsPanelAnimator = subjects.AddComponent<Animator>();
		// Subjects start in the Show state and models in Hide; Screen prints each state in angle
		// brackets.
		ctrl.SubjectsPanelAnimator.Play("SubjectsPanelShow");
		ctrl.ScrollContent = Node("ScrollContent", subjects);
		AddButton("Back to model", subjects, ctrl.OnClick_Gallery_Button);
		GameObject models = Node("ModelsPanel", ctrl.MenuCanvas);
		ctrl.ModelsPanelAnimator = models.AddComponent<Animator>();
		ctrl.ModelsPanelAnimator.Play("ModelsPanelHide");
		ctrl.SelectedSubject = Node("SelectedSubject", models).AddComponent<Text>();
		GameObject scrollView = Node("ModelsScrollView", models);
		ctrl.ModelsScrollView = scrollView.AddComponent<ScrollRect>();
		ctrl.ModelScrollContent = Node("ModelScrollContent", scrollView);
		AddButton("Back", models, ctrl.OnClick_Back_ModelsPanel);
		AddButton("Close", models, ctrl.OnClick_Close_ModelsPanel);

		// These canvases, the message box and the prefab holder start inactive, so click cannot
		// find their buttons and show omits them until something activates them.
		canvases.HomeCanvas = Node("HomeCanvas", null, false);
		AddButton("Start", canvases.HomeCanvas, () => ctrl.StartCoroutine(ctrl.StartGallery()));
		AddButton("Buy full access", canvases.HomeCanvas, () => ctrl.PurchaseProduct(FullAccessProduct, true));
		canvases.PanelsCanvas = Node("PanelsCanvas", null, false);
		AddButton("Gallery", canvases.PanelsCanvas, () => { canvases.HidePanelsCanvas(); ctrl.ShowSubjectsPanel(); });
		canvases.ProductInfoCanvas = Node("ProductInfoCanvas", null, false);

		msgBox.MessageBox = Node("MessageBox", null, false);
		msgBox.MessageText = Node("Message", msgBox.MessageBox).AddComponent<Text>();
		msgBox.ProgressBar = Node("Progress", msgBox.MessageBox).AddComponent<Slider>();
		msgBox.OKButton = AddButton("OK", msgBox.MessageBox, msgBox.OnClick_OK);
		msgBox.CancelButton = AddButton("Cancel", msgBox.MessageBox, msgBox.OnClick_Cancel);

		// Clones copy the prefab's own activeSelf, true here, so they show once parented under an
		// active node even though this holder stays hidden.
		GameObject prefabs = Node("Prefabs", null, false);
		ctrl.SubjectPrefab = AddButton(string.Empty, prefabs, null);
		// AddButton names every node Button; the screen prints this one's copies as
		// SubjectButton(Clone).
		ctrl.SubjectPrefab.name = "SubjectButton";
		ctrl.SubjectPrefab.AddComponent<CSubjectBundle>();
		// Built by hand so the labels sit on TextTitle and TextDesc children; click also matches a
		// direct child's text, so a model is clicked by its title.
		ctrl.ModelPrefab = Node("ModelButton", prefabs);
		ctrl.ModelPrefab.AddComponent<CModelBundle>();
		ctrl.ModelPrefab.AddComponent<Button>();
		Node("TextTitle", ctrl.ModelPrefab).AddComponent<Text>();
		Node("TextDesc", ctrl.ModelPrefab).AddComponent<Text>();

		// The first frame calls Start on each behaviour of an active object, CLocation's included,
		// before StartUI.
		Player.Frame();
		ctrl.StartUI();
		return ctrl;
	}

	static GameObject Node(string name, GameObject parent, bool active = true) {
		GameObject node = new GameObject(name);
		node.transform.SetParent(parent?.transform, false);
		node.SetActive(active);
		return node;
	}

	static GameObject AddButton(string label, GameObject parent, UnityAction onClick) {
		// The label's Text sits on the button node itself, which is the text a click command
		// matches.
		GameObject button = Node("Button", parent);
		button.AddComponent<Text>().text = label;
		Button b = button.AddComponent<Button>();
		if (onClick != null) b.onClick.AddListener(onClick);
		return button;
	}
}

// Stand-in for the store and device plug-in (billing, the device's Google accounts, native popups):
// no store or phone is here. The store connects but takes no payment; only a test's own call makes it pay.
using System;
using System.Collections.Generic;
using UnityEngine;

public class SA_Singleton<T> : MonoBehaviour where T : MonoBehaviour {
	static T _instance;

	public static T instance {
		get {
			if (_instance == null) _instance = new GameObject(typeof(T).Name).AddComponent<T>();
			return _instance;
		}
	}
}

public class UM_BillingConnectionResult {
	public bool isSuccess;
}

public class UM_InAppProduct {
	public string id, Title, Description, ActualPrice, CurrencyCode, IOSId, AndroidId, WP8Id;
	public bool IsConsumable;
}

public class UM_PurchaseResult {
	public bool isSuccess;
	public UM_InAppProduct product;
	public string ProductId, TransactionId;
}

public class UM_InAppPurchaseManager : SA_Singleton<UM_InAppPurchaseManager> {
	public static event Action<UM_BillingConnectionResult> OnBillingConnectFinishedAction;
	public static event Action<UM_PurchaseResult> OnPurchaseFlowFinishedAction;
	// set by a test's own call only
	public static bool PaysForTest;

	// no products are configured
	public List<UM_InAppProduct> InAppProducts = new List<UM_InAppProduct>();

	public void Init() {
		OnBillingConnectFinishedAction?.Invoke(new UM_BillingConnectionResult { isSuccess = true });
	}

	public void Subscribe(string productId) {
		UM_PurchaseResult result = new UM_PurchaseResult {
			isSuccess = PaysForTest,
			product = new UM_InAppProduct { id = productId, Title = productId, Description = productId },
			ProductId = productId,
			TransactionId = PaysForTest ? Guid.NewGuid().ToString() : null,
		};
		OnPurchaseFlowFinishedAction?.Invoke(result);
	}
}

public class GooglePlayManager : SA_Singleton<GooglePlayManager> {
	public static event Action<List<string>> ActionAvailableDeviceAccountsLoaded;

	// the device's accounts: the comma-separated setting DEVICE_ACCOUNTS
	public void RetrieveDeviceGoogleAccounts() {
		string setting = Environment.GetEnvironmentVariable("DEVICE_ACCOUNTS") ?? string.Empty;
		ActionAvailableDeviceAccountsLoaded?.Invoke(new List<string>(setting.Split(',', StringSplitOptions.RemoveEmptyEntries)));
	}
}

// native popups print what the phone would show
public class MNP {
	public static void ShowPreloader(string title, string message) { Debug.Log("[preloader] " + message); }
	public static void HidePreloader() { }
}

public class MobileNativeMessage {
	public MobileNativeMessage(string title, string message) { Debug.Log("[" + title + "] " + message); }
}

public enum MNDialogResult { YES, NO }

public class MobileNativeDialog {
	// no one taps a phone here: a test answers the last dialog
	public static MobileNativeDialog Last;
	public event Action<MNDialogResult> OnComplete;

	public MobileNativeDialog(string title, string message, string yes, string no) {
		Debug.Log("[" + title + "] " + message + " [" + yes + "] [" + no + "]");
		Last = this;
	}

	public void Answer(MNDialogResult result) { OnComplete?.Invoke(result); }
}

using UnityEngine;

public class CTools {
	public static bool IsInternetConnected() {
		return Application.internetReachability != NetworkReachability.NotReachable;
	}

	// lowercase hex md5 of the string (names the model's cache folder)
	public static string MD5(string input) {
		byte[] hash = System.Security.Cryptography.MD5.HashData(System.Text.Encoding.UTF8.GetBytes(input));
		return System.Convert.ToHexStringLower(hash);
	}
}

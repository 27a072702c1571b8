/*
 * Starts location updates on its first frame and reports the latest latitude and longitude
 * reading.
 */
using UnityEngine;

public class CLocation : MonoBehaviour {
	public static CLocation Instance;

	CLocation() {
		Instance = this;
	}

	void Start () {
		Input.location.Start();
	}

	public float GetLatitude() {
		return Input.location.lastData.latitude;
	}

	public float GetLongitude() {
		return Input.location.lastData.longitude;
	}
}

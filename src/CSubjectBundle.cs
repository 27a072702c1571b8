/*
 * Holds the subject id and name that PopulateUI puts on each subject button.
 */
using UnityEngine;

public class CSubjectBundle : MonoBehaviour {
	public int mSubjectId;
	public string mSubjectName;
}

/*
 * Shows or hides a UI panel by sibling order: last draws on top, and index zero counts as closed.
 */
using UnityEngine;

public class Window : MonoBehaviour {
	public bool isOpen { get { return transform.GetSiblingIndex() != 0; } }

	void Awake() {
		transform.SetAsFirstSibling();
		// Zero offsets make the panel's edges match its anchors.
		GetComponent<RectTransform>().offsetMin = GetComponent<RectTransform>().offsetMax = new Vector2(0, 0);
	}

	void Update() {

	}

	public void Show() {
		transform.SetAsLastSibling();
	}

	public void Hide() {
		transform.SetAsFirstSibling();
	}
}

/*
 * Relays the selected index of a child dropdown, tagged with this control's property name and
 * GameObject, to listeners wired to onValueChanged.
 */
using UnityEngine;
using System;

public class PropDropdown : MonoBehaviour {

    [Serializable]
    public class OnValueChangedEvent : UnityEngine.Events.UnityEvent<string, int, GameObject> { }
    public OnValueChangedEvent onValueChanged;
    public string prop_name = string.Empty;

	// Use this for initialization
	void Start () {
	
	}
	
	// Update is called once per frame
	void Update () {
	
	}

    public void OnValueChanged()
    {
        // The first Dropdown found on this object or its children supplies the index.
        onValueChanged.Invoke(prop_name, GetComponentInChildren<UnityEngine.UI.Dropdown>().value, this.transform.gameObject);
    }
}

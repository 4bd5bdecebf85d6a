/*
 * Relays a dropdown selection like PropDropdown, but for controls containing several dropdowns,
 * where the last one found reports the index.
 */
using UnityEngine;
using System;

public class PropDropdownVar : MonoBehaviour {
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
        UnityEngine.UI.Dropdown[] dropdowns = GetComponentsInChildren<UnityEngine.UI.Dropdown>();
        // GetComponentsInChildren lists this object first, then its children depth-first, so with
        // three dropdowns the third one's value is sent.
        onValueChanged.Invoke(prop_name, dropdowns[dropdowns.Length - 1].value, this.transform.gameObject);
    }
}

using System.Collections;
using UnityEngine;

/// <summary>
/// Polls the generator's device information (firmware version) on the instrument
/// </summary>
public class Device : MonoBehaviour {
	private const float PollInterval = 5f;

	void Start() {
		StartCoroutine(Poll());
	}

	private IEnumerator Poll() {
		while (true) {
			Sequencer.GetDeviceInfo();
			yield return new WaitForSeconds(PollInterval);
		}
	}
}

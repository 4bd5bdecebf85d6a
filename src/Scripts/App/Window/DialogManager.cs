/*
 * Fills one reusable dialog and shows the Window on the same object: each public Show method sets
 * the labels, switches the detail, input and cancel controls on or off, and stores the OK and
 * cancel callbacks. Awake wires both buttons to Close, which clears the callbacks and hides the
 * Window before running the chosen one. A Show call on an open dialog replaces its text and
 * callbacks.
 */
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

// The one dialog of the application: messages, errors, confirmations and prompts.
// It sits on the dialog panel, which is a Window.
public class DialogManager : MonoBehaviour {
	/// <summary>
	/// Set by Awake, so it stays null until the dialog object has woken.
	/// </summary>
	public static DialogManager instance = null;

	[SerializeField] private Text lblTitle = null;
	[SerializeField] private Text lblMessage = null;
	[SerializeField] private Text lblDetail = null;
	[SerializeField] private InputField txtInput = null;
	[SerializeField] private Button btnOk = null;
	[SerializeField] private Button btnCancel = null;

	private UnityAction onOk;
	private UnityAction onCancel;

	public string InputFieldText { get { return txtInput.text; } }

	void Awake() {
		instance = this;
		btnOk.onClick.AddListener(OnOkClick);
		btnCancel.onClick.AddListener(OnCancelClick);
	}

	public void ShowMessage(Type caller, string message) {
		// The caller's type name is the title: typeof(FilesWindow) gives "FilesWindow".
		Show(caller.Name, message, null, false, false, null, null);
	}

	public void ShowError(string message, UnityAction onClose = null) {
		Show("Error", message, null, false, false, onClose, null);
	}

	public void ShowConfirmationDialog(string title, string message, string detail, UnityAction onConfirm) {
		Show(title, message, detail, false, true, onConfirm, null);
	}

	public void ShowPromptInputFieldDialog(string title, string message, UnityAction onConfirm, string defaultText, UnityAction onCancel) {
		txtInput.text = defaultText;
		Show(title, message, null, true, true, onConfirm, onCancel);
	}

	private void Show(string title, string message, string detail, bool input, bool cancel, UnityAction onOk, UnityAction onCancel) {
		lblTitle.text = title;
		lblMessage.text = message;
		lblDetail.text = detail;
		lblDetail.gameObject.SetActive(!string.IsNullOrEmpty(detail));
		txtInput.gameObject.SetActive(input);
		btnCancel.gameObject.SetActive(cancel);
		this.onOk = onOk;
		this.onCancel = onCancel;
		GetComponent<Window>().Show();
		// With a null detail, ShowError("x") logs "Dialog: Error: x".
		Debug.Log("Dialog: " + title + ": " + message + (string.IsNullOrEmpty(detail) ? string.Empty : " " + detail));
	}

	public void OnOkClick() {
		Close(onOk);
	}

	public void OnCancelClick() {
		Close(onCancel);
	}

	// Hide the dialog first: the callback may show the next one
	private void Close(UnityAction callback) {
		// Cleared before the callback runs, so a dialog that the callback shows keeps its own
		// callbacks.
		onOk = onCancel = null;
		GetComponent<Window>().Hide();
		if (callback != null)
			callback();
	}
}

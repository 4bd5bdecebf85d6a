using UnityEngine.Events;

// The application-wide state that decides whether the controls may be used
public static class InteractableListener
{
    // The sequence may not be changed
    public static bool ReadOnly { get; set; }

    // A sequence is being loaded
    public static bool Loading { get; set; }

    // Raised when the player's state changes, for the controls that depend on it
    public static UnityEvent RefreshPlayingListeners = new UnityEvent();
}

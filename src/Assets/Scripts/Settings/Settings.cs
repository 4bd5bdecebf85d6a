using Newtonsoft.Json;
using UnityEngine;

/// <summary>
/// One settings object per type. The host loads and persists it (PlayerPrefs, key = type name) and applies it
/// to the parts that use it; every client gets it through SETTINGS syncs (BeginSync on the sender, EndSync on each receiver).
/// </summary>
public abstract class Settings<T> where T : Settings<T>, new() {
	// Arrays are replaced, not appended to, when values are read in
	private static readonly JsonSerializerSettings ReadSettings = new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace };

	// The values last loaded or synced, as JSON
	private static string Synced;

	public static T instance = Read(new T(), Saved);

	// The persisted values, the factory ones when none were saved
	private static string Saved { get { return PlayerPrefs.GetString(typeof(T).Name, Factory); } }

	private static string Factory { get { return JsonConvert.SerializeObject(new T()); } }

	// Whether the values of the last BeginSync differed from the last loaded or synced ones
	public static bool ChangesInLastSync { get; private set; }

	private static T Read(T settings, string data) {
		JsonConvert.PopulateObject(data, settings, ReadSettings);
		Synced = JsonConvert.SerializeObject(settings);
		return settings;
	}

	// The part that uses these settings reads them
	protected virtual void Apply() {
	}

	public string BeginSync() {
		string data = JsonConvert.SerializeObject(this);
		ChangesInLastSync = data != Synced;
		return data;
	}

	public void EndSync(string data) {
		Read((T)this, data);
		if (NetworkInterface.isHost) {
			Apply();
			PlayerPrefs.SetString(typeof(T).Name, Synced);
			PlayerPrefs.Save();
		}
	}

	// Loads the persisted values (the factory ones when none were saved) and applies them
	public void InitializeServer() {
		Read((T)this, Saved);
		Apply();
	}

	// Shows the factory values until they are saved (synced)
	public void ResetToFactory() {
		JsonConvert.PopulateObject(Factory, this, ReadSettings);
	}
}

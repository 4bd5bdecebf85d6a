using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Networking;
using UnityEngine.UI;
using Newtonsoft.Json;

/// <summary>
/// Contains the UNET networking code to pass messages between the client and server
/// </summary>
public partial class NetworkInterface : NetworkBehaviour
{
	// A reference to the network interface instance on the client
	private static NetworkInterface ClientInstance;

	// A reference to the network interface instance on the server
	private static NetworkInterface HostInstance;

	// Is this instance the server
	[SyncVar]
	public bool IsHostInstance;

	// A prefab of the files window
	[SerializeField]
	private GameObject FilesWindowPrefab;

	/// <summary>
	/// Stores whether the current instance on this device is the host/server.
	/// </summary>
	public static bool isHost { get {
			// This is false until Initialize has set the client instance.
			return ClientInstance != null && ClientInstance.isServer;
		} }

	// An event that's called when SEQUENCE_NEW is received from a non-client source
	public static UnityEvent FileNewEvent = new UnityEvent();

	// An event that's called when SEQUENCE_GENERATE_REPORT is received from a non-client source
	public static UnityEvent GenerateReportEvent = new UnityEvent();

	// An event thats called when FILE_OPEN is received from a non-client source
	public static NetworkPacketEvent FileOpenedEvent = new NetworkPacketEvent();

	// An event that's called when SERVER_INFO is received from a non-client source
	public static NetworkPacketEvent ServerInfoEvent = new NetworkPacketEvent();

	// An event that's called when a SEQUENCE_SET_PROPERTY request is received from a non-client source
	public static NetworkPacketEvent SetPropertyRequestEvent = new NetworkPacketEvent();

	/// <summary>
	/// Stores whether the current instance's output is enabled. Cannot be set when not the host.
	/// </summary>
	public bool OutputEnabled { get {
			return outputEnabled;
		} private set {
			// One assignment updates both the synced field and the sequencer's flag. The getter
			// reads the synced field, so clients see the server's value.
			NetworkoutputEnabled = Sequencer.output_enable = value;
		} }

	// A stored string that represents the client instance ID for ignoring
	// command replies that originate from this client
	private string clientID;

	// Indicates whether this client has been started
	private bool clientStarted;

	// A queue containing the requests from clients in the order they were received
	private Queue<string> RequestsToProcess = new Queue<string>();

	// A queue containing the serialized responses to be broadcast to the clients
	private Queue<string> ResponsesToBroadcast = new Queue<string>();

	// The rest of the properties are syncvars sent from the server to each client.

	// The amplifier's playback cycle number
	[SyncVar(hook = "OnPlayingSegmentChanged")]
	public int PlayingSegmentIndex;

	// The amplifier's remaining playback time
	[SyncVar(hook = "OnTimeRecieved")]
	public string Time;

	// The amplifier status
	[SyncVar(hook = "OnAmpStatusChanged")]
	private Sequencer.AmpStatus AmpStatus;

	// The amplifier's remaining loop cycle counts
	[SyncVar(hook = "OnDisplayedLoopIterationsChanged")]
	public string DisplayedLoopIterations;

	[SyncVar(hook = "OnOutputEnabledChanged")]
	private bool outputEnabled;

	// The server directory separator character
	[SyncVar]
	private char ServerDirectorySeparator;

	// The root path for file requests
	[SyncVar]
	private string RootPath;

	// The currently loaded filepath on the server
	[SyncVar(hook = "LoadedFileHook")]
	private string LoadedFile = String.Empty;

	// A reference to a Text object for displaying the current filename over the window 
	private Text LoadedFileName;

	// Friendly names to perform server file operations
	private delegate void FileSystemOperation(string from, string to);
	private readonly Dictionary<NetworkPacket.MsgType, FileSystemOperation> FileSystemMethod =
		new Dictionary<NetworkPacket.MsgType, FileSystemOperation>()
		{
			{ NetworkPacket.MsgType.FILE_COPY_FILE,		File.Copy },
			{ NetworkPacket.MsgType.FILE_COPY_DIRECTORY,	FileRequest.DirectoryCopy },
			{ NetworkPacket.MsgType.FILE_MOVE_FILE,		File.Move },
			{ NetworkPacket.MsgType.FILE_MOVE_DIRECTORY,	Directory.Move }
		};

	// Stores whether a server broadcast is already in process
	private bool BroadcastInProcess;

	// A string builder to hold received packet fragments
	private StringBuilder ReceivedFragments = new StringBuilder();

	/// <summary>
	/// A method that is called on the client when this instance has started
	/// </summary>
	public override void OnStartClient()
	{
		base.OnStartClient();
		// Initialize does nothing until this flag is set and the object is the local player.
		clientStarted = true;

		LoadedFileName = GlobalYAMLReferences.instance.LoadedFileName.GetComponent<Text>();

		// Send network settings from the server
		if (isServer)
		{
			// The server writes these synced values so that clients use the server's separator and
			// documents path when they browse files and show the loaded file name.
			NetworkServerDirectorySeparator = Path.DirectorySeparatorChar;
			NetworkRootPath = Environment.DocumentsPath;
		}
	}

	/// <summary>
	/// Performs once per scene startup setup code
	/// </summary>
	private void Initialize()
	{
		// On client object spawned in
		if (clientStarted && isLocalPlayer)
		{
			ClientInstance = this;
			// A new ID is made on each connection. CLIENT_REFRESH compares against it to tell the
			// host's own requests apart from other clients' requests.
			clientID = Guid.NewGuid().ToString();

			// Make a request for version info every time a client is connected to the server
			SystemRequest.SystemGetServerInfo();

			// On client object spawned in on the "host"
			if (Environment.RunningOn3110 && isHost)
			{
				// When the serial port listener is ready, start the loop coroutine
				Serial.CallAfterPortAttached(() => { StartCoroutine(Sequencer.PlayerCoroutine()); });

				// Start the device polling coroutine
				gameObject.AddComponent<Device>();

				// Start the remote control (application focus) heartbeats
				RemoteControl.StartServer();

				// Listen for amplfier status codes and store them
				Sequencer.AmpStatusChanged += ampStatus =>
				{
					// Writing the synced value runs OnAmpStatusChanged on every client.
					NetworkAmpStatus = ampStatus;
					LabVIEWData.Instance.AmpStatus = ampStatus.Byte;
				};

				// Set the host name to the selected name
				NBNSQueryResponder.SetName(Settings<NetworkSettings>.instance.hostname);
			}

			// When the client or host is active, start the displays
			// The server's client instance will listen for messages from network clients
			PlaybackStatus.instance.Initialize();
			ChartContent.instance.Initialize();
			SegmentPillContainer.instance.Initialize();
			SettingsWindow.instance.Initialize();
			TestReportWindow.Instance.Initialize();

			// Add a files window instance to the main canvas
			GameObject o = Instantiate(FilesWindowPrefab);
			o.transform.SetParent(GlobalYAMLReferences.instance.Canvas.transform);			
			o.transform.localPosition = Vector3.zero;
			o.GetComponent<RectTransform>().sizeDelta = Vector2.zero;
			// The separator and root path come from the values the server synced.
			o.GetComponent<FilesWindow>().Initialize(ClientInstance.ServerDirectorySeparator, ClientInstance.RootPath);

			// Hide the files window after opening it
			o.GetComponent<Window>().Hide();
		}

		if (isLocalPlayer && isHost)
		{
			NetworkIsHostInstance = true;
			HostInstance = this;
		} else
		{
			// If the host instance is not this object, the instance flagged as host is found by
			// search. When several are flagged, the last one found wins.
			NetworkInterface[] clients = FindObjectsOfType<NetworkInterface>();
			foreach (NetworkInterface client in clients)
			{
				if (client.IsHostInstance)
				{
					HostInstance = client;
				}
			}
		}

		// Update the loaded file on server data pull in
		LoadedFileHook(HostInstance.LoadedFile);

    }

	public void OnApplicationPause(bool pauseStatus)
	{
		// Only on this platform do pause and resume stop and restart the remote control
		// heartbeats.
		if (Environment.RunningOn3110)
		{
			if (pauseStatus)
				RemoteControl.StopServer();
			else
				RemoteControl.StartServer();
		}
	}

	/// <summary>
	/// Update code that syncs the host to the client and processes message 
	/// </summary>
	private void Update()
	{
		// Check whether to initialize
		if (ClientInstance == null)
			Initialize();

		// Update the playback cycle on value change
		if (Environment.RunningOn3110 && Sequencer.PlayingRootIndex != PlayingSegmentIndex)
			NetworkPlayingSegmentIndex = Sequencer.PlayingRootIndex;

		// Update the loop iterations on value change
		if (Environment.RunningOn3110 && PlaybackStatus.instance.InProcess)
			NetworkDisplayedLoopIterations = LoopMonitorWindow.FormatLoopIterations();

		// If requests are queued, send it
		if (RequestsToProcess.Count > 0)
			ProcessRequest(RequestsToProcess.Dequeue());

		// If responses are queued and no broadcasts are in process, then send it.
		if (!BroadcastInProcess && ResponsesToBroadcast.Count > 0)
			StartCoroutine(BroadcastToClients(ResponsesToBroadcast.Dequeue()));
	}

	/// <summary>
	/// Transmits the playback time the remote client
	/// </summary>
	/// <returns></returns>
	private IEnumerator TransmitTime()
	{

		// Only transmit while playing
		if (Sequencer.state != Sequencer.State.ANALYZING && Sequencer.state != Sequencer.State.PLAYING)
			yield break;

		// The timer keeps sending while the state stays the same and stops on the first change.
		// For example, going from PLAYING to ANALYZING ends this loop.
		Sequencer.State initialState = Sequencer.state;
		while (Sequencer.state == initialState)
		{
			// Format the time, one transmission per second
			if (Sequencer.TotalDuration == 0)
				NetworkTime = PlaybackStatus.FormatElapsedTime(Sequencer.GetElapsedTime());
			else
				NetworkTime = PlaybackStatus.FormatRemainingTime(Sequencer.GetRemainingTime(), Sequencer.TotalDuration);

			yield return new WaitForSeconds(1.0f);
		}
	}

	/// <summary>
	/// Updates the currently loaded file if the server's file info changes
	/// </summary>
	/// <param name="filename">The full file name of the loaded file</param>
	private void LoadedFileHook(string filename)
	{
		// Remove all but the filename from the filepath
		String[] parts = filename.Split(new[] { HostInstance.ServerDirectorySeparator });
		// Only the last path segment is kept, with ".swg" removed. For example, "/docs/a/test.swg"
		// with separator '/' becomes "test".
		FilesWindow.LoadedFileName = parts[parts.Length - 1].Replace(".swg", String.Empty);

		// Toggle the loaded filename text box for client and host
		if (ClientInstance == null || filename.Equals(String.Empty))
		{
			LoadedFileName.enabled = false;
			LabVIEWData.Instance.Sequence = string.Empty;
		}
		else
		{
			LoadedFileName.enabled = true;
			// The shown name is the path with the root path and ".swg" removed. For example, root
			// "/docs/" and "/docs/a/test.swg" give "a/test".
			LoadedFileName.text = LabVIEWData.Instance.Sequence = filename.Replace(ClientInstance.RootPath, String.Empty).Replace(".swg", String.Empty);
		}
	}

	/// <summary>
	/// Updates the current playing segment
	/// </summary>
	/// <param name="playingSegmentIndex"></param>
	private void OnPlayingSegmentChanged(int playingSegmentIndex)
	{
		// Update the sequence progress indicator
		PlaybackStatus.instance.UpdateProgressIndication(playingSegmentIndex);
		LabVIEWData.Instance.PlayingSegment = PlaybackStatus.instance.DisplayedStatus;
	}

	/// <summary>
	/// Displays the remaining time
	/// </summary>
	/// <param name="time"></param>
	private void OnTimeRecieved(string time)
	{
		// Display the time
		PlaybackStatus.instance.DisplayTime(time);
	}

	/// <summary>
	/// Syncs the amplifier status
	/// </summary>
	/// <param name="ampStatus"></param>
	private void OnAmpStatusChanged(Sequencer.AmpStatus ampStatus)
	{
		// Since the state is sent as a byte to LabVIEW, there's no need to handle them here

		// Start the amp status dialog
		if (ampStatus.HasState(Sequencer.AmpStatus.States.Interlock))
			ShowAmpStatusDialog("StandBy");

		// Each flag is checked separately, so a status with several flags set opens one dialog for
		// each flag.
		if (ampStatus.HasState(Sequencer.AmpStatus.States.Fault))
			ShowAmpStatusDialog("Fault");

		if (ampStatus.HasState(Sequencer.AmpStatus.States.Overload))
			ShowAmpStatusDialog("OverLoad");

		if (ampStatus.HasState(Sequencer.AmpStatus.States.Overtemp))
			ShowAmpStatusDialog("OverTemp");

		if (ampStatus.HasState(Sequencer.AmpStatus.States.Overvoltage))
			ShowAmpStatusDialog("OverVoltage");
	}

	/// <summary>
	/// Displays the amp status dialog for the specified state
	/// </summary>
	/// <param name="state">The state of the error to display</param>
	private void ShowAmpStatusDialog(string state)
	{
		DialogManager.instance.ShowError("The connected amplifier is in the the " + state + " state.", null);
	}

	/// <summary>
	/// Displays the current num of the number of loop cycles
	/// </summary>
	/// <param name="loopCounts"></param>
	private void OnDisplayedLoopIterationsChanged(string loopCounts)
	{
		LoopMonitorWindow.SetLoopIterationsText(loopCounts);
	}

	/// <summary>
	/// Updates the output enabled variable when it changes on the client
	/// </summary>
	/// <param name="outputEnabled"></param>
	private void OnOutputEnabledChanged(bool outputEnabled)
	{
		// Update the button UI
		PlaybackControls.instance.UpdateOutputEnabledButton(outputEnabled);
	}
  
	/// <summary>
	/// A method used to send a request from the client to the server using UNET
	/// </summary>
	/// <param name="type">The message type to encapsulate for processing on the server</param>
	/// <param name="data">An optional data payload to go with the message</param>
	public static void SendRequest(NetworkPacket.MsgType type, object data = null)
	{
		// This requires the client instance to exist. It throws NullReferenceException if called
		// before Initialize has run.
		NetworkPacket packet = new NetworkPacket(type, ClientInstance.clientID, data);
		string serializedPacket = packet.serialize();
		ClientInstance.CallCmdSendRequest(serializedPacket);
	}

	/// <summary>
	/// The command method called when a request is received on the server
	/// </summary>
	/// <param name="request"></param>
	[Command(channel = 0)]
	private void CmdSendRequest(string request)
	{
		// Report unusually large requests
		if (request.Length >= 200000)
			Debug.Log("Request Length: " + request.Length);

		// Requests go into the queue of the local client instance, not this object's own queue, so
		// requests from every connected client are held in one queue. Update takes one request
		// from it per frame.
		ClientInstance.RequestsToProcess.Enqueue(request);
	}

	/// <summary>
	/// Takes a command from clients and processes it before broadcasting a reponse
	/// </summary>
	/// <param name="requestString">A packed message that contains a request</param>
	[Server]
	private void ProcessRequest(string requestString)
	{
		if (!NetworkServer.active)
		{
			Debug.LogWarning("[Server] function 'System.Void NetworkInterface::ProcessRequest(System.String)' called on client");
			return;
		}

		if (requestString == null)
			return;

		// Parse the request
		NetworkPacket request = NetworkPacket.deserialize(requestString);
		NetworkPacket response = new NetworkPacket(request);

		// Determine what action to take with the request
		switch (request.Type)
		{
			// SERVER_INFO:
			// Server responds with the version number
			case NetworkPacket.MsgType.SERVER_INFO:
			{
				response.Data = Environment.ApplicationVersion;
				break;
			}


			// FILE_LIST:
			// Server responds with the list of files	
			case NetworkPacket.MsgType.FILE_LIST:
			{
				// Send a file listing
				if (request.Data != null)
					response.Data = FileRequest.FileList(request.Data.ToString());
				break;
			}


			// FILE_NEW_FOLDER:
			// Create a new folder on the server	
			case NetworkPacket.MsgType.FILE_NEW_FOLDER:
			{
				// Specify a folder to create
				Directory.CreateDirectory(Path.Clean(request.Data.ToString()));
				break;
			}


			// FILE_OPEN:
			// Load a file on the server and return
			case NetworkPacket.MsgType.FILE_OPEN:
			{
				// Cancel if sequencer is loading, playing or paused
				if (PlaybackStatus.instance.SequencerState != Sequencer.State.IDLE)
					return;

				// Attempt to load the file. If the data is null, return with no response
				response.Data = FileRequest.LoadWaveFile(request.Data as string);
				// If the load returns null, there is no response and the loaded file stays
				// unchanged.
				if (response.Data == null)
					return;

				// Setting the synced path runs LoadedFileHook on every client.
				ClientInstance.NetworkLoadedFile = request.Data as string;
				break;
			}


			// FILE_SAVE_AS:
			// Save the server wfm to the specified file
			case NetworkPacket.MsgType.FILE_SAVE_AS:
			{
				// Save to the specified file
				string outFile = Path.Clean(request.Data.ToString());
				SWG_Wave.Wave waveToSave = ChartContent.instance.ToWave();
				waveToSave.reportingData = TestReportWindow.GetReportingData();
				FileRequest.ConvertPathsInWave(waveToSave, outFile, true).saveAsWaveFile(outFile);
				ClientInstance.NetworkLoadedFile = outFile;
				break;
			}


			// FILE_DELETE:
			// Deletes the supplied file or directory
			case NetworkPacket.MsgType.FILE_DELETE:
			{
                // Loop through the supplied list of files and directories to delete
                List<string> pathsToBeDeleted = JsonConvert.DeserializeObject<List<string>>(request.Data as string);
				foreach (string fileOrDirectory in pathsToBeDeleted)
				{
					// A cleaned path ending in the directory separator is treated as a directory
					// and deleted recursively. Any other path is deleted as a file.
					if (Path.Clean(fileOrDirectory).EndsWith(Path.DirectorySeparatorChar.ToString()))
					{
						// Delete a directory
						Directory.Delete(Path.Clean(fileOrDirectory), true);
					}
					else
					{
						// Delete a file
						File.Delete(Path.Clean(fileOrDirectory));
					}
				}
				break;
			}


			// FILE_MOVE_FILE:
			// FILE_MOVE_FOLDER
			// FILE_COPY_FILE:
			// FILE_COPY_FOLDER:
			// Generic bridge to move or copy file to file/folder to folder
			case NetworkPacket.MsgType.FILE_MOVE_DIRECTORY:
			case NetworkPacket.MsgType.FILE_MOVE_FILE:
			case NetworkPacket.MsgType.FILE_COPY_DIRECTORY:
			case NetworkPacket.MsgType.FILE_COPY_FILE:
			{
				// Parse the source, destination
				string[] doubleData = JsonConvert.DeserializeObject<string[]>(request.Data as string);
				// The payload must be a JSON array with at least two strings: the source first,
				// then the destination.
				string fromPath = doubleData[0];
				string toPath = doubleData[1];
				// If either path lies outside the files folders, the request is dropped and no
				// response is broadcast.
				if (!FileRequest.InFilesFolders(fromPath) || !FileRequest.InFilesFolders(toPath))
					return;
				
				// Send the appropriate type of copy or move
				FileSystemMethod[request.Type].Invoke(fromPath, toPath);
				break;
			}

			// SEQUENCE_NEW:
			// Creates a new swg
			case NetworkPacket.MsgType.SEQUENCE_NEW:
			{
				// Cancel if sequencer is loading, playing or paused
				if (PlaybackStatus.instance.SequencerState != Sequencer.State.IDLE)
					return;

				ClientInstance.NetworkLoadedFile = String.Empty;
				break;
			}


			// FILE_UNMOUNT:
			// Attempt to unmount the external directories
			case NetworkPacket.MsgType.FILE_UNMOUNT:
			{
				Kiosk.StartUnmount();
				break;
			}
			

			// FILE_MOUNT_NETWORK:
			// Attempt to mount a network path to external directories
			case NetworkPacket.MsgType.FILE_MOUNT_NETWORK:
			{
				FileRequest.MountNetworkArguments msgData = JsonConvert.DeserializeObject<FileRequest.MountNetworkArguments>(request.Data as string);
				Kiosk.StartMount(msgData.NetworkPath, msgData.Username, msgData.Password);
				break;
			}
			

			// CLIENT_REFRESH:
			// Send the updated chart sync
			case NetworkPacket.MsgType.CLIENT_REFRESH:
			{
				// Don't update the stimulus from the host itself
				if (request.ClientID != clientID)
				{
					// Sync the segments
					response.Data = ChartContent.instance.GetChartSync();

					// Sync the player state and controls
					PlayerRequest.PlayerStateChange(Sequencer.state);

					// Sync the settings
					SystemRequest.SystemSyncSettings();

					// Send the current reporting values
					SequenceRequest.SequenceUpdateReportingData(null);
				}
				else // Set chart for host instance
				{
					response.Data = ChartContent.instance.GetChartSync();
				}
				break;
			}
		

			// SEQUENCE_ADD_SEGMENT:
			// SEQUENCE_INSERT_SEGMENTS:
			// SEQUENCE_DELETE_SEGMENTS:
			// SEQUENCE_MOVE_SEGMENTS:
			// Forward events to be handled by the host
			case NetworkPacket.MsgType.SEQUENCE_ADD_SEGMENT:
			case NetworkPacket.MsgType.SEQUENCE_INSERT_SEGMENTS:
			case NetworkPacket.MsgType.SEQUENCE_DELETE_SEGMENTS:
			case NetworkPacket.MsgType.SEQUENCE_MOVE_SEGMENTS:
				// No work is done on the server. The request falls through to the broadcast so
				// that clients apply the change.
				break;

			case NetworkPacket.MsgType.SEQUENCE_SET_PROPERTY:
				// Forward the event to the host client
				SetPropertyRequestEvent.Invoke(request);
				break;

			// SEQUENCE_GENERATE_REPORT
			case NetworkPacket.MsgType.SEQUENCE_GENERATE_REPORT:
			{
				// Generate a summary report for the play. Send the download path to the clients.
				response.Data = TestReportWindow.SaveReport();
				break;
			}

			// SEQUENCE_UPDATE_REPORTING_DATA
			case NetworkPacket.MsgType.SEQUENCE_UPDATE_REPORTING_DATA:
			{
				// The reporting data is filled in only when the request has no data. Otherwise the
				// response is broadcast as it was built from the request.
				if (request.Data == null)
				{
					// Store the updated values
					response.Data = TestReportWindow.GetReportingData();
				}
				break;
			}
			

			// PLAYER_STATE_CHANGE:
			// Pings used to sync the player state
			case NetworkPacket.MsgType.PLAYER_STATE_CHANGE:
			{
				// Each state change starts a new timer. The timer exits at once unless the
				// sequencer is analyzing or playing.
				StartCoroutine(TransmitTime());
				break;
			}
			

			// PLAYER_PLAY:
			// Start playback of the chart or resume a paused playback
			case NetworkPacket.MsgType.PLAYER_PLAY:
			{
				// A play request starts a new playback only from IDLE. In any other state it
				// resumes playback.
				if (Sequencer.state == Sequencer.State.IDLE)
					Sequencer.Play(ChartContent.instance.ToWave(), Settings<UserSettings>.instance.ComputeTotalDuration);
				else
					Sequencer.Resume(String.Empty);
				break;
			}

			// PLAYER_STOP:
			// Stop the playback
			case NetworkPacket.MsgType.PLAYER_STOP:
			{
				Sequencer.Stop();
				break;
			}

			// PLAYER_PAUSE:
			// Pause the playback at the configured voltage
			case NetworkPacket.MsgType.PLAYER_PAUSE:
			{
				Sequencer.Pause(Settings<UserSettings>.instance.PauseVoltage);
				break;
			}

			// PLAYER_OUTPUT_ENABLE:
			// Toggle the output
			case NetworkPacket.MsgType.PLAYER_OUTPUT_ENABLE:
			{
				// The output is toggled from the sequencer's current flag, not from the synced
				// copy.
				OutputEnabled = !Sequencer.output_enable;
				break;
			}

			// PLAYER_SYSTEM_CALIBRATION_TEST:
			// Apply the calibration settings and play or update the calibration test
			case NetworkPacket.MsgType.PLAYER_SYSTEM_CALIBRATION_TEST:
			{
				// The calibration settings are applied before the test is started or updated, so
				// the test runs with the new values.
				Settings<CalSettings>.instance.EndSync(request.Data as string);
				if (PlaybackStatus.instance.SequencerState == Sequencer.State.PLAYING_CAL_TEST)
					Sequencer.UpdatePlaying();
				else
					Sequencer.CalTest.Play();
				break;
			}

			// PLAYER_SEGMENT_CALIBRATION_TEST
			case NetworkPacket.MsgType.PLAYER_SEGMENT_CALIBRATION_TEST:
			{
				// Play or update the special calibration routine
				double[] data = JsonConvert.DeserializeObject<double[]>(request.Data as string);
				if (PlaybackStatus.instance.SequencerState == Sequencer.State.PLAYING_CAL_SPECIAL)
				{
					// Update the test
					Sequencer.CalTest.Update(data[5], data);
				} else
				{
					// Begin the requested segment calibration routine with needed parameters
					Sequencer.CalTest.Play(PropertiesPanel.instance.GetSegment((int)data[4]), data);
				}
				break;
			}

			// DEVICE_INFO:
			// Get the device information
			case NetworkPacket.MsgType.DEVICE_INFO:
			{
				response.Data = Sequencer.FirmwareVersion;
				break;
			}

			// SETTINGS
			case NetworkPacket.MsgType.SETTINGS:
			{
				if (request.Data == null)
				{
					// Send the updated settings objects
					SystemRequest.SystemSyncSettings();
				}
				break;
			}

			// Unhandled message types are dropped without a broadcast.
			default:
				// Early return with no broadcast
				return;
		}

		// Broadcast the response
		ResponsesToBroadcast.Enqueue(JsonConvert.SerializeObject(response));
	}

	[Server]
	private IEnumerator BroadcastToClients(string serializedPacket)
	{
		if (!NetworkServer.active)
		{
			Debug.LogWarning("[Server] function 'System.Collections.IEnumerator NetworkInterface::BroadcastToClients(System.String)' called on client");
			yield break;
		}

		// We can only send UDP messages up to 16kb, so for larger
		// messages, break them into fragments that send every fixed size
		int startIndex = 0, endIndex;
		// Responses are sent in fragments of 16383 characters. For example, a 40000-character
		// packet goes out as 0–16383, 16383–32766 and a final 7234-character remainder. A packet
		// of 16383 characters or fewer skips the loop and is sent as a single fragment, even when
		// it is empty.
		const int packetSize = 16383;

		// Update starts no other broadcast while this is true. The client appends every fragment
		// to one shared buffer, so two responses sent at once would mix their fragments.
		BroadcastInProcess = true;

		// This loop sends fragments in packetSize chunks until it
		// gets to the last fragment
		for (endIndex = packetSize; endIndex < serializedPacket.Length; endIndex += packetSize)
		{
			CallRpcSendFragmentToClient(serializedPacket.Substring(startIndex, packetSize));
			// Fragments are spaced 200 ms apart in unscaled time, so the 40000-character example
			// takes about 0.4 s before its last fragment and reassembly call.
			yield return new WaitForSecondsRealtime(0.200f);

			startIndex = endIndex;
		}

        CallRpcSendFragmentToClient(serializedPacket.Substring(startIndex));
        // This must follow the last fragment, because the client parses whatever the buffer holds
        // when this call arrives.
        CallRpcReassembleAndProcessResponse();
		BroadcastInProcess = false;
	}

	/// <summary>
	/// Reconstructs the complete message from fragments on the client
	/// </summary>
	/// <param name="fragment">The fragment pass pack</param>
	[ClientRpc(channel = 0)]
	private void RpcSendFragmentToClient(string fragment)
	{
		ReceivedFragments.Append(fragment);
	}
		

	/// <summary>
	/// Takes the recieved fragments and signals the client to process it
	/// </summary>
	[ClientRpc(channel = 0)]
	private void RpcReassembleAndProcessResponse()
	{
		ProcessResponse(ReceivedFragments.ToString());
		// The buffer is replaced after processing so the next response starts from an empty
		// buffer.
		ReceivedFragments = new StringBuilder();
	}
}

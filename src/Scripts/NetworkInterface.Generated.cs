using System.Collections.Generic;
using UnityEngine.Networking;
using Newtonsoft.Json.Linq;

/// <summary>
/// The UNET generated part of the network interface: the SyncVar setters, the command and
/// RPC senders (direct calls, as on the host) and the client's response dispatcher
/// </summary>
public partial class NetworkInterface
{
	// As UNET's generated setters do: on the host, the hook sees the new value before the SyncVar is set
	private void SetHooked<T>(T value, ref T field, uint dirtyBit, System.Action<T> hook)
	{
		if (NetworkServer.localClientActive && !syncVarHookGuard)
		{
			syncVarHookGuard = true;
			hook(value);
			syncVarHookGuard = false;
		}
		SetSyncVar(value, ref field, dirtyBit);
	}

	public bool NetworkIsHostInstance
	{
		get { return IsHostInstance; }
		set { SetSyncVar(value, ref IsHostInstance, 1u); }
	}

	public int NetworkPlayingSegmentIndex
	{
		get { return PlayingSegmentIndex; }
		set { SetHooked(value, ref PlayingSegmentIndex, 2u, OnPlayingSegmentChanged); }
	}

	public string NetworkTime
	{
		get { return Time; }
		set { SetHooked(value, ref Time, 4u, OnTimeRecieved); }
	}

	public Sequencer.AmpStatus NetworkAmpStatus
	{
		get { return AmpStatus; }
		set { SetHooked(value, ref AmpStatus, 8u, OnAmpStatusChanged); }
	}

	public string NetworkDisplayedLoopIterations
	{
		get { return DisplayedLoopIterations; }
		set { SetHooked(value, ref DisplayedLoopIterations, 16u, OnDisplayedLoopIterationsChanged); }
	}

	public bool NetworkoutputEnabled
	{
		get { return outputEnabled; }
		set { SetHooked(value, ref outputEnabled, 32u, OnOutputEnabledChanged); }
	}

	public char NetworkServerDirectorySeparator
	{
		get { return ServerDirectorySeparator; }
		set { SetSyncVar(value, ref ServerDirectorySeparator, 64u); }
	}

	public string NetworkRootPath
	{
		get { return RootPath; }
		set { SetSyncVar(value, ref RootPath, 128u); }
	}

	public string NetworkLoadedFile
	{
		get { return LoadedFile; }
		set { SetHooked(value, ref LoadedFile, 256u, LoadedFileHook); }
	}

	public void CallCmdSendRequest(string request)
	{
		CmdSendRequest(request);
	}

	public void CallRpcSendFragmentToClient(string fragment)
	{
		RpcSendFragmentToClient(fragment);
	}

	// As in UNET, where each RPC is a message of its own: a handler's exception is logged and goes no further
	public void CallRpcReassembleAndProcessResponse()
	{
		try
		{
			RpcReassembleAndProcessResponse();
		}
		catch (System.Exception e)
		{
			UnityEngine.Debug.LogException(e);
			ReceivedFragments = new System.Text.StringBuilder();
		}
	}

	/// <summary>
	/// Hands a response from the server to whatever waits for it on this client
	/// </summary>
	/// <param name="response">A packed message that contains a response</param>
	private void ProcessResponse(string response)
	{
		NetworkPacket packet = NetworkPacket.deserialize(response);
		if (packet == null)
			return;

		// Plain values arrive as JSON tokens
		if (packet.Data is JValue)
			packet.Data = ((JValue)packet.Data).Value;

		// Whether this client made the request (the RPCs run on this client's copy of the host's player object)
		bool ownRequest = packet.ClientID == ClientInstance.clientID;

		switch (packet.Type)
		{
			case NetworkPacket.MsgType.SERVER_INFO:
				ServerInfoEvent.Invoke(packet);
				break;

			case NetworkPacket.MsgType.FILE_LIST:
				if (ownRequest && packet.Data != null)
				{
					packet.Data = ((JToken)packet.Data).ToObject<FileRequest.Folder>();
					FilesWindow.instance.FileListEvent.Invoke(packet);
				}
				break;

			case NetworkPacket.MsgType.FILE_OPEN:
				packet.Data = ((JToken)packet.Data).ToObject<SWG_Wave.Wave>();
				FileOpenedEvent.Invoke(packet);
				break;

			case NetworkPacket.MsgType.FILE_UNMOUNT:
				FilesWindow.instance.FileUnmountEvent.Invoke();
				break;

			case NetworkPacket.MsgType.FILE_NEW_FOLDER:
			case NetworkPacket.MsgType.FILE_SAVE_AS:
			case NetworkPacket.MsgType.FILE_DELETE:
			case NetworkPacket.MsgType.FILE_MOVE_DIRECTORY:
			case NetworkPacket.MsgType.FILE_MOVE_FILE:
			case NetworkPacket.MsgType.FILE_COPY_DIRECTORY:
			case NetworkPacket.MsgType.FILE_COPY_FILE:
				FilesWindow.Reread();
				break;

			case NetworkPacket.MsgType.SEQUENCE_NEW:
				FileNewEvent.Invoke();
				break;

			case NetworkPacket.MsgType.SEQUENCE_GENERATE_REPORT:
				if (ownRequest && (bool)packet.Data)
					GenerateReportEvent.Invoke();
				break;

			case NetworkPacket.MsgType.SEQUENCE_UPDATE_REPORTING_DATA:
				if (packet.Data != null)
					TestReportWindow.SetReportingData(((JToken)packet.Data).ToObject<SWG_Wave.Wave.ReportingData>());
				break;

			case NetworkPacket.MsgType.PLAYER_STATE_CHANGE:
				PlaybackStatus.instance.PlayerStateChangeEvent.Invoke(packet);
				break;

			case NetworkPacket.MsgType.DEVICE_INFO:
				SettingsWindow.instance.DeviceInfoEvent.Invoke(packet);
				break;

			case NetworkPacket.MsgType.SETTINGS:
				if (packet.Data != null)
					SettingsWindow.instance.SettingsEvent.Invoke(packet);
				break;

			case NetworkPacket.MsgType.SEQUENCE_ADD_SEGMENT:
			{
				int[] data = ((JToken)packet.Data).ToObject<int[]>();
				ChartContent.instance.AddSegment(data[0], data[1]);
				break;
			}

			case NetworkPacket.MsgType.SEQUENCE_DELETE_SEGMENTS:
				ChartContent.instance.DeleteSegments(((JToken)packet.Data).ToObject<int[]>());
				break;

			case NetworkPacket.MsgType.SEQUENCE_MOVE_SEGMENTS:
			{
				// The requesting client has moved its chart already
				if (ownRequest)
					break;
				JArray data = (JArray)packet.Data;
				ChartContent.instance.MoveSegments(data[0].ToObject<List<int>>(), (int)data[1], true);
				break;
			}

			case NetworkPacket.MsgType.SEQUENCE_SET_PROPERTY:
				// The host has set it when the request came in
				if (!isServer)
					ChartContent.instance.SetProperty(packet);
				PropertiesPanel.instance.RefreshProperties();
				break;

			case NetworkPacket.MsgType.CLIENT_REFRESH:
				// Only the client that asked loads the chart
				if (ownRequest)
					ChartContent.instance.Sync(((JToken)packet.Data).ToObject<List<SWG_Wave.Segment>>());
				break;
		}
	}
}

using SWG_Wave;

public partial class SegmentPillContainer {
	// FILE_OPEN: rebuild the pills from the opened wave in the next Update
	void onFileLoaded(NetworkPacket packet) {
		wave = packet.Data as Wave;
		waveLoaded = true;
	}
}

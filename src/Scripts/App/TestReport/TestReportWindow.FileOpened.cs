using SWG_Wave;

partial class TestReportWindow {
	// FILE_OPEN: take the opened wave's reporting data, showing its notes if asked to
	void OnFileOpened(NetworkPacket packet) {
		Wave wave = packet.Data as Wave;
		SetReportingData(wave.reportingData ?? new Wave.ReportingData());
		if (ReportingData.showNotesOnOpen)
			DialogManager.instance.ShowMessage(GetType(), ReportingData.notes);
	}
}

namespace BravoTo.Module.PelvoNia.Models {
	/// <summary>
	/// Members take the default values 0 to 3 in this order, so inserting or reordering members
	/// changes any numeric value that has been stored or cast.
	/// </summary>
	public enum PbxConnectionMode {
		Teams,
		WebRtc,
		WebRtcDualChannel,
		WhatsApp,
		// Names used by the callers in Core for the same modes.
		StudioEngineer = WebRtcDualChannel,
		WebRtcClientMode = WhatsApp
	}
}

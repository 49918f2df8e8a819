namespace BravoTo.Module.PelvoNia.Models {
	/// <summary>
	/// Members take the default values 0 to 3 in this order, so inserting or reordering members
	/// changes any stored or cast numeric value.
	/// </summary>
	public enum LineAudioStatus {
		Disconnected,
		Hold,
		Pretalk,
		OnAir,
		// Names used by the callers in Core and WebHost for the same states.
		Idle = Disconnected,
		OnTest = Pretalk,
		Connected = OnAir,
		Onair = OnAir
	}
}

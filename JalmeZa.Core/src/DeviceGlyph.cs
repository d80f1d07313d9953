namespace JalmeZa.Core;

/// <summary>
/// What a device shows in the header band.
/// </summary>
public enum DeviceGlyph : int
{
	/// <summary>PDIs and anything new — keeps the product art.</summary>
	Generic = 0,
	/// <summary>
	/// Implicit numbering from Rpm = 1 means the order of members fixes each stored value.
	/// </summary>
	Rpm,
	Multin,
	Temperature,
	Voltage,
	Charger,
	Buffer,
	Alarm,
	Io,
}

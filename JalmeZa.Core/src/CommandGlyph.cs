namespace JalmeZa.Core;

/// <summary>
/// What a command means, for the toolbar. Together with <see cref="DeviceGlyph"/> this lets a
/// device show a proper icon for its commands.
/// </summary>
public enum CommandGlyph : int
{
	/// <summary>
	/// Later members take implicit values (SaveEeprom = 3 onward), so inserting a member renumbers
	/// the ones after it.
	/// </summary>
	None = 0,
	Read = 1,
	Send = 2,
	SaveEeprom,
	LoadEeprom,
	Defaults,
	Ack,
	Restart,
	Backup,
	Restore,
	ExitConfig,
	Counters,
}

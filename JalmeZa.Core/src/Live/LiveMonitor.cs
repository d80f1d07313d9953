/*
 * Defines enums for live monitoring: severity, trend kind and tile style.
 */
namespace JalmeZa.Core.Live;

public enum LiveSeverity { Off, Normal, Warning, Alarm }
public enum TrendKind { Analog, Digital, State }
public enum LiveTileStyle { Large, Medium, Compact }

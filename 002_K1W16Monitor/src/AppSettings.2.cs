namespace K1W16Monitor;

public enum TcpMode
{
    Server,
    Gateway,
}

public enum CsvFormat
{
    /// <summary>
    /// Formatting follows the current regional settings.
    /// </summary>
    Regional,

    Standard,
}

public enum ThemeMode
{
    System,
    Light,
    Dark,
}

public enum UpdateState
{
    NotInstalled,
    NoSource,
    Idle,
    Checking,
    UpToDate,
    Downloading,
    Ready,
    Error,
}

namespace JalmeZa.Core;

/// <summary>
/// A device configuration: the model and map version it belongs to and its parameters, as
/// FirmwareMapCatalog.CreateModel builds it and IConfigPersistenceService saves and loads it.
/// </summary>
public sealed class ConfigurationModel
{
    public string DeviceModel { get; set; } = "";
    public string Version { get; set; } = "";
    public List<Parameter> Parameters { get; set; } = new();
}

/// <summary>
/// One value of the configuration, held in a Modbus holding register of the device.
/// </summary>
public sealed class Parameter
{
    public string Category { get; set; } = "";
    public string Name { get; set; } = "";
    public ushort ModbusHoldingRegisterAddress { get; set; }
    /// <summary>One of the map's data type names, such as "ushort", "float" or "string".</summary>
    public string DataType { get; set; } = "";
    public bool IsReadOnly { get; set; }
    public object? Value { get; set; }
    /// <summary>Characters a "string" parameter may hold; null when the map gives no limit.</summary>
    public int? MaxLength { get; set; }
    public string? Description { get; set; }
}

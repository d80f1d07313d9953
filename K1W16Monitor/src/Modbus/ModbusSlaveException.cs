namespace K1W16Monitor.Modbus;

/// <summary>
/// The slave answered with a Modbus exception reply; Code is its exception code.
/// </summary>
public sealed class ModbusSlaveException : Exception
{
    public byte Code { get; }

    public ModbusSlaveException(byte code)
        : base($"Modbus exception code {code}")
    {
        Code = code;
    }
}

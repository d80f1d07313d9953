/*
 * Port contract for Modbus RTU: whole frames are written, and bytes are read with a per-call
 * timeout.
 */
namespace K1W16Monitor.Modbus;

public interface IRtuPort : IDisposable
{
    string Description { get; }

    int BaudRate { get; }

    void Open();

    bool IsOpen { get; }

    void DiscardInBuffer();

    void Write(byte[] frame);

    int Read(byte[] buffer, int offset, int count, int timeoutMs);
}

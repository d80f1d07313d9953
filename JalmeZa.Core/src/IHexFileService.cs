/*
 * Converts between hex text and device memory through caller-supplied block read and write
 * callbacks, with optional progress reporting while parsing.
 */
namespace JalmeZa.Core;

public interface IHexFileService
{
    Task<string> GenerateHexContentAsync(Func<int, Task<byte[]>> readDataBlockAsync, int totalBytes, int blockSize, int physicalStartAddress);
    Task ParseAndWriteHexContentAsync(string hexContent, Func<int, byte[], Task> writeDataBlockAsync, IProgress<int>? progress);
}

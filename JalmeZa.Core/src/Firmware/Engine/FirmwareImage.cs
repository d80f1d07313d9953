/*
 * Builds a read-only map from addresses to byte values and reports statistics for address ranges.
 * The constructor copies the given pairs into a sorted dictionary and rejects any address that
 * appears twice, so Bytes always lists addresses in ascending order. Summarize relies on that
 * order to find the lowest and highest address inside a range, and returns them in a
 * FirmwareRegionSummary.
 */
using System.Collections.ObjectModel;

namespace JalmeZa.Core.Firmware.Engine;

public sealed record FirmwareRegionSummary {
   public FirmwareRegionSummary(MemoryRegionKind Kind, int ByteCount, uint? FirstAddress, uint? LastAddress) {
      this.Kind = Kind;
      this.ByteCount = ByteCount;
      this.FirstAddress = FirstAddress;
      this.LastAddress = LastAddress;
   }

   public MemoryRegionKind Kind {
      get;
      init;
   }

   public int ByteCount {
      get;
      init;
   }

   public uint? FirstAddress {
      get;
      init;
   }

   public uint? LastAddress {
      get;
      init;
   }
}

/// <summary>
/// An immutable firmware image: an address-ordered byte map plus its source path
/// and SHA-256.
/// </summary>
public sealed class FirmwareImage {
   /// <summary>
   /// SortedDictionary keeps its keys ascending, which Summarize depends on.
   /// </summary>
   private readonly SortedDictionary<uint, byte> _bytes;

   public FirmwareImage(IEnumerable<KeyValuePair<uint, byte>> bytes, string sourcePath, string sha256) {
      _bytes = new SortedDictionary<uint, byte>();
      foreach (var pair in bytes) {
         // TryAdd returns false for an address already stored; for example, pairs (0x100, 1) then
         // (0x100, 2) throw on the second pair, so no image is created.
         if (!_bytes.TryAdd(pair.Key, pair.Value)) {
            throw new ArgumentException(Strings.Format("FirmwareDuplicateAddress", pair.Key), nameof(bytes));
         }
      }

      SourcePath = sourcePath;
      Sha256 = sha256;
      // ReadOnlyDictionary wraps _bytes instead of copying it, so callers cannot change the map
      // through Bytes.
      Bytes = new ReadOnlyDictionary<uint, byte>(_bytes);
   }

   public string SourcePath {
      get;
   }

   public string Sha256 {
      get;
   }

   public IReadOnlyDictionary<uint, byte> Bytes {
      get;
   }

   public int Count => _bytes.Count;

   public bool TryGetByte(uint address, out byte value) => _bytes.TryGetValue(address, out value);

   /// <summary>
   /// The byte at the address, or the erased value 0xFF when absent.
   /// </summary>
   public byte GetByteOrErased(uint address) => _bytes.TryGetValue(address, out var value) ? value : (byte) 0xFF;

   public FirmwareRegionSummary Summarize(MemoryRegionKind kind, AddressRange range) {
      // Scans every key in ascending order; ByteCount counts only addresses that are present, not
      // the span between them. For example, keys 0x10, 0x11 and 0x20 inside the range give a count
      // of 3, first 0x10 and last 0x20; when no key matches, the count is 0 and both addresses are
      // null.
      var addresses = _bytes.Keys.Where(range.Contains).ToArray();
      return addresses.Length > 0
         ? new FirmwareRegionSummary(kind, addresses.Length, addresses[0], addresses[^1])
         : new FirmwareRegionSummary(kind, 0, null, null);
   }
}

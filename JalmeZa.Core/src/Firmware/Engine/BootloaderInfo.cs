/*
 * Holds five 16-bit values describing a bootloader as an immutable record: version, device id,
 * largest packet size, and erase and write block sizes. Its init-only properties let a
 * with-expression produce a copy that differs in one value.
 */
namespace JalmeZa.Core.Firmware.Engine;

/// <summary>
/// Bootloader identification and negotiated parameters.
/// </summary>
public sealed record BootloaderInfo {
   public BootloaderInfo(ushort Version, ushort MaximumPacketSize, ushort DeviceId, ushort EraseBlockSize, ushort WriteBlockSize) {
      this.Version = Version;
      this.MaximumPacketSize = MaximumPacketSize;
      this.DeviceId = DeviceId;
      this.EraseBlockSize = EraseBlockSize;
      this.WriteBlockSize = WriteBlockSize;
   }

   public ushort Version {
      get;
      init;
   }

   public ushort MaximumPacketSize {
      get;
      init;
   }

   public ushort DeviceId {
      get;
      init;
   }

   public ushort EraseBlockSize {
      get;
      init;
   }

   public ushort WriteBlockSize {
      get;
      init;
   }
}

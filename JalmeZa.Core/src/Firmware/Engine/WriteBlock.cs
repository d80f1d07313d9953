namespace JalmeZa.Core.Firmware.Engine;

/// <summary>
/// One block of data to write at a contiguous address inside a memory region.
/// </summary>
public sealed record WriteBlock {
   /// <summary>
   /// Data is kept by reference, so changing the array afterwards changes the block.
   /// </summary>
   public WriteBlock(MemoryRegionKind Kind, uint Address, byte[] Data) {
      this.Kind = Kind;
      this.Address = Address;
      this.Data = Data;
   }

   public MemoryRegionKind Kind {
      get;
      init;
   }

   public uint Address {
      get;
      init;
   }

   public byte[] Data {
      get;
      init;
   }
}

/*
 * Immutable outcome of an operation: success and cancellation flags, start and finish times,
 * nullable bootloader details and the list of recorded errors.
 */
namespace JalmeZa.Core.Firmware.Engine;

/// <summary>
/// Outcome of a flash operation.
/// </summary>
public sealed record OperationResult {
   public OperationResult(bool Success, bool Cancelled, DateTimeOffset StartedAt, DateTimeOffset FinishedAt, BootloaderInfo? Device, IReadOnlyList<OperationError> Errors) {
      this.Success = Success;
      this.Cancelled = Cancelled;
      this.StartedAt = StartedAt;
      this.FinishedAt = FinishedAt;
      this.Device = Device;
      this.Errors = Errors;
   }

   public bool Success {
      get;
      init;
   }

   public bool Cancelled {
      get;
      init;
   }

   public DateTimeOffset StartedAt {
      get;
      init;
   }

   public DateTimeOffset FinishedAt {
      get;
      init;
   }

   public BootloaderInfo? Device {
      get;
      init;
   }

   public IReadOnlyList<OperationError> Errors {
      get;
      init;
   }

   /// <summary>
   /// Recomputed on every read from the two timestamps; negative if FinishedAt is earlier than
   /// StartedAt.
   /// </summary>
   public TimeSpan Duration => FinishedAt - StartedAt;
}

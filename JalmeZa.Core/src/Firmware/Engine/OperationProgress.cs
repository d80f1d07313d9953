/*
 * Immutable progress report holding a stage, a message and completed and total counts, from which
 * Percent is derived.
 */
namespace JalmeZa.Core.Firmware.Engine;

/// <summary>
/// A progress notification.
/// </summary>
public sealed record OperationProgress {
   public OperationProgress(OperationStage Stage, string Message, int Completed, int Total) {
      this.Stage = Stage;
      this.Message = Message;
      this.Completed = Completed;
      this.Total = Total;
   }

   public OperationStage Stage {
      get;
      init;
   }

   public string Message {
      get;
      init;
   }

   public int Completed {
      get;
      init;
   }

   public int Total {
      get;
      init;
   }

   /// <summary>
   /// Multiplies as long so that Completed * 100 cannot overflow int, then clamps to 0..100. For
   /// example, 3 of 8 gives 300 / 8 = 37, 10 of 8 clamps to 100, and a Total of zero or less gives
   /// 0 without dividing.
   /// </summary>
   public int Percent =>
      Total > 0 ? Math.Clamp((int) ((long) Completed * 100 / Total), 0, 100) : 0;
}

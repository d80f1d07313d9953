/*
 * Pairs an error code with a message and, optionally, the exception behind it; Exception is null
 * when only a code and message are passed.
 */
namespace JalmeZa.Core.Firmware.Engine;

/// <summary>
/// One recorded operation error.
/// </summary>
public sealed record OperationError {
   public OperationError(string Code, string Message, Exception? Exception = null) {
      this.Code = Code;
      this.Message = Message;
      this.Exception = Exception;
   }

   public string Code {
      get;
      init;
   }

   public string Message {
      get;
      init;
   }

   public Exception? Exception {
      get;
      init;
   }
}

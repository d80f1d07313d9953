/*
 * An IOException that carries the function code and exception code a Modbus device reported.
 */
using System;
using System.IO;

namespace JalmeZa.Core
{
    public class ModbusDeviceException : IOException
    {
        public byte FunctionCode { get; }
        public byte ExceptionCode { get; }

        public ModbusDeviceException(
            byte functionCode,
            byte exceptionCode,
            string message,
            Exception innerException = null)
            : base(message, innerException)
        {
            // Masking off the high bit, which Modbus sets in exception replies, turns 0x83 into
            // 0x03.
            FunctionCode = (byte)(functionCode & 0x7F);
            ExceptionCode = exceptionCode;
        }
    }
}

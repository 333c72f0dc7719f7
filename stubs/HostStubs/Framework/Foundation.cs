// Stand-in for the host framework's error codes and exception (namespaces AlgoFoundation, ViperExceptions).
// Not the host's code: the names are those the drivers use.
using System;

namespace AlgoFoundation
{
    public enum ErrorCodes
    {
        NonSpecific,
        OtherFail,
        BceCommandFailed,
        ClearStatusRegisterError,
        CompareError,
        DriverExecutionError,
        DriverMethodResourceNameInvalid,
        EraseDeviceError,
        EraseDeviceFail,
        EraseInvalidReturnCode,
        FailedVoltageTolerance,
        InitializationFailure,
        InputParameterOutsideOfRange,
        NoFlashFilesSelected,
        NoRegions,
        NoRegionsConfigured,
        OtpAlreadyProtectedError,
        ProgrammingError,
        ReadError,
        RegisterWriteFailed,
        VerifyIdFailed,
        VerifyRefRegFailed,
        VerifyRegister,
        WriteRegister,
        WriteRegisterFailed,
    }
}

namespace ViperExceptions
{
    using AlgoFoundation;

    public class ViperException : Exception
    {
        public ErrorCodes ErrorCode { get; }

        public ViperException(ErrorCodes code, string message) : base(message)
        {
            ErrorCode = code;
        }
    }
}

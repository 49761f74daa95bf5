/*
 * Turns a NanoMic_ReturnStatus into an exception object without throwing it, so the caller decides
 * whether and when to throw. Three overloads of GenerateFromStatus share one mapping. Each listed
 * error status gets its own exception type, HOST_NCP_SUCCESS gets null, and every other value
 * falls to NanoMicDefaultException. The overloads differ only in what they pass to the chosen
 * constructor: nothing, a message, or a message with an inner exception. The mapping is written
 * out three times, so a status added to one switch must be added to the other two or the overloads
 * will disagree.
 */
namespace ObroLin
{
    /// <summary>
    /// Holds no fields, so calls need no setup and can come in any order; it is a pure lookup from
    /// status to a new exception object.
    /// </summary>
    internal static class ExceptionsFactory
    {
        /// <summary>
        /// Uses each type's parameterless constructor, so Message is the framework's default text
        /// naming the type. Example: HOST_NCP_ERROR_STATUS_WRONG_LENGTH yields a
        /// NanoMicWrongLengthException with no custom message and a null InnerException.
        /// </summary>
        public static System.Exception GenerateFromStatus(NanoMIC.NanoMic_ReturnStatus status)
        {
            switch (status)
            {
                case NanoMIC.NanoMic_ReturnStatus.HOST_NCP_SUCCESS:
                    // Success is the one case that yields no exception. Callers must test for null
                    // before throwing, because throwing a null reference raises a
                    // NullReferenceException instead.
                    return null;
                case NanoMIC.NanoMic_ReturnStatus.HOST_NCP_ERROR_STATUS_COMMAND_TOO_LONG:
                    return new NanoMicCommandTooLongException();
                case NanoMIC.NanoMic_ReturnStatus.HOST_NCP_ERROR_STATUS_TIMEOUT:
                    // This is the only mapped type that also derives from System.TimeoutException,
                    // so a catch for TimeoutException will catch this status too.
                    return new NanoMicTimeoutException();
                case NanoMIC.NanoMic_ReturnStatus.HOST_NCP_ERROR_STATUS_RX_TX_BUSY:
                    return new NanoMicRX_TX_BusyException();
                case NanoMIC.NanoMic_ReturnStatus.HOST_NCP_ERROR_STATUS_ILLEGAL_ADDRESS:
                    return new NanoMicIllegalAddressException();
                case NanoMIC.NanoMic_ReturnStatus.HOST_NCP_ERROR_STATUS_WRONG_LENGTH:
                    return new NanoMicWrongLengthException();
                case NanoMIC.NanoMic_ReturnStatus.HOST_NCP_ERROR_STATUS_UNKNOWN_REQUEST:
                    return new NanoMicUnknownRequestException();
                case NanoMIC.NanoMic_ReturnStatus.HOST_NCP_ERROR_STATUS_TOO_MUCH_SAMPLES:
                    return new NanoMicTooMuchSamplesException();
                case NanoMIC.NanoMic_ReturnStatus.HOST_NCP_ERROR_STATUS_ILLEGAL_PARAMETER_VALUE:
                    return new NanoMicIllegalParameterValueException();
                case NanoMIC.NanoMic_ReturnStatus.HOST_NCP_ERROR_STATUS_NCP_IS_DISABLED:
                    return new NanoMicNCPIsDisabledException();
                case NanoMIC.NanoMic_ReturnStatus.HOST_NCP_ERROR_STATUS_TOO_MANY_PARAMETERS_TO_READ:
                    return new NanoMicTooManyParametersToReadException();
                case NanoMIC.NanoMic_ReturnStatus.HOST_NCP_ERROR_STATUS_CONTINUOUS_BUFFER_OVERFLOW:
                    return new NanoMicContinuousBufferOverflowException();
                case NanoMIC.NanoMic_ReturnStatus.HOST_NCP_ERROR_STATUS_JUMP_TO_BOOTLOADER_ERROR:
                    return new NanoMicJumpToBootloaderException();
                case NanoMIC.NanoMic_ReturnStatus.HOST_NCP_ERROR_STATUS_DURING_ANOTHER_HOST_CHANNEL_REQ:
                    return new NanoMICDuringAnotherHostChannelReq();
                case NanoMIC.NanoMic_ReturnStatus.HOST_NCP_ERROR_STATUS_SINGLE_SAMPLE_IS_NOT_ALLOWED:
                    return new NanoMICSingleSampleIsNotAllowed();
                // Reached by any value without its own case, including integers cast to the enum
                // that name no member. Such statuses still produce a NanoMicDefaultException
                // rather than null, so an unlisted status is never taken for success.
                default:
                    return new NanoMicDefaultException();
            }
        }

        /// <summary>
        /// Same mapping as the overload above, with message passed to each constructor. A null
        /// message gives the same default text as the parameterless form.
        /// </summary>
        public static System.Exception GenerateFromStatus(NanoMIC.NanoMic_ReturnStatus status, string message)
        {
            switch (status)
            {
                case NanoMIC.NanoMic_ReturnStatus.HOST_NCP_SUCCESS:
                    // Success still returns null, and the message is dropped.
                    return null;
                case NanoMIC.NanoMic_ReturnStatus.HOST_NCP_ERROR_STATUS_COMMAND_TOO_LONG:
                    return new NanoMicCommandTooLongException(message);
                case NanoMIC.NanoMic_ReturnStatus.HOST_NCP_ERROR_STATUS_TIMEOUT:
                    return new NanoMicTimeoutException(message);
                case NanoMIC.NanoMic_ReturnStatus.HOST_NCP_ERROR_STATUS_RX_TX_BUSY:
                    return new NanoMicRX_TX_BusyException(message);
                case NanoMIC.NanoMic_ReturnStatus.HOST_NCP_ERROR_STATUS_ILLEGAL_ADDRESS:
                    return new NanoMicIllegalAddressException(message);
                case NanoMIC.NanoMic_ReturnStatus.HOST_NCP_ERROR_STATUS_WRONG_LENGTH:
                    return new NanoMicWrongLengthException(message);
                case NanoMIC.NanoMic_ReturnStatus.HOST_NCP_ERROR_STATUS_UNKNOWN_REQUEST:
                    return new NanoMicUnknownRequestException(message);
                case NanoMIC.NanoMic_ReturnStatus.HOST_NCP_ERROR_STATUS_TOO_MUCH_SAMPLES:
                    return new NanoMicTooMuchSamplesException(message);
                case NanoMIC.NanoMic_ReturnStatus.HOST_NCP_ERROR_STATUS_ILLEGAL_PARAMETER_VALUE:
                    return new NanoMicIllegalParameterValueException(message);
                case NanoMIC.NanoMic_ReturnStatus.HOST_NCP_ERROR_STATUS_NCP_IS_DISABLED:
                    return new NanoMicNCPIsDisabledException(message);
                case NanoMIC.NanoMic_ReturnStatus.HOST_NCP_ERROR_STATUS_TOO_MANY_PARAMETERS_TO_READ:
                    return new NanoMicTooManyParametersToReadException(message);
                case NanoMIC.NanoMic_ReturnStatus.HOST_NCP_ERROR_STATUS_CONTINUOUS_BUFFER_OVERFLOW:
                    return new NanoMicContinuousBufferOverflowException(message);
                case NanoMIC.NanoMic_ReturnStatus.HOST_NCP_ERROR_STATUS_JUMP_TO_BOOTLOADER_ERROR:
                    return new NanoMicJumpToBootloaderException(message);
                case NanoMIC.NanoMic_ReturnStatus.HOST_NCP_ERROR_STATUS_DURING_ANOTHER_HOST_CHANNEL_REQ:
                    return new NanoMICDuringAnotherHostChannelReq(message);
                case NanoMIC.NanoMic_ReturnStatus.HOST_NCP_ERROR_STATUS_SINGLE_SAMPLE_IS_NOT_ALLOWED:
                    return new NanoMICSingleSampleIsNotAllowed(message);
                default:
                    // The status value itself is not stored in the exception, so for unlisted
                    // statuses the caller's message is the only place where it can be recorded.
                    return new NanoMicDefaultException(message);
            }
        }

        /// <summary>
        /// Same mapping again, passing both message and innerException so that the earlier failure
        /// stays reachable through InnerException. A null innerException simply leaves
        /// InnerException null.
        /// </summary>
        public static System.Exception GenerateFromStatus(NanoMIC.NanoMic_ReturnStatus status, string message, System.Exception innerException)
        {
            switch (status)
            {
                case NanoMIC.NanoMic_ReturnStatus.HOST_NCP_SUCCESS:
                    // Returns null even when innerException is non-null, so an inner exception
                    // passed with a success status is discarded.
                    return null;
                case NanoMIC.NanoMic_ReturnStatus.HOST_NCP_ERROR_STATUS_COMMAND_TOO_LONG:
                    return new NanoMicCommandTooLongException(message, innerException);
                case NanoMIC.NanoMic_ReturnStatus.HOST_NCP_ERROR_STATUS_TIMEOUT:
                    return new NanoMicTimeoutException(message, innerException);
                case NanoMIC.NanoMic_ReturnStatus.HOST_NCP_ERROR_STATUS_RX_TX_BUSY:
                    return new NanoMicRX_TX_BusyException(message, innerException);
                case NanoMIC.NanoMic_ReturnStatus.HOST_NCP_ERROR_STATUS_ILLEGAL_ADDRESS:
                    return new NanoMicIllegalAddressException(message, innerException);
                case NanoMIC.NanoMic_ReturnStatus.HOST_NCP_ERROR_STATUS_WRONG_LENGTH:
                    return new NanoMicWrongLengthException(message, innerException);
                case NanoMIC.NanoMic_ReturnStatus.HOST_NCP_ERROR_STATUS_UNKNOWN_REQUEST:
                    return new NanoMicUnknownRequestException(message, innerException);
                case NanoMIC.NanoMic_ReturnStatus.HOST_NCP_ERROR_STATUS_TOO_MUCH_SAMPLES:
                    return new NanoMicTooMuchSamplesException(message, innerException);
                case NanoMIC.NanoMic_ReturnStatus.HOST_NCP_ERROR_STATUS_ILLEGAL_PARAMETER_VALUE:
                    return new NanoMicIllegalParameterValueException(message, innerException);
                case NanoMIC.NanoMic_ReturnStatus.HOST_NCP_ERROR_STATUS_NCP_IS_DISABLED:
                    return new NanoMicNCPIsDisabledException(message, innerException);
                case NanoMIC.NanoMic_ReturnStatus.HOST_NCP_ERROR_STATUS_TOO_MANY_PARAMETERS_TO_READ:
                    return new NanoMicTooManyParametersToReadException(message, innerException);
                case NanoMIC.NanoMic_ReturnStatus.HOST_NCP_ERROR_STATUS_CONTINUOUS_BUFFER_OVERFLOW:
                    return new NanoMicContinuousBufferOverflowException(message, innerException);
                case NanoMIC.NanoMic_ReturnStatus.HOST_NCP_ERROR_STATUS_JUMP_TO_BOOTLOADER_ERROR:
                    return new NanoMicJumpToBootloaderException(message, innerException);
                case NanoMIC.NanoMic_ReturnStatus.HOST_NCP_ERROR_STATUS_DURING_ANOTHER_HOST_CHANNEL_REQ:
                    return new NanoMICDuringAnotherHostChannelReq(message, innerException);
                case NanoMIC.NanoMic_ReturnStatus.HOST_NCP_ERROR_STATUS_SINGLE_SAMPLE_IS_NOT_ALLOWED:
                    return new NanoMICSingleSampleIsNotAllowed(message, innerException);
                default:
                    return new NanoMicDefaultException(message, innerException);
            }

        }
    }
}

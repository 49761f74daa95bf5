/*
 * Declares the exception types returned by the status mapping in ExceptionsFactory, plus two that
 * it never returns: USBDisconnectedException and EncoderPartialReadException. Every class follows
 * one pattern of four constructors that pass their arguments straight to the base class and add no
 * fields or behaviour. Each type therefore carries only its name, message and optional inner
 * exception. All derive from System.Exception except NanoMicTimeoutException, which derives from
 * System.TimeoutException. Callers tell the failures apart by catching the concrete type, since no
 * status code or other data is kept on the object.
 */
using System;
using System.Runtime.Serialization;

namespace ObroLin
{
    /// <summary>
    /// Returned by ExceptionsFactory for HOST_NCP_ERROR_STATUS_COMMAND_TOO_LONG. The class holds no
    /// length or limit, so any detail must go in the message.
    /// </summary>
    public class NanoMicCommandTooLongException : Exception
    {
        /// <summary>
        /// Leaves Message to the framework's default text naming the type; the single-argument
        /// factory overload uses this form.
        /// </summary>
        public NanoMicCommandTooLongException()
        {
        }

        public NanoMicCommandTooLongException(string message) : base(message)
        {
        }

        /// <summary>
        /// The three-argument factory overload uses this form; innerException is kept as
        /// InnerException for the caller to inspect.
        /// </summary>
        public NanoMicCommandTooLongException(string message, Exception innerException) : base(message, innerException)
        {
        }

        /// <summary>
        /// Called by the serialization infrastructure to rebuild the exception from
        /// SerializationInfo; being protected, it is reachable only from that path and from derived
        /// classes. The base restores the message and inner exception, and the class has no fields
        /// of its own to restore.
        /// </summary>
        protected NanoMicCommandTooLongException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }

    /// <summary>
    /// Mapped from HOST_NCP_ERROR_STATUS_CONTINUOUS_BUFFER_OVERFLOW.
    /// </summary>
    public class NanoMicContinuousBufferOverflowException : Exception
    {
        public NanoMicContinuousBufferOverflowException()
        {
        }

        public NanoMicContinuousBufferOverflowException(string message) : base(message)
        {
        }

        public NanoMicContinuousBufferOverflowException(string message, Exception innerException) : base(message, innerException)
        {
        }

        protected NanoMicContinuousBufferOverflowException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }

    /// <summary>
    /// The fallback type, which ExceptionsFactory returns for any status without its own case.
    /// Catching it means the status was one the mapping does not list, and the status value itself
    /// is not kept.
    /// </summary>
    public class NanoMicDefaultException : Exception
    {
        public NanoMicDefaultException()
        {
        }

        public NanoMicDefaultException(string message) : base(message)
        {
        }

        public NanoMicDefaultException(string message, Exception innerException) : base(message, innerException)
        {
        }

        protected NanoMicDefaultException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }

    /// <summary>
    /// Named with NanoMIC in capitals and without the Exception suffix, like
    /// NanoMICSingleSampleIsNotAllowed, so catch clauses must use these names as written. Mapped
    /// from HOST_NCP_ERROR_STATUS_DURING_ANOTHER_HOST_CHANNEL_REQ.
    /// </summary>
    public class NanoMICDuringAnotherHostChannelReq : Exception
    {
        public NanoMICDuringAnotherHostChannelReq()
        {
        }

        public NanoMICDuringAnotherHostChannelReq(string message) : base(message)
        {
        }

        public NanoMICDuringAnotherHostChannelReq(string message, Exception innerException) : base(message, innerException)
        {
        }

        protected NanoMICDuringAnotherHostChannelReq(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }

    public class NanoMicIllegalAddressException : Exception
    {
        public NanoMicIllegalAddressException()
        {
        }

        public NanoMicIllegalAddressException(string message) : base(message)
        {
        }

        public NanoMicIllegalAddressException(string message, Exception innerException) : base(message, innerException)
        {
        }

        protected NanoMicIllegalAddressException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }

    public class NanoMicIllegalParameterValueException : Exception
    {
        public NanoMicIllegalParameterValueException()
        {
        }

        public NanoMicIllegalParameterValueException(string message) : base(message)
        {
        }

        public NanoMicIllegalParameterValueException(string message, Exception innerException) : base(message, innerException)
        {
        }

        protected NanoMicIllegalParameterValueException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }

    public class NanoMicJumpToBootloaderException : Exception
    {
        public NanoMicJumpToBootloaderException()
        {
        }

        public NanoMicJumpToBootloaderException(string message) : base(message)
        {
        }

        public NanoMicJumpToBootloaderException(string message, Exception innerException) : base(message, innerException)
        {
        }

        protected NanoMicJumpToBootloaderException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }

    public class NanoMicNCPIsDisabledException : Exception
    {
        public NanoMicNCPIsDisabledException()
        {
        }

        public NanoMicNCPIsDisabledException(string message) : base(message)
        {
        }

        public NanoMicNCPIsDisabledException(string message, Exception innerException) : base(message, innerException)
        {
        }

        protected NanoMicNCPIsDisabledException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }

    public class NanoMicRX_TX_BusyException : Exception
    {
        public NanoMicRX_TX_BusyException()
        {
        }

        public NanoMicRX_TX_BusyException(string message) : base(message)
        {
        }

        public NanoMicRX_TX_BusyException(string message, Exception innerException) : base(message, innerException)
        {
        }

        protected NanoMicRX_TX_BusyException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }

    public class NanoMICSingleSampleIsNotAllowed : Exception
    {
        public NanoMICSingleSampleIsNotAllowed()
        {
        }

        public NanoMICSingleSampleIsNotAllowed(string message) : base(message)
        {
        }

        public NanoMICSingleSampleIsNotAllowed(string message, Exception innerException) : base(message, innerException)
        {
        }

        protected NanoMICSingleSampleIsNotAllowed(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }

    /// <summary>
    /// Derives from TimeoutException rather than Exception, so a catch for TimeoutException, or for
    /// any of its bases, also catches timeouts reported through the status mapping. None of the
    /// other NanoMic types is caught that way.
    /// </summary>
    public class NanoMicTimeoutException : TimeoutException
    {
        public NanoMicTimeoutException()
        {
        }

        public NanoMicTimeoutException(string message) : base(message)
        {
        }

        public NanoMicTimeoutException(string message, Exception innerException) : base(message, innerException)
        {
        }

        /// <summary>
        /// The serialization constructor chains through TimeoutException, which in turn chains to
        /// Exception.
        /// </summary>
        protected NanoMicTimeoutException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }

    public class NanoMicTooManyParametersToReadException : Exception
    {
        public NanoMicTooManyParametersToReadException()
        {
        }

        public NanoMicTooManyParametersToReadException(string message) : base(message)
        {
        }

        public NanoMicTooManyParametersToReadException(string message, Exception innerException) : base(message, innerException)
        {
        }

        protected NanoMicTooManyParametersToReadException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }

    /// <summary>
    /// Mapped from HOST_NCP_ERROR_STATUS_TOO_MUCH_SAMPLES. It is kept separate from
    /// NanoMicTooManyParametersToReadException, which has its own status.
    /// </summary>
    public class NanoMicTooMuchSamplesException : Exception
    {
        public NanoMicTooMuchSamplesException()
        {
        }

        public NanoMicTooMuchSamplesException(string message) : base(message)
        {
        }

        public NanoMicTooMuchSamplesException(string message, Exception innerException) : base(message, innerException)
        {
        }

        protected NanoMicTooMuchSamplesException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }

    public class NanoMicUnknownRequestException : Exception
    {
        public NanoMicUnknownRequestException()
        {
        }

        public NanoMicUnknownRequestException(string message) : base(message)
        {
        }

        public NanoMicUnknownRequestException(string message, Exception innerException) : base(message, innerException)
        {
        }

        protected NanoMicUnknownRequestException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }

    public class NanoMicWrongLengthException : Exception
    {
        public NanoMicWrongLengthException()
        {
        }

        public NanoMicWrongLengthException(string message) : base(message)
        {
        }

        public NanoMicWrongLengthException(string message, Exception innerException) : base(message, innerException)
        {
        }

        protected NanoMicWrongLengthException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }

    /// <summary>
    /// ExceptionsFactory has no case that returns it, so it is built directly with one of these
    /// constructors wherever it is raised.
    /// </summary>
    public class USBDisconnectedException : Exception
    {
        public USBDisconnectedException()
        {
        }

        public USBDisconnectedException(string message) : base(message)
        {
        }

        public USBDisconnectedException(string message, Exception innerException) : base(message, innerException)
        {
        }

        protected USBDisconnectedException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }

    /// <summary>
    /// Raised when a reply stops before the length its header announced, or is shorter than a
    /// header.
    /// </summary>
    public class EncoderPartialReadException : Exception
    {
        /// <summary>
        /// The parameterless form gives only the default Message, so the announced and received
        /// lengths are not recorded unless a message carries them.
        /// </summary>
        public EncoderPartialReadException()
        {
        }

        public EncoderPartialReadException(string message) : base(message)
        {
        }

        /// <summary>
        /// Suits a read that failed with a lower-level exception: that exception is kept as
        /// InnerException while the type marks the reply as incomplete.
        /// </summary>
        public EncoderPartialReadException(string message, Exception innerException) : base(message, innerException)
        {
        }

        /// <summary>
        /// Uses the same serialization path as the other types; nothing beyond the base state is
        /// restored.
        /// </summary>
        protected EncoderPartialReadException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}

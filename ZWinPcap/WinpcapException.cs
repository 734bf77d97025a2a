using System;
using System.Runtime.Serialization;

namespace ZWinPcap
{
    ///\ingroup exceptions
    ///\page exceptionslist
    ///\section exception_winpcap WInPcap
    ///
    ///WinpcapException class.
    public class WinpcapException : ApplicationException
    {
        /// CONSTRUCTORS

        ///\brief Default empty constructor
        public WinpcapException()
        {
        }

        ///\brief Class consstructor
        ///\param message Message describing the exception
        ///
        /// Constructs the class based on the message
        public WinpcapException(string message)
            : base(message)
        {
        }

        ///\brief Class constructor
        ///\param message Message describing the exception
        ///\param innerException Encapsulated exception
        ///
        /// Constructs class based on the message and details of an exception
        public WinpcapException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        ///\brief Serialization constructor
        ///\param info Description of the exceptioon
        ///\param context Execution context.
        ///
        /// Allows the exception to be serialized
        public WinpcapException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }

    /// WInpcapNotFoundException class.
    public class WinpcapNotFoundException : WinpcapException
    {
        /// CONSTRUCTORS

        ///\brief Default empty constructor
        public WinpcapNotFoundException()
        {
        }

        ///\brief Class consstructor
        ///\param message Message describing the exception
        ///
        /// Constructs the class based on the message
        public WinpcapNotFoundException(string message)
            : base(message)
        {
        }

        ///\brief Class constructor
        ///\param message Message describing the exception
        ///\param innerException Encapsulated exception
        ///
        /// Constructs class based on the message and details of an exception
        public WinpcapNotFoundException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        ///\brief Serialization constructor
        ///\param info Description of the exceptioon
        ///\param context Execution context.
        ///
        /// Allows the exception to be serialized
        public WinpcapNotFoundException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}

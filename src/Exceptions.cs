using System;
using System.IO;
using System.Runtime.Serialization;

namespace Telneren.Meteo.SF15.HardLib
{
    /// <summary>
    /// Исключение возникающее в случае отсутствия ответа от устройства.
    /// </summary>
    [Serializable]
    public class RequestFiledException : IOException
    {
        /// <summary>
        /// Message comes from the library resources. Thrown whenever a command gets no valid reply,
        /// so callers see one type for timeouts and bad answers alike.
        /// </summary>
        public RequestFiledException()
            : base(Properties.Resources.RequestFiledException)
        {
        }

        public RequestFiledException(string message)
            : base(message)
        {
        }

        protected RequestFiledException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        public RequestFiledException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// Исключение возникающее в случае получение пакета с неправильной контрольной суммой от устройства.
    /// </summary>
    [Serializable]
    public class BadPacketException : Exception
    {
        /// <summary>
        /// Thrown for a reply whose terminator or checksum does not match, for an unparsable reply,
        /// and for bad argument sizes before sending.
        /// </summary>
        public BadPacketException()
            : base(Properties.Resources.BadPacketException)
        {
        }

        public BadPacketException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Serialization constructor; needed because the class is marked Serializable.
        /// </summary>
        protected BadPacketException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        public BadPacketException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }

    // The exception that is thrown when don't find the needed ports.
    /// <summary>
    /// Исключение возникающее, когда в системе нет нужных COM-портов.
    /// </summary>
    [Serializable]
    public class PortsNotFoundException : Exception
    {
        /// <summary>
        /// Uses the resource message. Nothing in this library throws it; it is meant for port
        /// discovery code.
        /// </summary>
        public PortsNotFoundException()
            : base(Properties.Resources.PortsNotFoundException)
        {
        }

        public PortsNotFoundException(string message)
            : base(message)
        {
        }

        protected PortsNotFoundException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        public PortsNotFoundException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}

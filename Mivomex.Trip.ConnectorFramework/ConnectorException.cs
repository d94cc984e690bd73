/*
 * Carries a ConnectorReturnCode together with the message and an optional inner exception, so a
 * caller that catches it can read the same integer code that ImportConnector's ThrowError also
 * records as its last error.
 */
using System;

namespace Mivomex.Trip.ConnectorFramework
{
    public class ConnectorException : Exception
    {
        private ConnectorReturnCode m_eCode;
        public ConnectorException(
            ConnectorReturnCode code, string message)
            : base(message)
        {
            m_eCode = code;
        }

        public ConnectorException(
            ConnectorReturnCode code, string message, Exception inner)
            : base(message, inner)
        {
            m_eCode = code;
        }

        public int Code
        {
            get { return (int)m_eCode; }
        }
    }
}

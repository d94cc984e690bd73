/*
 * Holds the log levels and return codes that ImportConnector casts to int for its callbacks, its
 * error state and ConnectorException.Code. Success is zero and every other code is nonzero;
 * SetConnectorProperty reports Unknown for exceptions it catches.
 */
namespace Mivomex.Trip.ConnectorFramework
{
    public enum ConnectorLogLevel
    {
        Error   = 2,
        Debug   = 5
    };

    public enum ConnectorReturnCode
    {
        Success                   =    0,
        InvalidArgument           = 3001,
        NotFound                  = 3002,
        InitializationError       = 3003,
        NotSupported              = 3006,
        Config                    = 3009,
        InvalidState              = 3020,
        Busy                      = 3021,
        Retrieve                  = 3022,
        Timeout                   = 3023,
        BrokenItem                = 3024,
        Unknown                   = 3999
    }
}

/*
 * Defines an abstract base for import connectors and the item model they produce. A connector
 * holds its last error code and text, a map of string settings, and optional logger and break
 * callbacks, each with its own userdata object. SetError is the one place that records error state
 * and forwards non-empty messages to the logger. ThrowError records the error and then raises a
 * ConnectorException. Items gather values, links, access entries and properties, and each kind has
 * its own rule for entries that share an id.
 */
using System;
using System.Linq;

namespace Mivomex.Trip.ConnectorFramework
{
    /// <summary>
    /// Level and code arrive as ints cast from ConnectorLogLevel and ConnectorReturnCode, as
    /// LogDebug and SetError do, and userdata is the object given to SetLogCallback.
    /// </summary>
    public delegate void LoggerCallbackDelegate(
        int loglevel, int errorcode,
        string msg, object userdata);

    /// <summary>
    /// A true result asks for a stop; the delegate is called only when IsBreakSignalled is read.
    /// </summary>
    public delegate bool CheckBreakDelegate(object userdata);

    public abstract class ImportConnector
    {
        /// <summary>
        /// Names use the default case-sensitive string comparer, and setting a name again
        /// overwrites its value.
        /// </summary>
        private System.Collections.Generic.Dictionary< string, string > m_properties
            = new System.Collections.Generic.Dictionary<string, string >();
        
        /// <summary>
        /// Until SetError first runs, the code is Success, which is the enum's zero value, and the
        /// text is empty.
        /// </summary>
        private ConnectorReturnCode m_eErrorCode;
        private    string            m_strErrorText = "";

        private LoggerCallbackDelegate  m_cbLogger;
        private object                  m_cbLoggerUserdata;
        private CheckBreakDelegate      m_cbBreak;
        private object                  m_cbBreakUserdata;
        
        protected ImportConnector() {}

        /// <summary>
        /// The base versions of both lifecycle methods only reset the error state to Success with
        /// an empty text, which nothing logs.
        /// </summary>
        public virtual int InitializeConnector()
        {
            SetError(ConnectorReturnCode.Success, "");
            return (int)m_eErrorCode;
        }

        public virtual int UninitializeConnector()
        {
            SetError(ConnectorReturnCode.Success, "");
            return (int)m_eErrorCode;
        }

        /// <summary>
        /// The default reports NotSupported with an empty message, so nothing is logged, and every
        /// out value is empty or false.
        /// </summary>
        public virtual int DescribeProperty(
            int propertyIndex, out string propertyName, out string propertyValue,
            out bool assign, out string comment)
        {
            propertyName = "";
            propertyValue = "";
            assign = false;
            comment = "";

            SetError( ConnectorReturnCode.NotSupported, "" );
            return (int)m_eErrorCode;
        }

        /// <summary>
        /// The object Connect returns comes back as dsref to Disconnect and to the item methods;
        /// this base class never looks inside it.
        /// </summary>
        public abstract Object Connect(bool active);
        public abstract void Disconnect(Object dsref);
        public abstract ImportItem FirstItem(Object dsref);
        public abstract ImportItem NextItem(Object dsref);
        public abstract int CheckItem(Object dsref, ImportItem item);
        public abstract int LoadItem(Object dsref, ImportItem item);

        public int GetLastConnectorErrorCode()
        {
            return (int)m_eErrorCode;
        }

        /// <summary>
        /// msg is replaced by the last error text, which is empty after any call that reset the
        /// state to Success.
        /// </summary>
        public int GetLastConnectorError( ref string msg )
        {
            msg = m_strErrorText;
            return (int)m_eErrorCode;
        }

        /// <summary>
        /// The state is reset to Success first, so a successful call clears an earlier failure. A
        /// null name makes the dictionary indexer throw; that exception is caught, stored as
        /// Unknown with its full text and sent to the logger.
        /// </summary>
        public int SetConnectorProperty( string name, string value )
        {
            SetError(ConnectorReturnCode.Success, "");
            try {
                m_properties[name] = value;
            } catch( Exception ex ) {
                SetError(ConnectorReturnCode.Unknown,  ex.ToString());
            }
            return (int)m_eErrorCode;
        }

        public bool HasConnectorProperty(string name)
        {
            return m_properties.ContainsKey( name );
        }

        /// <summary>
        /// A missing name returns null instead of throwing, and a stored null value also reads back
        /// as null; HasConnectorProperty tells the two cases apart.
        /// </summary>
        public string GetConnectorProperty(string name)
        {
            if( HasConnectorProperty( name ) ) {
                return m_properties[name];
            } else {
                return null;
            }
        }

        public bool IsBreakSignalled {
            get {
                // The callback runs on every read of this property; with no callback registered
                // the answer is false.
                return (m_cbBreak != null) && m_cbBreak( m_cbBreakUserdata );
            }
        }

        /// <summary>
        /// Passing null turns logging off, because SetError and LogDebug check for null before they
        /// call it.
        /// </summary>
        public void SetLogCallback( LoggerCallbackDelegate callback, object userdata )
        {
            m_cbLogger = callback;
            m_cbLoggerUserdata = userdata;
        }

        public void SetCheckBreakCallback( CheckBreakDelegate callback, object userdata )
        {
            m_cbBreak = callback;
            m_cbBreakUserdata = userdata;
        }

        public void LogDebug( string msg )
        {
            if (m_cbLogger == null)
                return;

            // Max length of text to pass per call is 64K - 1 byte
            if( msg.Length >= 65535 ) {
                m_cbLogger( (int) ConnectorLogLevel.Debug, 0,
                            msg.Substring(0, 65534), m_cbLoggerUserdata);
            } else {
                m_cbLogger( (int) ConnectorLogLevel.Debug, 0, msg, m_cbLoggerUserdata );
            }
        }

        /// <summary>
        /// Only a non-empty message reaches the logger, at Error level and with the code, so resets
        /// with "" stay silent. The code comes back as an int so callers can return it directly.
        /// </summary>
        protected int SetError( ConnectorReturnCode code, string message )
        {
            m_eErrorCode    = code;
            m_strErrorText  = message;
            if (m_cbLogger != null && message.Length > 0)
                m_cbLogger( (int) ConnectorLogLevel.Error,
                            (int) code,
                            message, m_cbLoggerUserdata);
            return (int)code;
        }

        /// <summary>
        /// The error is recorded before the throw, so GetLastConnectorError still reports it after
        /// the exception is caught.
        /// </summary>
        protected void ThrowError( ConnectorReturnCode code, string message, Exception cause )
        {
            SetError( code, message );
            throw new ConnectorException( code, message, cause );
        }

        protected void ThrowError( ConnectorReturnCode code, string message )
        {
            SetError( code, message );
            throw new ConnectorException( code, message );
        }
    }

    public class ImportItem {
        /// <summary>
        /// change starts at ChangeType.Updated, the enum's zero value, and moves to Renamed only
        /// through the OldId setter or the Change setter.
        /// </summary>
        private ChangeType change;
        private string id = "";
        private string oldid = "";
        private string checksum = "";
        /// <summary>
        /// MaxValue marks a missing timestamp or expiration; the Timestamp getter and HasTimestamp
        /// read it that way.
        /// </summary>
        private DateTime timestamp = DateTime.MaxValue;
        private DateTime expiration = DateTime.MaxValue;
        private System.Collections.Generic.Dictionary< string, ItemValue > values = new System.Collections.Generic.Dictionary< string, ItemValue >();
        private System.Collections.Generic.Dictionary< string, string > properties = new System.Collections.Generic.Dictionary<string, string>();
        private System.Collections.Generic.Dictionary< string, ItemLink > links = new System.Collections.Generic.Dictionary< string, ItemLink >();
        /// <summary>
        /// Keys are identities in lower case, built in AddAccess.
        /// </summary>
        private System.Collections.Generic.Dictionary < string, AccessControlEntry > acl = new System.Collections.Generic.Dictionary < string, AccessControlEntry >();

        public ImportItem( string id )
        {
            this.id = id;
        }

        public string Id
        {
            get { return this.id; }
        }

        public string OldId
        {
            get { return oldid; }
            // An OldId that differs from Id, ignoring case under the current culture, marks the
            // item Renamed. Equal ids or a null id leave Change as it is, and this setter never
            // sets it back. For example, Id "Doc1" with OldId "doc1" keeps Updated.
            set {
                oldid = value;
                if( (oldid != null) && (id != null) ) {
                    if( !String.Equals( id, oldid, StringComparison.CurrentCultureIgnoreCase ) ) {
                        change = ChangeType.Renamed;
                    }
                }
            }
        }

        public string Checksum
        {
            get { return checksum; }
            // null is stored as the empty string, so the getter never returns null.
            set { checksum = value ?? ""; }
        }

        public DateTime Timestamp
        {
            get {
                // Make it nullable-esque
                return ( timestamp == DateTime.MaxValue )
                    ? DateTime.MinValue
                    : timestamp;
            }
            set {
                timestamp = value;
            }
        }

        public bool HasTimestamp
        {
            get { return DateTime.MaxValue != timestamp; }
        }

        public ChangeType Change
        {
            get { return change; }
            set { change = value; }
        }

        public System.Collections.Generic.Dictionary<string, string> Properties
        {
            get { return properties; }
        }

        public DateTime Expiration
        {
            get { return expiration; }
            set { expiration = value; }
        }

        /// <summary>
        /// Links are unique by Id. A later duplicate is dropped, but if the kept link is blocked
        /// and the new one is not, the kept link is unblocked. For example, ("x", true) then ("x",
        /// false) leaves one unblocked link, and the reverse order also leaves it unblocked.
        /// </summary>
        public void AddLink( ItemLink link )
        {
            if( links.ContainsKey( link.Id ) ) {
                ItemLink other = links[link.Id];
                if( other.Blocked && ! link.Blocked ) {
                    other.Blocked = false;
                }
            } else {
                links.Add( link.Id, link );
            }
        }

        /// <summary>
        /// Identities are matched after ToLower. A deny entry already present wins over any later
        /// entry; otherwise the later entry replaces the earlier one. For example, allow "Bob" then
        /// deny "bob" keeps the deny, and deny then allow also keeps the deny.
        /// </summary>
        public void AddAccess( AccessControlEntry ace )
        {
            if( null == ace )
                return;     // Workaround for sloppy connectors

            string key = ace.Id.ToLower();
            if( acl.ContainsKey(key) ) {
                if (acl[key].Deny)
                    return;
                else
                    acl.Remove(key);
            }
            acl.Add(key, ace );
        }

        public void AddValue( ItemValue val )
        {
            // Dictionary.Add throws ArgumentException if a value with the same Id was already
            // added.
            values.Add( val.Id, val );
        }

        /// <summary>
        /// Each read builds a new list, so changing the list leaves the item unchanged, though its
        /// elements are the same objects the item holds.
        /// </summary>
        public System.Collections.Generic.List< ItemValue > Values
        {
            get { return values.Values.ToList(); }
        }

        public System.Collections.Generic.List< ItemLink > Links
        {
            get { return links.Values.ToList(); }
        }

        public System.Collections.Generic.List< AccessControlEntry > AccessControlList
        {
            // Entries keep the Id in its original case, even though they are keyed in lower case.
            get { return acl.Values.ToList(); }
        }
    }

    public class ItemLink
    {
        private string id;
        private bool blocked;

        public ItemLink( string id, bool blocked )
        {
            this.id = id;
            this.blocked = blocked;
        }

        public string Id
        {
            get { return id; }
        }

        public bool Blocked
        {
            get { return blocked; }
            set { blocked = value; }
        }
    }

    public enum ChangeType
    {
        Updated = 0,
        Deleted,
        Renamed
    }

    public class ItemValue
    {
        /// <summary>
        /// Holds a string, byte[], int, double or DateTime, or null; the Is properties test its
        /// runtime type.
        /// </summary>
        private object data;
        private String extracted;
        private string id = "";
        private System.Collections.Generic.Dictionary<string, string> properties = new System.Collections.Generic.Dictionary<string, string>();

        public ItemValue( string id )
        {
            this.id = id;
        }
    
        public string Id
        {
            get { return id; }
        }

        public System.Object Data
        {
            get { return data; }
        }

        public void SetData( string data )
        {
            this.data = data;
        }

        public void SetData( byte[] data )
        {
            this.data = data;
        }

        /// <summary>
        /// Reads from the stream's current position in 8192-byte chunks until Read returns 0 and
        /// keeps the bytes as a byte[], so IsBinary becomes true. The stream is neither closed nor
        /// rewound.
        /// </summary>
        public void SetData( System.IO.Stream stream )
        {
            const int len = 8192;
            int n;
            System.IO.MemoryStream memory = new System.IO.MemoryStream();
            byte[] buffer = new byte[ len ];

            n = stream.Read( buffer, 0, len );
            while( n > 0 ) {
                memory.Write( buffer, 0, n );
                n = stream.Read( buffer, 0, len );
            }
            this.data = memory.ToArray();
        }

        public void SetData( int data )
        {
            this.data = data;
        }

        public void SetData( double data )
        {
            this.data = data;
        }

        public void SetData( DateTime data )
        {
            this.data = data;
        }

        public bool IsNull
        {
            get {
                // True before any SetData call, or after a null string or null byte array is
                // passed in.
                return (data == null);
            }
        }

        public bool IsString
        {
            get {
                return (data != null) && ( data is string );
            }
        }

        public bool IsBinary
        {
            get {
                return (data != null) && ( data is byte[] );
            }
        }

        public bool IsInteger
        {
            get {
                return (data != null) && ( data is int );
            }
        }

        public bool IsDouble
        {
            get {
                return (data != null) && ( data is double );
            }
        }

        public bool IsDateTime
        {
            get {
                return (data != null) && ( data is DateTime );
            }
        }

        public string Extracted
        {
            get { return extracted; }
            set { extracted = value; }
        }

        public System.Collections.Generic.Dictionary<string,string> Properties
        {
            // Returns the live dictionary, so callers add properties to it directly.
            get { return properties; }
        }
    }

    public class AccessControlEntry
    {
        private string identity = "";
        private bool   group;
        private bool   deny;

        public AccessControlEntry( string identity, bool group, bool deny )
        {
            this.identity = identity;
            this.group = group;
            this.deny = deny;
        }

        public string Id
        {
            get { return identity; }
        }

        public bool Group
        {
            get { return group; }
        }

        public bool Deny
        {
            get { return deny; }
        }
    }
}

using System;    // For Exception
using System.IO; // For FileStream
using System.Collections.Generic; // For Dictionary<>
using System.Text; // For Encoding

namespace Mivomex.Trip.FileFilter
{

/// <summary>
/// <para>Identifies a code describing the result of a conversion attempt.</para>
/// <para>For each conversion attempt that results in an exception being thrown, a code passed with the exception
/// identifies the general nature of the exception.</para>
/// <para>Not all codes apply to all exceptions. The ConversionError, HighlightError, and Unknown codes may apply
/// to most exceptions.</para>
/// </summary>
public enum FilterReturnCode
{
	/// <summary>Indicates success or equivalent success. Not used when passed with an exception.</summary>
	Success = 0,

	/// <summary>Indicates that an invalid argument was passed to a method.</summary>
	InvalidArgument = 2001,

	/// <summary>Indicates a problem initializing the conversion filter.</summary>
	InitializationError = 2003,

	/// <summary>Indicates that an invalid or unsupported output type was specified.</summary>
	NotSupported = 2006,

	/// <summary>Indicates an unqualified invalid output type.</summary>
	InvalidOutputType = 2010,

	/// <summary>Indicates that the named file could not be opened.</summary>
	CouldNotOpen = 2011,

	/// <summary>Indicates a problem converting a file.</summary>
	ConversionError = 2020,

	/// <summary>Indicates a problem highlighting a file or text.
	/// </summary>
	HighlightError = 2021,

	/// <summary>Indicates an unknown error. A Unknown return code will normally never be returned by a method, but is provided for those rare cases where some
	/// unknown and unspecified error has been encountered.</summary>
	Unknown = 2999
	}

/// <summary>
/// <para>Exceptions used in this .NET wrapper library are mapped to the error codes provided by this framework.</para>
/// </summary>
public class FileFilterException : Exception
{
	private FilterReturnCode m_eCode;

	/// <summary>
	/// The code travels with the exception so that a caller can branch on Code instead of parsing
	/// the message.
	/// </summary>
	public FileFilterException(FilterReturnCode code, string message): base(message)
		{
		m_eCode = code;
		}
	public FileFilterException(FilterReturnCode code, string message, Exception inner): base(message, inner)
		{
		m_eCode = code;
		}

	public FilterReturnCode Code
		{
		get {
			return m_eCode;
			}
		}
	}

/// <summary>
/// <para>Indicates if a filter adapter can or cannot convert a file.</para>
/// </summary>
/// <seealso cref="FilterAdapter.CheckConversion"/>
/// <remarks>
/// <para>In some cases, only a file extension is available to the method this return value is going to be
/// returned from and the conversion ability is not known exactly, but the filter knows it might be
/// able to convert the document. In this case, the Maybe return value is used.</para>
/// </remarks>
public enum ConvertAbility
	{
	/// <summary>
	/// <para>Indicates that the filter cannot convert the file given the specified output type.</para>
	/// </summary>
	No = -1,

	/// <summary>
	/// <para>Indicates that the filter can convert the file given the specified output type.</para>
	/// </summary>
	Yes = 0,

	/// <summary>
	/// <para>Indicates that the filter might be able to convert the file given the specified output type but
	/// that this could not be determined in advance.</para>
	/// </summary>
	Maybe = 2
	}

/// <summary>
/// <para>Identifies an output type to be used in conjunction with a conversion.</para>
/// </summary>
/// <seealso cref="Conversion"/>
public enum AdapterOutputType
	{
	/// <summary>
	/// <para>Indicates that no conversion is to be performed but the file is to be provided as-is to the
	/// application.</para>
	/// </summary>
	Original = 0,

	/// <summary>
	/// <para>Indicates that the file is to be converted to unformatted plain text.</para>
	/// </summary>
	Text = 1,

	/// <summary>
	/// <para>Indicates that the file is to be converted to HTML.</para>
	/// </summary>
	Html = 2,

	/// <summary>
	/// <para>Indicates that the file is to be converted to Multipart MIME.</para>
	/// </summary>
	MultipartMime = 3,

	/// <summary>
	/// <para>Indicates that the file is to be converted to Adobe PDF.</para>
	/// </summary>
	Pdf = 4,

	/// <summary>
	/// <para>Indicates that the file is to be converted to XML.</para>
	/// </summary>
	Xml = 5,

	/// <summary>
	/// <para>Indicates that the file is to be converted to an image or, where it has none, to text.</para>
	/// </summary>
	ImageOrText = 6,

	/// <summary>
	/// <para>Indicates that the file is to be converted to an image.</para>
	/// </summary>
	Image = 7,

	/// <summary>
	/// <para>Indicates that the file is to be converted to an image together with the letters on it.</para>
	/// </summary>
	ImageLetters = 8,

	/// <summary>
	/// <para>Indicates that the file is to be converted to PDF/A.</para>
	/// </summary>
	ConvertToPdfA = 9,

	/// <summary>
	/// <para>Indicates that an image is to be kept in its original image format.</para>
	/// </summary>
	KeepOriginalImageFormat = 10
	}

/// <summary>
/// <para>Delegate for conversion result callback functions.</para>
/// </summary>
/// <param name="mimetype">MIME type or empty string if not known</param>
/// <param name="filename">File name or empty string if not known</param>
/// <param name="data">Byte array with document data</param>
/// <param name="offset">Offset in byte array</param>
/// <param name="length">Length of document data</param>
/// <param name="userdata">Value set with SetConversionCallback</param>
/// <seealso cref="FilterAdapter.SetConversionCallback"/>
public delegate void ConversionCallbackDelegate(string mimetype, string filename,
		object data, int offset, int length, object userdata);

/// <summary>
/// <para>Delegate for log output callback functions.</para>
/// </summary>
/// <param name="loglevel">Log level</param>
/// <param name="errorcode">Integer error code</param>
/// <param name="msg">String with log message</param>
/// <param name="userdata">Value set with SetLogCallback</param>
/// <seealso cref="FilterAdapter.SetLogCallback"/>
public delegate void LoggerCallbackDelegate(int loglevel, int errorcode, string msg, object userdata);

/// <summary>
/// <para>Delegate for properties extracted by a filter adapter callback functions.</para>
/// </summary>
/// <param name="name">Property name</param>
/// <param name="value">Property value</param>
/// <param name="userdata">Value set with SetPropertyCallback</param>
/// <seealso cref="FilterAdapter.SetPropertyCallback"/>
public delegate void PropertyCallbackDelegate(string name, string value, object userdata);

/// <summary>
/// <para>Provides an interface to File Filter adapter implementations.</para>
/// </summary>
public abstract class FilterAdapter
{
	/// <summary>
	/// This starts at Success (0), the enum's default, until a method records an error.
	/// </summary>
	private FilterReturnCode m_eErrorCode;
	private string m_strErrorText = "";
	private ConversionCallbackDelegate m_cbConversion;
	private object m_cbConversionUserdata;
	private PropertyCallbackDelegate m_cbProperty;
	private object m_cbPropertyUserdata;
	private LoggerCallbackDelegate m_cbLogger;
	private object m_cbLoggerUserdata;
	private Dictionary<string, string> m_properties = new Dictionary<string, string>();
	private Encoding m_textEncoding = Encoding.UTF8;

	/// <summary>
	/// Provides a .NET wrapper instance.
	/// </summary>
	protected FilterAdapter()
		{
		}

	/// <summary>
	/// <para>Initializes the adapter for conversion.</para>
	/// <para>An adapter implementation must be initialized before it is put to use, and
	/// the adapter implementation must reject conversion requests that are made before
	/// proper initialization has taken place.</para>
	/// </summary>
	/// <returns>A value of 0 for success or non-zero for an error condition.</returns>
	/// <seealso cref="UninitializeAdapter"/>
	/// <exception cref="Mivomex.Trip.FileFilter.FileFilterException">Thrown if initialization of the adapter failed.</exception>
	public virtual int InitializeAdapter()
		{
		// The base implementation only clears any earlier error; an adapter that overrides this
		// method is expected to reject conversions until it has been initialized.
		SetError(FilterReturnCode.Success, "");
		return (int)m_eErrorCode;
		}

	/// <summary>
	/// <para>Uninitializes an adapter implementation after conversion.</para>
	/// </summary>
	/// <returns>Returns a zero or success error code after successful uninitialization.</returns>
	/// <seealso cref="InitializeAdapter"/>
	/// <exception cref="Mivomex.Trip.FileFilter.FileFilterException">Thrown if uninitialization of the adapter failed.</exception>
	public virtual int UninitializeAdapter()
		{
		SetError(FilterReturnCode.Success, "");
		return (int)m_eErrorCode;
		}

	/// <summary>
	/// <para>Checks if a file can be converted by this filter adapter.</para>
	/// <para>Note that this method may return a value of Maybe, meaning that it is not certain conversion will
 	/// actually succeed. This kind of probabilistic check may occur when only the filename is known and the file
	/// has a file extension that is used by several different document types, so that it is impossible to determine
	/// for certain if the adapter can convert the file or not.</para>
	/// </summary>
	/// <param name="targetFormat">
	/// <para>Desired output format.</para>
	/// </param>
	/// <param name="filename">
	/// <para>Name of the file to be checked.</para>
	/// </param>
	/// <returns>
	/// <para>Returns an object indicating if a file can be converted or not.</para>
	/// <para>The ConvertAbility enumeration contains the codes Yes, No, and Maybe.</para>
	/// </returns>
	/// <seealso cref="Mivomex.Trip.FileFilter.ConvertAbility"/>
	/// <seealso cref="GetLastConversionError"/>
	public virtual ConvertAbility CheckConversion(AdapterOutputType targetFormat, string filename)
		{
		SetError(FilterReturnCode.Success, "");
		// The base implementation refuses every file but still reports Success as the last error,
		// since refusing is an answer and not a failure. Adapters override this method to answer
		// Yes or Maybe.
		return ConvertAbility.No; // Indicate generic failure
		}

	/// <summary>
 	/// <para>Gets the last document conversion error.</para>
	/// </summary>
	/// <returns>Returns an error code from the FilterReturnCode enumeration. There is no exception thrown
	/// by this method.</returns>
	/// <seealso cref="GetLastConversionError"/>
 	public int GetLastConversionErrorCode()
		{
		return (int)m_eErrorCode;
		}

	/// <summary>
	/// <para>Gets the last document conversion error.</para>
	/// </summary>
	/// <param name="msg">Reference to a string that receives an error message describing the error. This should
	/// not necessarily be presented as is to a user, but may indicate technical problems that need to be
	/// fixed.</param>
	/// <returns>Returns an error code from the FilterReturnCode enumeration. There is no exception thrown
	/// by this method.</returns>
	/// <seealso cref="GetLastConversionErrorCode"/>
	public int GetLastConversionError(ref string msg)
		{
		msg = m_strErrorText;
		return (int)m_eErrorCode;
		}

	/// <summary>
	/// <para>Sets a property used by the adapter.</para>
	/// </summary>
	/// <param name="name">Name of the property to set</param>
	/// <param name="value">Value of the property to set</param>
	/// <returns>Returns 0 for success or an error code otherwise</returns>
	/// <seealso cref="HasAdapterProperty"/>
	/// <seealso cref="GetAdapterProperty"/>
	/// <seealso cref="GetLastConversionError"/>
	public int SetAdapterProperty(string name, string value)
		{
		// The last error is reset first, so a failure left by an earlier call never shows through
		// a successful set.
		SetError(FilterReturnCode.Success, "");

		try
			{
			// The indexer adds a missing name or replaces an existing value, so setting the same
			// name twice keeps only the last value. A null name makes the dictionary throw, which
			// is reported as Unknown with the exception text rather than thrown to the caller.
			m_properties[name] = value;
			}
		catch (Exception ex)
			{
			SetError(FilterReturnCode.Unknown, ex.ToString());
			}
		return (int)m_eErrorCode;
		}

	/// <summary>
	/// Checks if a property exists.
	/// </summary>
	/// <param name="name">Name of the property to check</param>
	/// <returns>Returns true if property exists, otherwise false</returns>
	/// <seealso cref="SetAdapterProperty"/>
	/// <seealso cref="GetAdapterProperty"/>
	/// <seealso cref="GetLastConversionError"/>
	public bool HasAdapterProperty(string name)
		{
		return m_properties.ContainsKey(name);
		}

	/// <summary>
	/// Gets the value of a property.
	/// </summary>
	/// <param name="name">Name of the property to check</param>
	/// <returns>Returns value if property exists, otherwise null</returns>
	/// <seealso cref="SetAdapterProperty"/>
	/// <seealso cref="GetLastConversionError"/>
 	public string GetAdapterProperty(string name)
		{
		// A stored null value and an absent name both return null; HasAdapterProperty is the only
		// way to tell them apart.
		if (HasAdapterProperty(name))
			return m_properties[name];
		else
			return null;
		}

	/// <summary>
	/// Sets the text encoding to use for conversions where the Encoding
	/// is not known.
	/// </summary>
	/// <param name="encName">
	/// Name of the .NET text encoding to use when converting files that use single-octet or
	/// multi-byte character encodings with unknown Encoding.
	/// </param>
	/// <returns>
	/// <para>Returns 0 on success or an error code otherwise.</para>
	/// </returns>
	public int SetConvertTextEncoding(string encName)
		{
		SetError(FilterReturnCode.Success, "");

		try
			{
			// The current encoding is replaced only when the lookup succeeds. An unknown or null
			// name leaves the previous encoding, UTF-8 by default, in place and reports
			// InvalidArgument.
			Encoding enc = Encoding.GetEncoding(encName);
			m_textEncoding = enc;
			}
		catch (Exception ex)
			{
			SetError(FilterReturnCode.InvalidArgument, ex.ToString());
			}

		return (int)m_eErrorCode;
		}

	public Encoding ConvertTextEncoding
		{
		get {
			return m_textEncoding;
			}
		}

	/// <summary>
	/// <para>Sets the callback method to be called when conversions generate results.</para>
	/// </summary>
	/// <param name="callback">Callback method used when a document is converted to the
	/// output format. A null value clears the setting.
	/// </param>
	/// <param name="userdata">User-defined data value returned back in every invocation
	/// of the callback method.</param>
	/// <seealso cref="Conversion"/>
	public void SetConversionCallback(ConversionCallbackDelegate callback, object userdata)
		{
		// The user data is stored alongside the callback and handed back unchanged on every
		// invocation; passing null for the callback turns results off.
		m_cbConversion = callback;
		m_cbConversionUserdata = userdata;
		}

	/// <summary>
	/// <para>Sets the callback method to be called when properties are extracted.</para>
	/// </summary>
	/// <param name="callback">Callback method used when a property is extracted.
	/// A null value clears the setting.
	/// </param>
	/// <param name="userdata">User-defined data value returned back in every invocation
	/// of the callback method.</param>
	public void SetPropertyCallback(PropertyCallbackDelegate callback, object userdata)
		{
		m_cbProperty = callback;
		m_cbPropertyUserdata = userdata;
		}

	/// <summary>
	/// <para>Sets the callback method to be called when log output is produced.</para>
	/// </summary>
	/// <param name="callback">Callback method used when the adapter logs a message to output.
	/// A null value clears the setting.
	/// </param>
	/// <param name="userdata">User-defined data value returned back in every invocation
	/// of the callback method.</param>
	public void SetLogCallback(LoggerCallbackDelegate callback, object userdata)
		{
		m_cbLogger = callback;
		m_cbLoggerUserdata = userdata;
		}

	/// <summary>
	/// <para>Logs a debug message.</para>
	/// </summary>
	/// <param name="msg">A string with the user message.</param>
	/// <remarks>
	/// To receive log messages, a callback must have been established using
	/// the SetLogCallback method.
	/// </remarks>
	public void LogDebug(string msg)
		{
		if (m_cbLogger == null)
			return;

		// The logger receives at most 65534 characters: a message of exactly 65535 or more
		// characters is cut to its first 65534, so a 70000-character message arrives as 65534
		// characters. A shorter message passes through whole. Level 5 marks debug output, and the
		// error code is always 0.
		if (msg.Length >= 65535)
			m_cbLogger(5, 0, msg.Substring(0, 65534), m_cbLoggerUserdata);
		else
			m_cbLogger(5, 0, msg, m_cbLoggerUserdata);
		}

	/// <summary>
	/// <para>Sets an error code and message for a Filter Adapter method, and returns
	/// the value as an int.</para>
	/// <para>Used by the filter adapter implementation.</para>
	/// </summary>
	/// <param name="code">Error code to set</param>
	/// <param name="message">Error message to set</param>
	/// <returns>The error code set.</returns>
	protected int SetError(FilterReturnCode code, string message)
		{
		m_eErrorCode = code;
		m_strErrorText = message;

		// Every call is logged at level 2, including the Success resets that most public methods
		// make on entry, so a log callback sees one level-2 entry per such call even when nothing
		// failed.
		if (m_cbLogger != null)
			m_cbLogger(2, (int)code, message, m_cbLoggerUserdata);

		return (int)code;
		}

	/// <summary>
	/// <para>Sets an error code and message, and then throws a FileFilterException from a
	/// Filter Adapter method.</para>
	/// </summary>
	/// <param name="code">Error code to set</param>
	/// <param name="message">Error message to set</param>
	/// <param name="cause">Original exception that caused the condition the FileFilterException is
	/// reporting.</param>
	/// <seealso cref="ThrowError(FilterReturnCode,string)"/>
	/// <seealso cref="SetError"/>
	/// <seealso cref="Mivomex.Trip.FileFilter.FileFilterException"/>
	protected void ThrowError(FilterReturnCode code, string message, Exception cause)
		{
		// The code and message are recorded, and logged if a logger is set, before the exception
		// leaves. A caller that catches the exception can still read the same values through
		// GetLastConversionError.
		SetError(code, message);
		throw new FileFilterException(code, message, cause);
		}

	/// <summary>
	/// <para>Sets an error code and message, and then throws a FileFilterException from a
	/// Filter Adapter method.</para>
	/// </summary>
	/// <param name="code">Error code to set</param>
	/// <param name="message">Error message to set</param>
	/// <seealso cref="ThrowError(FilterReturnCode,string,Exception)"/>
	/// <seealso cref="SetError"/>
	/// <seealso cref="Mivomex.Trip.FileFilter.FileFilterException"/>
	protected void ThrowError(FilterReturnCode code, string message)
		{
		SetError(code, message);
		throw new FileFilterException(code, message);
		}

	/// <summary>
	/// <para>Adds a conversion result by invoking a callback method supplied by the caller.</para>
	/// </summary>
	/// <param name="mimetype">
	/// <para>MIME type of the result, or an empty string if not known.</para>
	/// </param>
	/// <param name="filename">
	/// <para>File name of the result, or an empty string if not known.</para>
	/// </param>
	/// <param name="data">
	/// <para>Byte array with document content.</para>
	/// </param>
	protected void AddConversionResult(string mimetype, string filename, byte[] data)
		{
		// A null data array throws when its length is read, but only while a conversion callback
		// is set; with no callback, nothing is read.
		if (m_cbConversion != null)
			m_cbConversion(mimetype, filename, data, 0, data.Length, m_cbConversionUserdata);
		}

	/// <summary>
	/// <para>Adds a conversion result by invoking a callback method supplied by the caller.</para>
	/// </summary>
	/// <param name="mimetype">
	/// <para>MIME type of the result, or an empty string if not known.</para>
	/// </param>
	/// <param name="filename">
	/// <para>File name of the result, or an empty string if not known.</para>
	/// </param>
	/// <param name="data">
	/// <para>String with document content.</para>
	/// </param>
	protected void AddConversionResult(string mimetype, string filename, string data)
		{
		// String results are always encoded as UTF-8 here, not with ConvertTextEncoding, which is
		// only kept for the adapter's own use.
		AddConversionResult(mimetype, filename, Encoding.UTF8.GetBytes(data));
		}

	/// <summary>
	/// <para>Adds a byte array to the results of a conversion.</para>
	/// </summary>
	/// <param name="data">Data to write</param>
	/// <seealso cref="Conversion"/>
	protected void AddConversionResult(byte[] data)
		{
		if (m_cbConversion != null)
			m_cbConversion("text/plain", "", data, 0, data.Length, m_cbConversionUserdata);
		}

	/// <summary>
	/// <para>Adds a byte array to the results of a conversion.</para>
	/// </summary>
	/// <param name="data">Document text to add</param>
	/// <param name="offset">Offset in data</param>
	/// <param name="length">Number of bytes to add</param>
	/// <seealso cref="Conversion"/>
	/// <seealso cref="AddConversionResult(byte[])"/>
	protected void AddConversionResult(byte[] data, int offset, int length)
		{
		// Unlike the other byte overloads, a null array is skipped silently here. The offset and
		// length are passed on unchecked, so the callback receives whatever range the adapter
		// gives.
		if (m_cbConversion != null && data != null)
			m_cbConversion("text/plain", "", data, offset, length, m_cbConversionUserdata);
		}

	/// <summary>
	/// <para>Adds a string to the results of a conversion.</para>
	/// </summary>
	/// <param name="data">Document text to add</param>
	/// <seealso cref="Conversion"/>
	/// <seealso cref="AddConversionResult(byte[])"/>
	protected void AddConversionResult(string data)
		{
		// The result is marked text/plain and given an empty file name; like the other string
		// overload, it uses UTF-8.
		AddConversionResult("text/plain", "", Encoding.UTF8.GetBytes(data));
		}

	/// <summary>
	/// <para>Adds a name/value pair to the result set for a conversion.</para>
	/// </summary>
	/// <param name="name">Name of property extracted</param>
	/// <param name="value">Value of property extracted</param>
	protected void AddExtractedProperty(string name, string value)
		{
		if (m_cbProperty != null)
			m_cbProperty(name, value, m_cbPropertyUserdata);
		}

	/// <summary>
	/// <para>Opens a conversion.</para>
	/// <para>Must be implemented by an adapter.</para>
	/// </summary>
	/// <param name="conv">Conversion to open.</param>
	/// <seealso cref="CloseConversion"/>
	/// <seealso cref="Conversion"/>
	public abstract void OpenConversion(Conversion conv);

	/// <summary>
	/// <para>Closes a conversion.</para>
	/// <para>Must be implemented by an adapter.</para>
	/// </summary>
	/// <param name="conv">Conversion to close.</param>
	/// <seealso cref="OpenConversion"/>
	/// <seealso cref="Conversion"/>
	public abstract void CloseConversion(Conversion conv);

	/// <summary>
	/// <para>Converts a filename.</para>
	/// </summary>
	/// <param name="conv">Conversion the file belongs to</param>
	/// <param name="filename">Filename to convert</param>
	/// <seealso cref="OpenConversion"/>
	public abstract void Convert(Conversion conv, string filename);
	}

/// <summary>
/// <para>Represents a conversion.</para>
/// <para>Any data passed to methods in the FilterAdapter class along with a
/// Conversion object becomes associated with this request when the FilterAdapter
/// method returns.</para>
/// </summary>
/// <seealso cref="FilterAdapter"/>
public class Conversion
{
	private AdapterOutputType m_outputType;
	private string m_strFilename;
	private FileReadDelegate m_read;
	private object m_readUserdata;
	private FileStream m_fileStream;
	private bool m_bIsLocalFile;

	public Conversion(AdapterOutputType outputType, string filename)
		{
		m_outputType = outputType;
		m_strFilename = filename;
		// Without a caller-supplied reader, the file is read directly from disk through
		// FileReader, and the conversion always counts as local.
		m_read = new FileReadDelegate(FileReader);
		m_readUserdata = null;
		m_bIsLocalFile = true;
		}

	public Conversion(AdapterOutputType outputType, string filename,
		FileReadDelegate reader, object userdata)
		{
		m_outputType = outputType;
		m_strFilename = filename;
		m_read = reader;
		m_readUserdata = userdata;
		// Only a path that exists on disk at construction time counts as local; a name that exists
		// only for the custom reader gives false.
		m_bIsLocalFile = File.Exists(filename);
		}

	public void Close()
		{
		if (m_fileStream != null)
			{
			// Setting the field back to null means a later Read reopens the file from its start,
			// and a second Close does nothing.
			m_fileStream.Close();
			m_fileStream = null;
			}
		}

	private static int FileReader(Conversion self, Byte[] data, int offset, int count)
		{
		// The stream is opened on the first read and reused for the rest, so successive reads
		// continue where the last one stopped. FileShare.ReadWrite lets other processes keep
		// writing to the file while it is being converted.
		if (self.m_fileStream == null)
			self.m_fileStream = new FileStream(self.m_strFilename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
		return self.m_fileStream.Read(data, offset, count);
		}

	public string FileName
		{
		get {
			return m_strFilename;
			}
		}

	public bool IsLocalFile
		{
		get {
			return m_bIsLocalFile;
			}
		}

	/// <summary>
	/// This returns only the reader's user data; it stays null when the default file reader is
	/// used.
	/// </summary>
	public object UserData
		{
		get {
			return m_readUserdata;
			}
		}

	public AdapterOutputType OutputType
		{
		get {
			return m_outputType;
			}
		}

	public int Read(byte[] data, int offset, int count)
		{
		// A null reader can reach this point only through the constructor that takes a reader,
		// when null is passed.
		if (m_read == null)
			throw new FileFilterException(FilterReturnCode.CouldNotOpen, "No delegeate method available for reading.");

		// The delegate's return value is passed through unchanged; with the default reader it is
		// FileStream.Read's count, 0 at end of file.
		return m_read(this, data, offset, count);
		}

	public bool CanRead
		{
		get {
			if (m_read != null)
				return true;
			else
				return false;
			}
		}
	}

/// <summary>
/// <para>Delegate for a streaming mode read-method.</para>
/// </summary>
public delegate int FileReadDelegate(Conversion conv, Byte[] data, int offset, int count);

}

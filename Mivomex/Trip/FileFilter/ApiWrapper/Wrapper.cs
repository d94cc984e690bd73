/*
 * Bridges native callers to a managed FilterAdapter. Instance methods check that an adapter is
 * attached, read ANSI char pointers with Marshal.PtrToStringAnsi, call the adapter and map its
 * result to an int or enum. Error state lives in static fields shared by every instance, so the
 * latest call through any wrapper decides what the error queries return. SetError stores a given
 * code and text, SetAdapterError takes them from the adapter instead, and SetExceptionError folds
 * an exception chain into the text. Properties set while no adapter is attached are kept in a
 * static dictionary instead of being passed on.
 */
using System;
using System.Collections.Generic;

namespace Mivomex.Trip.FileFilter.ApiWrapper
{
	////////////////////////////////////////////////////////////////////////////////
	/// <summary>
	/// The implementation of the API wrapper for FileFilter
	/// </summary>
	////////////////////////////////////////////////////////////////////////////////
	public partial class Wrapper
	{
		/// <summary>
		/// These are static, so they are shared by every instance and by the static queries, and
		/// creating a Wrapper resets both.
		/// </summary>
		private static int m_nErrorCode;
		private static String m_strErrorText;

		private static readonly List<Wrapper> m_instances = new List<Wrapper>();

		/// <summary>
		/// Holds properties set while no adapter is attached, keyed by name. Setting the same name
		/// again replaces the earlier value.
		/// </summary>
		private static readonly Dictionary<String, String> m_properties = new Dictionary<String, String>();

		/// <summary>
		/// When this is null, SetAdapterError stores the given code with empty text instead of
		/// asking an adapter.
		/// </summary>
		private static Wrapper m_current = null;

		private static unsafe void* m_pCbUserLog;
		private static int m_nLogLevel;

		private unsafe sbyte* m_pszAdapterFilename;
		private unsafe sbyte* m_pszAdapterClassName;

		private FilterAdapter m_adapter;

		private unsafe void* m_pCbConversionUserdata;
		private unsafe void* m_pCbPropertyUserdata;
		private unsafe void* m_pCbReadUserdata;

		/// <summary>
		/// The constructor is private, so instances can only be created inside the class. Because
		/// the error fields are static, constructing one clears any error recorded before.
		/// </summary>
		private unsafe Wrapper()
		{
			m_nErrorCode = 0;
			m_strErrorText = "";
			m_adapter = null;
			m_cbConversion = null;
			m_pCbConversionUserdata = null;
			m_cbProperty = null;
			m_pCbPropertyUserdata = null;
			m_cbRead = null;
			m_pCbReadUserdata = null;
		}

		public static Wrapper Current
		{
			get { return m_current; }
		}

		/// <summary>
		/// Get the correct output type from EAdapterOutputType (managed version)
		/// </summary>
		/// <param name="outputType"></param>
		/// <returns></returns>
		private AdapterOutputType GetOutputType(EAdapterOutputType outputType)
		{
			AdapterOutputType result;
			// Clearing first lets the caller tell success from failure by reading m_nErrorCode
			// afterwards, since only the default branch sets it again.
			SetError(0, "");
			switch (outputType)
			{
				case EAdapterOutputType.AOUT_IMAGE_OR_TEXT:
					result = AdapterOutputType.ImageOrText;
					break;
				case EAdapterOutputType.AOUT_IMAGE:
					result = AdapterOutputType.Image;
					break;
				case EAdapterOutputType.AOUT_IMAGE_LETTERS:
					result = AdapterOutputType.ImageLetters;
					break;
				case EAdapterOutputType.AOUT_TEXT:
					result = AdapterOutputType.Text;
					break;
				case EAdapterOutputType.AOUT_CONVERT_TO_PDF_A:
					result = AdapterOutputType.ConvertToPdfA;
					break;
				case EAdapterOutputType.AOUT_KEEP_ORIGINAL_IMAGE_FORMAT:
					result = AdapterOutputType.KeepOriginalImageFormat;
					break;
				// An unknown value still yields ImageOrText, so callers must check the error code
				// instead of the result; FIFICheckConversion does this.
				default:
					result = AdapterOutputType.ImageOrText;
					SetError((int)FilterReturnCode.InvalidArgument, "Unknown output type");
					break;
			}
			return result;
		}

		/// <summary>
		/// Passes len straight to StringToBytes and only reinterprets the returned pointer as
		/// signed bytes.
		/// </summary>
		static unsafe sbyte* StringToCStr(String str, int* len)
		{
			return (sbyte*)StringToBytes(str, len);
		}

		// FIFI ERRORS

		private static int SetAdapterError(int rc)
		{
			if (m_current == null)
			{
				m_nErrorCode = rc;
				m_strErrorText = "";
			}
			else
			{
				if (m_current.m_adapter != null)
					m_nErrorCode = m_current.m_adapter.GetLastConversionError(ref m_strErrorText);
				else
				{
					m_nErrorCode = rc;
					m_strErrorText = "";
				}
			}
			return rc;
		}

		public static int SetError(int rc, String msg)
		{
			// Both branches store the same values, so the outcome does not depend on whether a
			// wrapper is current. Returning rc lets callers return this call directly.
			if (m_current == null)
			{
				m_nErrorCode = rc;
				m_strErrorText = msg;
			}
			else
			{
				m_nErrorCode = rc;
				m_strErrorText = msg;
			}
			return rc;
		}

		private static int SetExceptionError(int rc, Exception x)
		{
			// For an exception with message A whose inner exception has message B, the text
			// becomes "A : B", a line break and the outer stack trace. After that comes CAUSED BY
			// followed by the inner stack trace.
			String msg = x.Message;
			if (x.InnerException != null)
			{
				for (Exception inner = x.InnerException; inner != null; inner = inner.InnerException)
				{
					msg += " : ";
					msg += inner.Message;
				}
			}
			msg += "\r\n";
			msg += x.StackTrace;
			for (Exception inner = x.InnerException; inner != null; inner = inner.InnerException)
			{
				msg += "\r\nCAUSED BY:\r\n";
				msg += inner.StackTrace;
			}
			return SetError(rc, msg);
		}

		public int FIFIInitializeAdapter()
		{
			if (m_adapter == null)
				return SetError((int)FilterReturnCode.InitializationError, "The .NET adapter library is not loaded.");
			return SetAdapterError(m_adapter.InitializeAdapter());
		}

		/// <summary>
		/// With no adapter attached, uninitializing counts as success: the error state is cleared
		/// and 0 is returned.
		/// </summary>
		public int FIFIUninitializeAdapter()
		{
			if (m_adapter != null)
			{
				return SetAdapterError(m_adapter.UninitializeAdapter());
			}
			m_nErrorCode = 0;
			m_strErrorText = "";
			return m_nErrorCode;
		}

		// FIFI SETTINGS
		public unsafe int FIFISetConvertTextEncoding(sbyte* encoding)
		{
			if (m_adapter == null)
				return SetError((int)FilterReturnCode.InitializationError, "The .NET adapter library is not loaded.");
			// The encoding pointer is read as a null-terminated ANSI string before it is handed to
			// the adapter.
			String enc = System.Runtime.InteropServices.Marshal.PtrToStringAnsi(new IntPtr(encoding));
			return SetAdapterError(m_adapter.SetConvertTextEncoding(enc));
		}

		public unsafe int FIFISetAdapterProperty(sbyte* name, sbyte* value)
		{
			// Both strings are converted before the adapter check because either branch needs
			// them.
			String paramName = System.Runtime.InteropServices.Marshal.PtrToStringAnsi(new IntPtr(name));
			String paramValue = System.Runtime.InteropServices.Marshal.PtrToStringAnsi(new IntPtr(value));
			if (m_adapter == null)
			{
				// The value is buffered and reported as success with cleared error state, and this
				// method does not send it to any adapter.
				m_properties[paramName] = paramValue;
				return SetError(0, "");
			}
			return SetAdapterError(m_adapter.SetAdapterProperty(paramName, paramValue));
		}

		// CONVERSION

		/// <summary>
		/// Check if the file can be converted to the desired format
		/// </summary>
		/// <param name="outputType">type of output</param>
		/// <param name="filename">file to convert</param>
		/// <returns>FALSE if file CANNOT be converted</returns>
		public unsafe EConvertAbility FIFICheckConversion(EAdapterOutputType outputType, sbyte* filename)
		{
			if (m_adapter == null)
			{
				SetError((int)FilterReturnCode.InitializationError, "The .NET adapter library is not loaded.");
				return EConvertAbility.CA_ERROR;
			}
			AdapterOutputType t = GetOutputType(outputType);
			// GetOutputType reports an unknown type only through m_nErrorCode, so that is tested
			// here before the adapter is asked.
			if (m_nErrorCode == (int)FilterReturnCode.InvalidArgument)
				return EConvertAbility.CA_ERROR;
			SetError(0, "");
			String str = System.Runtime.InteropServices.Marshal.PtrToStringAnsi(new IntPtr(filename));
			// The filename is read as an ANSI string and checked against the mapped output type.
			ConvertAbility result = m_adapter.CheckConversion(t, str);
			if (result == ConvertAbility.Yes)
				return EConvertAbility.CA_SUCCESS;
			// Yes maps to success and No to error. Any other value becomes 1, so every other
			// negative or positive adapter result collapses to 1.
			if (result == ConvertAbility.No)
				return EConvertAbility.CA_ERROR;
			return (EConvertAbility)1;
		}

		public static int FIFIGetErrorCode()
		{
			// Every branch returns the same static code, so the value does not depend on a current
			// wrapper or an attached adapter.
			if (m_current != null)
			{
				if (m_current.m_adapter != null)
					return m_nErrorCode;
				else
					return m_nErrorCode;
			}
			else
				return m_nErrorCode;
		}
	}
}

using System;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Mivomex.Trip.FileFilter.ApiWrapper
{
	////////////////////////////////////////////////////////////////////////////////
	/// <summary>
	/// The half of the API wrapper that loads an adapter, runs its conversions and hands results,
	/// properties, reads and log output to the native callbacks.
	/// </summary>
	////////////////////////////////////////////////////////////////////////////////
	public partial class Wrapper
	{
		private unsafe void* m_cbConversion;
		private unsafe void* m_cbProperty;
		private unsafe void* m_cbRead;

		/// <summary>
		/// A NUL-terminated copy of str in unmanaged memory, in the encoding that
		/// Marshal.PtrToStringAnsi reads back; *len receives its byte count. Free it with
		/// Marshal.FreeHGlobal.
		/// </summary>
		static unsafe void* StringToBytes(String str, int* len)
		{
			void* p = Marshal.StringToHGlobalAnsi(str).ToPointer();
			*len = MemoryMarshal.CreateReadOnlySpanFromNullTerminated((byte*)p).Length;
			return p;
		}

		private static unsafe String CStrToString(sbyte* str)
		{
			return Marshal.PtrToStringAnsi(new IntPtr(str));
		}

		/// <summary>
		/// Loading the same file and class again makes the wrapper that holds that adapter current;
		/// either way, properties kept while no adapter was loaded are handed on. A failed load
		/// still leaves its new wrapper current, with no adapter.
		/// </summary>
		public static unsafe int FIFILoadDotnetFilter(sbyte* filename, sbyte* className)
		{
			String file = CStrToString(filename);
			String name = CStrToString(className);
			foreach (Wrapper loaded in m_instances)
			{
				if (loaded.m_adapter != null && file == CStrToString(loaded.m_pszAdapterFilename)
					&& name == CStrToString(loaded.m_pszAdapterClassName))
				{
					m_current = loaded;
					return loaded.HandOnProperties();
				}
			}

			int len;
			Wrapper wrapper = new Wrapper();
			wrapper.m_pszAdapterFilename = StringToCStr(file, &len);
			wrapper.m_pszAdapterClassName = StringToCStr(name, &len);
			m_instances.Add(wrapper);
			m_current = wrapper;

			Assembly assembly;
			try
			{
				assembly = Assembly.LoadFrom(file);
			}
			catch (Exception x)
			{
				return SetExceptionError((int)FilterReturnCode.CouldNotOpen, x);
			}
			try
			{
				wrapper.m_adapter = (FilterAdapter)Activator.CreateInstance(assembly.GetType(name, true));
			}
			catch (Exception x)
			{
				return SetExceptionError((int)FilterReturnCode.InitializationError, x);
			}

			wrapper.m_adapter.SetConversionCallback(wrapper.OnConversion, null);
			wrapper.m_adapter.SetPropertyCallback(wrapper.OnProperty, null);
			wrapper.m_adapter.SetLogCallback(OnLog, null);
			return wrapper.HandOnProperties();
		}

		/// <summary>
		/// Hands the properties kept while no adapter was loaded to this wrapper's adapter.
		/// </summary>
		private int HandOnProperties()
		{
			foreach (var property in m_properties)
				m_adapter.SetAdapterProperty(property.Key, property.Value);
			m_properties.Clear();
			return SetError(0, "");
		}

		/// <summary>
		/// Copies the last error text into errBuf as a C string cut to fit bufSize bytes.
		/// </summary>
		public static unsafe int FIFIGetError(sbyte* errBuf, int bufSize)
		{
			if (bufSize > 0)
			{
				int len;
				sbyte* text = StringToCStr(m_strErrorText ?? "", &len);
				len = Math.Min(len, bufSize - 1);
				Buffer.MemoryCopy(text, errBuf, bufSize, len);
				errBuf[len] = 0;
				Marshal.FreeHGlobal(new IntPtr(text));
			}
			return m_nErrorCode;
		}

		// FIFI CALLBACKS

		public unsafe int FIFISetConversionCallback(void* callback, void* userdata)
		{
			m_cbConversion = callback;
			m_pCbConversionUserdata = userdata;
			return SetError(0, "");
		}

		public unsafe int FIFISetPropertyCallback(void* callback, void* userdata)
		{
			m_cbProperty = callback;
			m_pCbPropertyUserdata = userdata;
			return SetError(0, "");
		}

		public unsafe int FIFISetReadCallback(void* callback, void* userdata)
		{
			m_cbRead = callback;
			m_pCbReadUserdata = userdata;
			return SetError(0, "");
		}

		/// <summary>
		/// Static, so it works with no adapter loaded; only messages whose level is at most
		/// loglevel reach the callback.
		/// </summary>
		public static unsafe int FIFISetLogCallback(void* callback, int loglevel)
		{
			m_pCbUserLog = callback;
			m_nLogLevel = loglevel;
			return SetError(0, "");
		}

		private unsafe void OnConversion(String mimetype, String filename, object data, int offset, int length, object userdata)
		{
			if (m_cbConversion == null)
				return;
			int len;
			sbyte* mime = StringToCStr(mimetype, &len);
			sbyte* name = StringToCStr(filename, &len);
			fixed (byte* bytes = (byte[])data)
			{
				((delegate* unmanaged[Cdecl]<sbyte*, sbyte*, void*, int, void*, void>)m_cbConversion)(
					mime, name, bytes + offset, length, m_pCbConversionUserdata);
			}
			Marshal.FreeHGlobal(new IntPtr(mime));
			Marshal.FreeHGlobal(new IntPtr(name));
		}

		private unsafe void OnProperty(String name, String value, object userdata)
		{
			if (m_cbProperty == null)
				return;
			int len;
			sbyte* pszName = StringToCStr(name, &len);
			sbyte* pszValue = StringToCStr(value, &len);
			((delegate* unmanaged[Cdecl]<sbyte*, sbyte*, void*, void>)m_cbProperty)(pszName, pszValue, m_pCbPropertyUserdata);
			Marshal.FreeHGlobal(new IntPtr(pszName));
			Marshal.FreeHGlobal(new IntPtr(pszValue));
		}

		private unsafe int OnRead(Conversion conv, Byte[] data, int offset, int count)
		{
			fixed (byte* bytes = data)
			{
				return ((delegate* unmanaged[Cdecl]<void*, int, void*, int>)m_cbRead)(bytes + offset, count, m_pCbReadUserdata);
			}
		}

		private static unsafe void OnLog(int loglevel, int errorcode, String msg, object userdata)
		{
			if (m_pCbUserLog == null || loglevel > m_nLogLevel)
				return;
			int len;
			sbyte* text = StringToCStr(msg, &len);
			((delegate* unmanaged[Cdecl]<int, int, sbyte*, void>)m_pCbUserLog)(loglevel, errorcode, text);
			Marshal.FreeHGlobal(new IntPtr(text));
		}

		// CONVERSION

		/// <summary>
		/// Records an exception from the adapter: a FileFilterException with its own code, any
		/// other with 2999.
		/// </summary>
		private static int SetAdapterExceptionError(Exception x)
		{
			FileFilterException fx = x as FileFilterException;
			return SetExceptionError(fx != null ? (int)fx.Code : (int)FilterReturnCode.Unknown, x);
		}

		/// <summary>
		/// Opens a conversion that reads through the native read callback when one is set, else
		/// from the file; returns its handle, or null with the error recorded.
		/// </summary>
		public unsafe void* FIFIConversionOpenFile(EAdapterOutputType outputType, sbyte* filename)
		{
			if (m_adapter == null)
			{
				SetError((int)FilterReturnCode.InitializationError, "The .NET adapter library is not loaded.");
				return null;
			}
			AdapterOutputType t = GetOutputType(outputType);
			if (m_nErrorCode == (int)FilterReturnCode.InvalidArgument)
				return null;
			String file = CStrToString(filename);
			try
			{
				Conversion conv = (m_cbRead != null)
					? new Conversion(t, file, OnRead, null)
					: new Conversion(t, file);
				m_adapter.OpenConversion(conv);
				return GCHandle.ToIntPtr(GCHandle.Alloc(conv)).ToPointer();
			}
			catch (Exception x)
			{
				SetAdapterExceptionError(x);
				return null;
			}
		}

		public unsafe int FIFIConvert(void* handle, sbyte* filename)
		{
			if (m_adapter == null)
				return SetError((int)FilterReturnCode.InitializationError, "The .NET adapter library is not loaded.");
			try
			{
				m_adapter.Convert((Conversion)GCHandle.FromIntPtr(new IntPtr(handle)).Target, CStrToString(filename));
				return SetError(0, "");
			}
			catch (Exception x)
			{
				return SetAdapterExceptionError(x);
			}
		}

		/// <summary>
		/// Closes the conversion and frees its handle, which is not valid afterwards.
		/// </summary>
		public unsafe int FIFIConversionClose(void* handle)
		{
			if (m_adapter == null)
				return SetError((int)FilterReturnCode.InitializationError, "The .NET adapter library is not loaded.");
			try
			{
				GCHandle h = GCHandle.FromIntPtr(new IntPtr(handle));
				Conversion conv = (Conversion)h.Target;
				h.Free();
				try
				{
					m_adapter.CloseConversion(conv);
				}
				finally
				{
					conv.Close();
				}
				return SetError(0, "");
			}
			catch (Exception x)
			{
				return SetAdapterExceptionError(x);
			}
		}
	}
}

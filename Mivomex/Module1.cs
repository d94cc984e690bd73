/*
 * Exposes static entry points that take native pointers and forward each call to Wrapper. Some
 * calls go to Wrapper's static members and the rest go to the instance held in Wrapper.Current.
 * Errors travel through Wrapper's static error code and text. SetError stores them and returns the
 * code, so int-returning entries hand that code straight back, and GetLastConversionErrorCode and
 * GetLastConversionError read the same stored state later. Entries that return an enum or a
 * pointer cannot carry the code, so their callers must query it after a failure. Pointer arguments
 * are passed on unchanged, and no entry here reads or converts them.
 */
using System;
using Mivomex.Trip.FileFilter;

/// <summary>
/// Entry points for the native filter. Each call except the load, version and error queries and the
/// log callback first checks that an adapter wrapper is current, and otherwise records error 2003 and
/// returns it.
/// </summary>
internal class Module1
{
    /// <summary>
    /// This calls a static member, so it needs no current wrapper and can be called before any
    /// adapter exists.
    /// </summary>
    internal unsafe static int LoadDotnetFilter(sbyte* filename, sbyte* className)
    {
        return Mivomex.Trip.FileFilter.ApiWrapper.Wrapper.FIFILoadDotnetFilter(filename, className);
    }

    internal static int InitializeAdapter()
    {
        // Current is read again on every call, so a missing wrapper is reported each time. The
        // value returned is the InitializationError code that SetError has just stored.
        if (Mivomex.Trip.FileFilter.ApiWrapper.Wrapper.Current == null)
        {
            return Mivomex.Trip.FileFilter.ApiWrapper.Wrapper.SetError((int)FilterReturnCode.InitializationError, "The .NET adapter library is not loaded.");
        }
        return Mivomex.Trip.FileFilter.ApiWrapper.Wrapper.Current.FIFIInitializeAdapter();
    }

    internal static int UninitializeAdapter()
    {
        if (Mivomex.Trip.FileFilter.ApiWrapper.Wrapper.Current == null)
        {
            return Mivomex.Trip.FileFilter.ApiWrapper.Wrapper.SetError((int)FilterReturnCode.InitializationError, "The .NET adapter library is not loaded.");
        }
        return Mivomex.Trip.FileFilter.ApiWrapper.Wrapper.Current.FIFIUninitializeAdapter();
    }

    /// <summary>
    /// Returns the constant 1 whatever the adapter state, so a caller can check the interface
    /// version before anything is loaded.
    /// </summary>
    internal static int GetAdapterApiVersion()
    {
        return 1;
    }

    /// <summary>
    /// Reads the static error state that later wrapper calls may overwrite, so it should be queried
    /// right after the call that failed.
    /// </summary>
    internal static int GetLastConversionErrorCode()
    {
        return Mivomex.Trip.FileFilter.ApiWrapper.Wrapper.FIFIGetErrorCode();
    }

    /// <summary>
    /// The buffer and size go to the wrapper untouched, and the message comes from the text stored
    /// alongside the code.
    /// </summary>
    internal unsafe static int GetLastConversionError(sbyte* errBuf, int bufSize)
    {
        return Mivomex.Trip.FileFilter.ApiWrapper.Wrapper.FIFIGetError(errBuf, bufSize);
    }

    internal unsafe static int SetConvertTextEncoding(sbyte* encoding)
    {
        if (Mivomex.Trip.FileFilter.ApiWrapper.Wrapper.Current == null)
        {
            return Mivomex.Trip.FileFilter.ApiWrapper.Wrapper.SetError((int)FilterReturnCode.InitializationError, "The .NET adapter library is not loaded.");
        }
        return Mivomex.Trip.FileFilter.ApiWrapper.Wrapper.Current.FIFISetConvertTextEncoding(encoding);
    }

    internal unsafe static int SetAdapterProperty(sbyte* name, sbyte* value)
    {
        if (Mivomex.Trip.FileFilter.ApiWrapper.Wrapper.Current == null)
        {
            return Mivomex.Trip.FileFilter.ApiWrapper.Wrapper.SetError((int)FilterReturnCode.InitializationError, "The .NET adapter library is not loaded.");
        }
        return Mivomex.Trip.FileFilter.ApiWrapper.Wrapper.Current.FIFISetAdapterProperty(name, value);
    }

    internal unsafe static EConvertAbility CheckConversion(EAdapterOutputType targetFormat, sbyte* filename)
    {
        if (Mivomex.Trip.FileFilter.ApiWrapper.Wrapper.Current == null)
        {
            // The error is recorded, but the enum result can only signal CA_ERROR. The caller gets
            // the InitializationError code through GetLastConversionErrorCode.
            Mivomex.Trip.FileFilter.ApiWrapper.Wrapper.SetError((int)FilterReturnCode.InitializationError, "The .NET adapter library is not loaded.");
            return EConvertAbility.CA_ERROR;
        }
        return Mivomex.Trip.FileFilter.ApiWrapper.Wrapper.Current.FIFICheckConversion(targetFormat, filename);
    }

    internal unsafe static void* ConversionOpenFile(EAdapterOutputType targetFormat, sbyte* filename)
    {
        if (Mivomex.Trip.FileFilter.ApiWrapper.Wrapper.Current == null)
        {
            Mivomex.Trip.FileFilter.ApiWrapper.Wrapper.SetError((int)FilterReturnCode.InitializationError, "The .NET adapter library is not loaded.");
            // A null handle is the only failure signal here, and the reason stays in the stored
            // error state.
            return null;
        }
        return Mivomex.Trip.FileFilter.ApiWrapper.Wrapper.Current.FIFIConversionOpenFile(targetFormat, filename);
    }

    /// <summary>
    /// The handle goes back to the wrapper as an opaque pointer, and nothing here checks that it
    /// came from ConversionOpenFile.
    /// </summary>
    internal unsafe static int ConversionClose(void* hFileConvHandle)
    {
        if (Mivomex.Trip.FileFilter.ApiWrapper.Wrapper.Current == null)
        {
            return Mivomex.Trip.FileFilter.ApiWrapper.Wrapper.SetError((int)FilterReturnCode.InitializationError, "The .NET adapter library is not loaded.");
        }
        return Mivomex.Trip.FileFilter.ApiWrapper.Wrapper.Current.FIFIConversionClose(hFileConvHandle);
    }

    internal unsafe static int Convert(void* hFileConvHandle, sbyte* filename)
    {
        if (Mivomex.Trip.FileFilter.ApiWrapper.Wrapper.Current == null)
        {
            return Mivomex.Trip.FileFilter.ApiWrapper.Wrapper.SetError((int)FilterReturnCode.InitializationError, "The .NET adapter library is not loaded.");
        }
        return Mivomex.Trip.FileFilter.ApiWrapper.Wrapper.Current.FIFIConvert(hFileConvHandle, filename);
    }

    /// <summary>
    /// This setter and the two after it pass the callback and userdata on as opaque pointers. This
    /// class neither calls the callback nor reads the userdata.
    /// </summary>
    internal unsafe static int SetConversionCallback(void* callback, void* userdata)
    {
        if (Mivomex.Trip.FileFilter.ApiWrapper.Wrapper.Current == null)
        {
            return Mivomex.Trip.FileFilter.ApiWrapper.Wrapper.SetError((int)FilterReturnCode.InitializationError, "The .NET adapter library is not loaded.");
        }
        return Mivomex.Trip.FileFilter.ApiWrapper.Wrapper.Current.FIFISetConversionCallback(callback, userdata);
    }

    internal unsafe static int SetPropertyCallback(void* callback, void* userdata)
    {
        if (Mivomex.Trip.FileFilter.ApiWrapper.Wrapper.Current == null)
        {
            return Mivomex.Trip.FileFilter.ApiWrapper.Wrapper.SetError((int)FilterReturnCode.InitializationError, "The .NET adapter library is not loaded.");
        }
        return Mivomex.Trip.FileFilter.ApiWrapper.Wrapper.Current.FIFISetPropertyCallback(callback, userdata);
    }

    internal unsafe static int SetReadCallback(void* callback, void* userdata)
    {
        if (Mivomex.Trip.FileFilter.ApiWrapper.Wrapper.Current == null)
        {
            return Mivomex.Trip.FileFilter.ApiWrapper.Wrapper.SetError((int)FilterReturnCode.InitializationError, "The .NET adapter library is not loaded.");
        }
        return Mivomex.Trip.FileFilter.ApiWrapper.Wrapper.Current.FIFISetReadCallback(callback, userdata);
    }

    /// <summary>
    /// Like the error queries, this works with no adapter loaded.
    /// </summary>
    internal unsafe static int SetLogCallback(void* callback, int loglevel)
    {
        return Mivomex.Trip.FileFilter.ApiWrapper.Wrapper.FIFISetLogCallback(callback, loglevel);
    }
}

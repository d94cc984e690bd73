/*
 * Calls Module1 the way the native engine would and records every callback it receives as a line
 * of text in s_got, which the assertions compare. The unmanaged callbacks are static, so they
 * share static fields. The constructor resets the current wrapper and the log callback through
 * reflection and clears s_got. The helpers copy strings to ANSI C strings for each call and free
 * them afterwards. LoadTestAdapter registers the conversion and property callbacks with userdata 7
 * and 8. ConvertFile runs open, convert and close, and returns the first failure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using Mivomex.Trip.FileFilter.ApiWrapper;
using Xunit;

namespace Mivomex.Tests
{
    /// <summary>
    /// Calls Module1 as the native engine does. The bridge's state is static, so these tests share one
    /// class and start with no current wrapper.
    /// </summary>
    public unsafe class BridgeTests
    {
        /// <summary>
        /// Each callback adds one line: a result looks like "text/plain|name|text|7" and a property
        /// looks like "size=12|8".
        /// </summary>
        private static readonly List<string> s_got = new List<string>();
        /// <summary>
        /// The bytes OnRead hands out, and s_nRead is how many it has already given.
        /// </summary>
        private static byte[] s_source;
        private static int s_nRead;
        /// <summary>
        /// Read before ConversionClose, so a close that succeeds cannot replace the text of a
        /// failed conversion.
        /// </summary>
        private static string s_strError;

        public BridgeTests()
        {
            // Only m_current is reset. Wrappers in m_instances stay, so a later Load of
            // TestAdapter can reuse one, and properties kept in m_properties carry over between
            // tests.
            typeof(Wrapper).GetField("m_current", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            // Removes a log callback that an earlier test may have set.
            Module1.SetLogCallback(null, 0);
            s_got.Clear();
        }

        [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
        private static void OnConversion(sbyte* mimetype, sbyte* filename, void* data, int length, void* userdata)
        {
            // The userdata pointer is printed as a number, so a registration with (void*)7 shows
            // up as "|7".
            s_got.Add(new string(mimetype) + "|" + new string(filename) + "|"
                + Encoding.UTF8.GetString((byte*)data, length) + "|" + (long)userdata);
        }

        [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
        private static void OnProperty(sbyte* name, sbyte* value, void* userdata)
        {
            s_got.Add(new string(name) + "=" + new string(value) + "|" + (long)userdata);
        }

        [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
        private static int OnRead(void* buffer, int count, void* userdata)
        {
            // Hands out at most count bytes. With 15 source bytes, the first call gets all 15 and
            // every later call gets 0, which ends the read.
            int n = Math.Min(count, s_source.Length - s_nRead);
            Marshal.Copy(s_source, s_nRead, new IntPtr(buffer), n);
            s_nRead += n;
            return n;
        }

        [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
        private static void OnLog(int loglevel, int errorcode, sbyte* msg)
        {
            s_got.Add("log " + loglevel + " " + errorcode + " " + new string(msg));
        }

        private static int Call(Func<IntPtr, IntPtr, int> entry, string a, string b = "")
        {
            // Both strings are copied even when the entry point ignores the second, and both are
            // freed once the call returns.
            IntPtr pa = Marshal.StringToHGlobalAnsi(a), pb = Marshal.StringToHGlobalAnsi(b);
            int rc = entry(pa, pb);
            Marshal.FreeHGlobal(pa);
            Marshal.FreeHGlobal(pb);
            return rc;
        }

        private static int Load(string file, string className)
        {
            return Call((f, c) => Module1.LoadDotnetFilter((sbyte*)f, (sbyte*)c), file, className);
        }

        /// <summary>
        /// Loads TestAdapter with no read callback and no "fail" property left by another test.
        /// </summary>
        private static int LoadTestAdapter()
        {
            int rc = Load(typeof(TestAdapter).Assembly.Location, typeof(TestAdapter).FullName);
            // Clears a "fail" value that another test may have left on a reused adapter.
            SetProperty("fail", "");
            // With no read callback, conversions read from the named file.
            Module1.SetReadCallback(null, null);
            // The userdata values 7 and 8 are markers that come back through OnConversion and
            // OnProperty.
            Module1.SetConversionCallback((void*)(delegate* unmanaged[Cdecl]<sbyte*, sbyte*, void*, int, void*, void>)&OnConversion, (void*)7);
            Module1.SetPropertyCallback((void*)(delegate* unmanaged[Cdecl]<sbyte*, sbyte*, void*, void>)&OnProperty, (void*)8);
            return rc;
        }

        private static int SetProperty(string name, string value)
        {
            return Call((n, v) => Module1.SetAdapterProperty((sbyte*)n, (sbyte*)v), name, value);
        }

        private static int Check(EAdapterOutputType type, string file)
        {
            // Gives CheckConversion's answer as an int: 0 for yes, -1 for no or error, 1 for
            // maybe.
            return Call((f, unused) => (int)Module1.CheckConversion(type, (sbyte*)f), file);
        }

        /// <summary>
        /// Opens, converts and closes file as the engine does, returning the first non-zero code;
        /// its text is kept in s_strError.
        /// </summary>
        private static int ConvertFile(EAdapterOutputType type, string file)
        {
            IntPtr name = Marshal.StringToHGlobalAnsi(file);
            void* handle = Module1.ConversionOpenFile(type, (sbyte*)name);
            // A failed open returns only null, so its code is fetched separately.
            int rc = (handle == null) ? Module1.GetLastConversionErrorCode() : Module1.Convert(handle, (sbyte*)name);
            s_strError = ErrorText(1000);
            // Close runs whenever a handle was opened, but its error counts only when everything
            // before it succeeded.
            if (handle != null && Module1.ConversionClose(handle) != 0 && rc == 0)
                rc = Module1.GetLastConversionErrorCode();
            Marshal.FreeHGlobal(name);
            return rc;
        }

        private static string ErrorText(int size)
        {
            // The text is cut to size - 1 characters, so a size of 6 turns "Could not load..."
            // into "Could".
            sbyte* buffer = stackalloc sbyte[size];
            Module1.GetLastConversionError(buffer, size);
            return new string(buffer);
        }

        [Fact]
        public void EveryEntryPointAnswers2003BeforeAnyLoad()
        {
            // Before any load, the test expects every call that needs a wrapper to fail with 2003.
            Assert.Equal(2003, Module1.InitializeAdapter());
            Assert.Equal(2003, Module1.UninitializeAdapter());
            Assert.Equal(2003, Call((e, unused) => Module1.SetConvertTextEncoding((sbyte*)e), "utf-8"));
            Assert.Equal(2003, SetProperty("a", "b"));
            // CheckConversion returns -1 and leaves 2003 as the last code.
            Assert.Equal(-1, Check(EAdapterOutputType.AOUT_TEXT, "a.txt"));
            Assert.Equal(2003, Module1.GetLastConversionErrorCode());
            Assert.Equal(2003, ConvertFile(EAdapterOutputType.AOUT_TEXT, "a.txt"));
            Assert.Equal(2003, Module1.Convert(null, null));
            Assert.Equal(2003, Module1.ConversionClose(null));
            Assert.Equal(2003, Module1.SetConversionCallback(null, null));
            Assert.Equal(2003, Module1.SetPropertyCallback(null, null));
            Assert.Equal(2003, Module1.SetReadCallback(null, null));
            Assert.Equal("The .NET adapter library is not loaded.", ErrorText(100));
            // The API version and the log callback answer even without a wrapper.
            Assert.Equal(1, Module1.GetAdapterApiVersion());
            Assert.Equal(0, Module1.SetLogCallback(null, 5));
        }

        [Fact]
        public void LoadingTheSameAdapterAgainMakesItsWrapperCurrent()
        {
            Assert.Equal(0, LoadTestAdapter());
            Wrapper first = Wrapper.Current;
            // A failed load still makes its new, adapter-less wrapper current.
            Assert.NotEqual(0, Load(typeof(TestAdapter).Assembly.Location, "Mivomex.Tests.NoSuchClass"));
            Assert.NotSame(first, Wrapper.Current);
            // Loading the same file and class again finds the first wrapper among those that hold
            // an adapter.
            Assert.Equal(0, LoadTestAdapter());
            Assert.Same(first, Wrapper.Current);
        }

        [Fact]
        public void AFailedLoadGivesItsErrorAndKeepsPropertiesForTheNextAdapter()
        {
            // An assembly that cannot be loaded gives 2011, and the error text names the path.
            Assert.Equal(2011, Load("/no/such/adapter.dll", "A"));
            Assert.Contains("adapter.dll", ErrorText(1000));
            // BridgeTests exists in that assembly but is not a FilterAdapter, so the cast fails
            // and gives 2003.
            Assert.Equal(2003, Load(typeof(TestAdapter).Assembly.Location, typeof(BridgeTests).FullName));
            Assert.StartsWith("Unable to cast", ErrorText(1000));
            Assert.Equal(2003, Load(typeof(TestAdapter).Assembly.Location, "Mivomex.Tests.NoSuchClass"));
            Assert.Equal("Could", ErrorText(6));
            Assert.NotNull(Wrapper.Current);
            // The current wrapper has no adapter, so initializing fails but uninitializing
            // succeeds.
            Assert.Equal(2003, Module1.InitializeAdapter());
            Assert.Equal(0, Module1.UninitializeAdapter());

            // With no adapter loaded, the property is kept and reported as success, then handed to
            // the next adapter that loads.
            Assert.Equal(0, SetProperty("fail", "other"));
            Assert.Equal(0, Load(typeof(TestAdapter).Assembly.Location, typeof(TestAdapter).FullName));
            // The "other" failure is expected to be an exception without its own code, which maps
            // to 2999.
            Assert.Equal(2999, ConvertFile(EAdapterOutputType.AOUT_TEXT, "a.txt"));
            Assert.StartsWith("Broken a.txt\r\n", s_strError);
        }

        [Fact]
        public void AnAdaptersExceptionGivesItsCodeAndText()
        {
            LoadTestAdapter();
            SetProperty("fail", "filter");
            // The "filter" failure carries its own code, 2020, and the text starts with the
            // message followed by the stack trace.
            Assert.Equal(2020, ConvertFile(EAdapterOutputType.AOUT_TEXT, "b.txt"));
            Assert.StartsWith("Cannot convert b.txt\r\n", s_strError);
        }

        [Fact]
        public void InitializeUninitializeAndTheApiVersion()
        {
            LoadTestAdapter();
            // An unknown encoding is rejected with 2001, and the text names it.
            Assert.Equal(2001, Call((e, unused) => Module1.SetConvertTextEncoding((sbyte*)e), "no-such-encoding"));
            Assert.Contains("no-such-encoding", ErrorText(1000));
            Assert.Equal(0, Module1.InitializeAdapter());
            Assert.Equal(0, Module1.GetLastConversionErrorCode());
            Assert.Equal(0, Module1.UninitializeAdapter());
            Assert.Equal(0, Call((e, unused) => Module1.SetConvertTextEncoding((sbyte*)e), "iso-8859-1"));
            Assert.Equal(1, Module1.GetAdapterApiVersion());
        }

        [Fact]
        public void CheckConversionMapsTheAdaptersAnswer()
        {
            LoadTestAdapter();
            Assert.Equal(0, Check(EAdapterOutputType.AOUT_TEXT, "a.txt"));
            Assert.Equal(-1, Check(EAdapterOutputType.AOUT_IMAGE, "a.pdf"));
            // TestAdapter's answer here is neither yes nor no, so it collapses to 1.
            Assert.Equal(1, Check(EAdapterOutputType.AOUT_KEEP_ORIGINAL_IMAGE_FORMAT, "a.dat"));
            // Output type 99 is not a known value, so CheckConversion returns -1 and sets 2001,
            // and opening a conversion fails the same way.
            Assert.Equal(-1, Check((EAdapterOutputType)99, "a.txt"));
            Assert.Equal(2001, Module1.GetLastConversionErrorCode());
            Assert.Equal(2001, ConvertFile((EAdapterOutputType)99, "a.txt"));
        }

        [Fact]
        public void AConversionDeliversResultsAndPropertiesFromAFile()
        {
            LoadTestAdapter();
            string file = Path.GetTempFileName();
            // File.WriteAllText writes UTF-8 without a BOM, and é takes 2 bytes, so the 11
            // characters give size=12.
            File.WriteAllText(file, "h\u00e9llo world");
            Assert.Equal(0, ConvertFile(EAdapterOutputType.AOUT_TEXT, file));
            File.Delete(file);
            Assert.Equal(new[] { "text/plain|" + Path.GetFileName(file) + "|h\u00e9llo world|7", "size=12|8" }, s_got);
        }

        [Fact]
        public void AConversionReadsThroughTheReadCallback()
        {
            LoadTestAdapter();
            s_source = Encoding.UTF8.GetBytes("from the engine");
            s_nRead = 0;
            Module1.SetReadCallback((void*)(delegate* unmanaged[Cdecl]<void*, int, void*, int>)&OnRead, null);
            // "engine:doc" is not a file: all 15 bytes come from OnRead.
            Assert.Equal(0, ConvertFile(EAdapterOutputType.AOUT_TEXT, "engine:doc"));
            Assert.Equal(new[] { "text/plain|engine:doc|from the engine|7", "size=15|8" }, s_got);
        }

        [Fact]
        public void OnlyMessagesUpToTheLogLevelReachTheLogCallback()
        {
            LoadTestAdapter();
            void* log = (void*)(delegate* unmanaged[Cdecl]<int, int, sbyte*, void>)&OnLog;
            // At level 2 only messages of level 2 or lower pass. The empty level-2 lines are
            // resets to success, and the level-5 "converted" line appears only after the level is
            // raised.
            Module1.SetLogCallback(log, 2);
            ConvertFile(EAdapterOutputType.AOUT_TEXT, "/dev/null");
            SetProperty("fail", "filter");
            ConvertFile(EAdapterOutputType.AOUT_TEXT, "c.txt");
            Module1.SetLogCallback(log, 5);
            SetProperty("fail", "");
            ConvertFile(EAdapterOutputType.AOUT_TEXT, "/dev/null");
            Assert.Equal(new[] { "log 2 0 ", "log 2 2020 Cannot convert c.txt", "log 2 0 ", "log 5 0 converted /dev/null" },
                s_got.FindAll(line => line.StartsWith("log")));
        }

        [Fact]
        public void TheExampleTextAdapterConvertsOnlyOnceInitialized()
        {
            // PlainTextAdapter is loaded without InitializeAdapter, and its callbacks get null
            // userdata, so the lines end in "|0".
            Assert.Equal(0, Load(typeof(TextAdapter.PlainTextAdapter).Assembly.Location, "TextAdapter.PlainTextAdapter"));
            Module1.SetConversionCallback((void*)(delegate* unmanaged[Cdecl]<sbyte*, sbyte*, void*, int, void*, void>)&OnConversion, null);
            Module1.SetPropertyCallback((void*)(delegate* unmanaged[Cdecl]<sbyte*, sbyte*, void*, void>)&OnProperty, null);
            string file = Path.GetTempFileName();
            File.WriteAllText(file, "one\ntwo\n");
            Assert.Equal(0, Check(EAdapterOutputType.AOUT_TEXT, "a.txt"));
            Assert.Equal(-1, Check(EAdapterOutputType.AOUT_IMAGE, "a.txt"));
            // A name with no extension gets Maybe, which becomes 1.
            Assert.Equal(1, Check(EAdapterOutputType.AOUT_TEXT, "README"));
            // OpenConversion refuses before InitializeAdapter, with 2003.
            Assert.Equal(2003, ConvertFile(EAdapterOutputType.AOUT_TEXT, file));
            Module1.InitializeAdapter();
            // Once initialized, a non-text output type fails with 2010.
            Assert.Equal(2010, ConvertFile(EAdapterOutputType.AOUT_IMAGE, file));
            Assert.Equal(0, ConvertFile(EAdapterOutputType.AOUT_TEXT, file));
            Module1.UninitializeAdapter();
            File.Delete(file);
            // "one\ntwo\n" splits into 3 parts, and the trailing newline removes one, giving
            // lines=2.
            Assert.Equal(new[] { "text/plain|" + Path.GetFileName(file) + "|one\ntwo\n|0", "lines=2|0" }, s_got);
        }
    }
}

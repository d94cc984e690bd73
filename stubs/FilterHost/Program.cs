// A stand-in for the native filter engine, which is a host program this project does not have: it
// does the engine's part through the bridge's Module1 entry points and prints what comes back.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;

namespace FilterHost
{
    /// <summary>
    /// Usage: FilterHost ADAPTER.dll CLASS [--read] [--encoding=NAME] [NAME=VALUE ...] FILE ...
    /// With --read the host feeds each file's bytes to the adapter through its read callback.
    /// </summary>
    internal static unsafe class Program
    {
        private static FileStream s_file;
        private static int s_nFailures;

        [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
        private static void OnLog(int loglevel, int errorcode, sbyte* msg)
        {
            // The adapter also logs each reset to success, with no message; those are left out.
            if (*msg != 0)
            {
                Console.WriteLine("log " + loglevel + " [" + errorcode + "] " + new string(msg));
            }
        }

        [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
        private static void OnConversion(sbyte* mimetype, sbyte* filename, void* data, int length, void* userdata)
        {
            Console.WriteLine("result " + new string(mimetype) + " " + new string(filename) + ", " + length + " bytes:");
            Console.WriteLine(Encoding.UTF8.GetString((byte*)data, length));
        }

        [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
        private static void OnProperty(sbyte* name, sbyte* value, void* userdata)
        {
            Console.WriteLine("property " + new string(name) + " = " + new string(value));
        }

        [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
        private static int OnRead(void* buffer, int count, void* userdata)
        {
            return s_file.Read(new Span<byte>(buffer, count));
        }

        /// <summary>
        /// A C string for the engine's calls; the host keeps it until it ends.
        /// </summary>
        private static sbyte* CStr(string str)
        {
            return (sbyte*)Marshal.StringToHGlobalAnsi(str);
        }

        /// <summary>
        /// Prints a non-zero code with the text of the last error.
        /// </summary>
        private static int Report(string call, int rc)
        {
            if (rc != 0)
            {
                sbyte* text = stackalloc sbyte[4096];
                Module1.GetLastConversionError(text, 4096);
                Console.WriteLine(call + " failed with " + rc + ": " + new string(text));
                s_nFailures++;
            }
            return rc;
        }

        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("Usage: FilterHost ADAPTER.dll CLASS [--read] [--encoding=NAME] [NAME=VALUE ...] FILE ...");
                return 2;
            }
            Module1.SetLogCallback((void*)(delegate* unmanaged[Cdecl]<int, int, sbyte*, void>)&OnLog, 5);
            if (Report("LoadDotnetFilter", Module1.LoadDotnetFilter(CStr(args[0]), CStr(args[1]))) != 0)
            {
                return 1;
            }

            bool read = false;
            List<string> files = new List<string>();
            for (int i = 2; i < args.Length; i++)
            {
                int eq = args[i].IndexOf('=');
                if (args[i] == "--read")
                    read = true;
                else if (args[i].StartsWith("--encoding="))
                    Report("SetConvertTextEncoding", Module1.SetConvertTextEncoding(CStr(args[i].Substring(eq + 1))));
                else if (eq > 0)
                    Report("SetAdapterProperty", Module1.SetAdapterProperty(CStr(args[i].Substring(0, eq)), CStr(args[i].Substring(eq + 1))));
                else
                    files.Add(args[i]);
            }

            Report("InitializeAdapter", Module1.InitializeAdapter());
            Module1.SetConversionCallback((void*)(delegate* unmanaged[Cdecl]<sbyte*, sbyte*, void*, int, void*, void>)&OnConversion, null);
            Module1.SetPropertyCallback((void*)(delegate* unmanaged[Cdecl]<sbyte*, sbyte*, void*, void>)&OnProperty, null);
            if (read)
            {
                Module1.SetReadCallback((void*)(delegate* unmanaged[Cdecl]<void*, int, void*, int>)&OnRead, null);
            }

            foreach (string file in files)
            {
                sbyte* name = CStr(file);
                EConvertAbility ability = Module1.CheckConversion(EAdapterOutputType.AOUT_TEXT, name);
                Console.WriteLine(file + ": CheckConversion " + (int)ability);
                Report("CheckConversion", Module1.GetLastConversionErrorCode());
                if (ability == EConvertAbility.CA_ERROR)
                    continue;
                if (read)
                    s_file = File.OpenRead(file);
                void* handle = Module1.ConversionOpenFile(EAdapterOutputType.AOUT_TEXT, name);
                if (handle == null)
                {
                    Report("ConversionOpenFile", Module1.GetLastConversionErrorCode());
                }
                else
                {
                    Report("Convert", Module1.Convert(handle, name));
                    Report("ConversionClose", Module1.ConversionClose(handle));
                }
                s_file?.Close();
            }

            Report("UninitializeAdapter", Module1.UninitializeAdapter());
            return s_nFailures == 0 ? 0 : 1;
        }
    }
}

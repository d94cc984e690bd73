/*
 * Checks the file filter adapter base through TestAdapter and the Conversion class: property
 * storage, text-encoding selection, error logging and codes, the default CheckConversion, how each
 * result and property overload reaches its callback, and how a conversion reads from a local file
 * or from a caller's reader. Every test works on its own adapter or conversion, and temporary
 * files are deleted at the end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Mivomex.Trip.FileFilter;
using Xunit;

namespace Mivomex.Tests
{
    public class FileFilterTests
    {
        [Fact]
        public void PropertiesAreStoredOverwrittenAndANullNameIsUnknown()
        {
            TestAdapter a = new TestAdapter();
            a.SetAdapterProperty("p", "1");
            // Overwriting returns 0 and the newer value is read back; an unknown name reads null
            // and a null name returns 2999.
            Assert.Equal(0, a.SetAdapterProperty("p", "2"));
            Assert.True(a.HasAdapterProperty("p"));
            Assert.Equal("2", a.GetAdapterProperty("p"));
            Assert.Null(a.GetAdapterProperty("q"));
            Assert.Equal(2999, a.SetAdapterProperty(null, "x"));
        }

        [Fact]
        public void AnUnknownTextEncodingKeepsTheEarlierOne()
        {
            TestAdapter a = new TestAdapter();
            // UTF-8 is the default; an unrecognised name returns 2001 and keeps the Latin-1
            // setting from the previous call.
            Assert.Equal(Encoding.UTF8, a.ConvertTextEncoding);
            Assert.Equal(0, a.SetConvertTextEncoding("iso-8859-1"));
            Assert.Equal(Encoding.Latin1.WebName, a.ConvertTextEncoding.WebName);
            Assert.Equal(2001, a.SetConvertTextEncoding("no-such-encoding"));
            Assert.Equal(Encoding.Latin1.WebName, a.ConvertTextEncoding.WebName);
        }

        [Fact]
        public void ErrorsAreLoggedAtLevelTwoAndThrownWithTheirCode()
        {
            TestAdapter a = new TestAdapter();
            List<string> log = new List<string>();
            a.SetLogCallback((level, code, msg, userdata) => log.Add(level + " " + code + " " + msg + " " + userdata), "u");
            Assert.Equal(2020, a.Fail(FilterReturnCode.ConversionError, "bad"));
            // Unlike the connector framework, a Success call is logged too, as "2 0  u" with the
            // empty message between two spaces.
            a.Fail(FilterReturnCode.Success, "");
            // ThrowError logs at level 2, throws with the enum code and records it for
            // GetLastConversionError.
            FileFilterException ex = Assert.Throws<FileFilterException>(() => a.Throw(FilterReturnCode.HighlightError, "dim"));
            Assert.Equal(FilterReturnCode.HighlightError, ex.Code);
            Assert.Equal(new[] { "2 2020 bad u", "2 0  u", "2 2021 dim u" }, log);
            string msg = null;
            Assert.Equal(2021, a.GetLastConversionError(ref msg));
            Assert.Equal("dim", msg);

            // A 65535-character debug message reaches the log cut to 65534, at level 5 with code
            // 0.
            a.LogDebug(new string('x', 65535));
            Assert.Equal("5 0 " + new string('x', 65534) + " u", log[3]);
        }

        [Fact]
        public void BaseCheckConversionRefusesAndReportsSuccess()
        {
            TestAdapter a = new TestAdapter();
            // The base implementation answers No and resets the last error code from the earlier
            // Unknown to 0.
            a.Fail(FilterReturnCode.Unknown, "old");
            Assert.Equal(ConvertAbility.No, a.CheckConversion(AdapterOutputType.Text, "a.pdf"));
            Assert.Equal(0, a.GetLastConversionErrorCode());
        }

        [Fact]
        public void ResultsAndPropertiesReachTheCallbacks()
        {
            TestAdapter a = new TestAdapter();
            // Without a conversion callback a result does not throw.
            a.Result("no callback yet");
            List<string> got = new List<string>();
            a.SetConversionCallback((mime, file, data, offset, length, userdata) =>
                got.Add(mime + "|" + file + "|" + Encoding.UTF8.GetString((byte[])data, offset, length) + "|" + userdata), "c");
            a.SetPropertyCallback((name, value, userdata) => got.Add(name + "=" + value + "|" + userdata), "p");
            byte[] bytes = Encoding.UTF8.GetBytes("abcdef");
            // Overloads without a MIME type report text/plain and an empty file name; the offset
            // form with 2 and 3 delivers "cde", a null array produces no callback at all, and the
            // string form decodes back intact as UTF-8.
            a.Result("text/html", "a.html", bytes);
            a.Result("text/xml", "a.xml", "\u00e9t\u00e9");
            a.Result(bytes);
            a.Result(bytes, 2, 3);
            a.Result(null, 0, 0);
            a.Result("text");
            a.Property("title", "T");
            Assert.Equal(new[] {
                "text/html|a.html|abcdef|c", "text/xml|a.xml|\u00e9t\u00e9|c", "text/plain||abcdef|c",
                "text/plain||cde|c", "text/plain||text|c", "title=T|p" }, got);
        }

        [Fact]
        public void DefaultReaderReadsTheFileToItsEndAndAgainAfterClose()
        {
            string file = Path.GetTempFileName();
            File.WriteAllText(file, "hello");
            // The two-argument constructor reads the named file itself and leaves UserData null.
            Conversion conv = new Conversion(AdapterOutputType.Text, file);
            Assert.True(conv.IsLocalFile);
            Assert.Null(conv.UserData);
            byte[] buffer = new byte[8];
            // Five bytes of "hello", then 0 at the end; after Close the next read starts again
            // from the beginning, and repeated Close calls do not throw.
            Assert.Equal(5, conv.Read(buffer, 0, 8));
            Assert.Equal(0, conv.Read(buffer, 0, 8));
            conv.Close();
            Assert.Equal(3, conv.Read(buffer, 0, 3));
            conv.Close();
            conv.Close();
            File.Delete(file);
        }

        [Fact]
        public void CallersReaderIsUsedAndANullReaderCannotOpen()
        {
            // The caller's reader receives the conversion itself, so it can read the boxed
            // UserData; such a conversion is not a local file.
            Conversion conv = new Conversion(AdapterOutputType.Html, "remote:doc",
                (c, data, offset, count) => { data[offset] = (byte)c.UserData; return 1; }, (byte)7);
            Assert.False(conv.IsLocalFile);
            byte[] buffer = new byte[2];
            Assert.Equal(1, conv.Read(buffer, 1, 1));
            Assert.Equal(7, buffer[1]);

            // With no reader, CanRead is false and Read throws CouldNotOpen instead of returning
            // 0.
            Conversion none = new Conversion(AdapterOutputType.Text, "x", null, null);
            Assert.False(none.CanRead);
            Assert.Equal(FilterReturnCode.CouldNotOpen, Assert.Throws<FileFilterException>(() => none.Read(buffer, 0, 1)).Code);
        }
    }
}

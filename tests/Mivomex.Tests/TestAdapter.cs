/*
 * Gives the file filter tests an adapter whose protected helpers are reachable through public
 * wrappers and whose Convert behaves in a few predictable ways. Convert either fails as the "fail"
 * property asks or drains the conversion's reader and reports the bytes and their count through
 * the result and property callbacks.
 */
using System;
using System.IO;
using Mivomex.Trip.FileFilter;

namespace Mivomex.Tests
{
    /// <summary>
    /// Stands for an adapter writer's subclass: .txt files can be converted, .dat ones maybe; Convert
    /// hands the document's bytes back and its size as a property, or fails as the "fail" property says.
    /// </summary>
    public class TestAdapter : FilterAdapter
    {
        /// <summary>
        /// Each wrapper forwards to one protected base member unchanged.
        /// </summary>
        public int Fail(FilterReturnCode code, string msg) { return SetError(code, msg); }
        public void Throw(FilterReturnCode code, string msg) { ThrowError(code, msg); }
        public void Result(string mimetype, string filename, byte[] data) { AddConversionResult(mimetype, filename, data); }
        public void Result(string mimetype, string filename, string data) { AddConversionResult(mimetype, filename, data); }
        public void Result(byte[] data) { AddConversionResult(data); }
        public void Result(byte[] data, int offset, int length) { AddConversionResult(data, offset, length); }
        public void Result(string data) { AddConversionResult(data); }
        public void Property(string name, string value) { AddExtractedProperty(name, value); }

        public override ConvertAbility CheckConversion(AdapterOutputType targetFormat, string filename)
        {
            // EndsWith here is case-sensitive, so "a.TXT" and any other name fall to the base,
            // which answers No.
            if (filename.EndsWith(".txt"))
                return ConvertAbility.Yes;
            if (filename.EndsWith(".dat"))
                return ConvertAbility.Maybe;
            return base.CheckConversion(targetFormat, filename);
        }

        /// <summary>
        /// Nothing is opened or closed here; reading is left to the Conversion's own reader.
        /// </summary>
        public override void OpenConversion(Conversion conv) { }
        public override void CloseConversion(Conversion conv) { }

        public override void Convert(Conversion conv, string filename)
        {
            // "filter" raises a FileFilterException with ConversionError, while "other" raises a
            // plain InvalidOperationException.
            if (GetAdapterProperty("fail") == "filter")
                ThrowError(FilterReturnCode.ConversionError, "Cannot convert " + filename);
            if (GetAdapterProperty("fail") == "other")
                throw new InvalidOperationException("Broken " + filename);
            MemoryStream all = new MemoryStream();
            byte[] buffer = new byte[3];
            // Reads three bytes at a time until Read returns 0; "hello" arrives as 3, then 2, then
            // 0.
            for (int n = conv.Read(buffer, 0, 3); n > 0; n = conv.Read(buffer, 0, 3))
                all.Write(buffer, 0, n);
            LogDebug("converted " + filename);
            // The result carries only the file name without its directory, and the size property
            // is the byte count in decimal.
            AddConversionResult("text/plain", Path.GetFileName(filename), all.ToArray());
            AddExtractedProperty("size", all.Length.ToString());
        }
    }
}

using System;
using System.IO;
using Mivomex.Trip.FileFilter;

namespace TextAdapter
{

/// <summary>
/// <para>Converts plain text files to text, decoded with the adapter's text encoding, and extracts
/// their line count as the property "lines".</para>
/// </summary>
public class PlainTextAdapter : FilterAdapter
{
	private bool m_bInitialized;

	public override int InitializeAdapter()
		{
		m_bInitialized = true;
		return base.InitializeAdapter();
		}

	public override int UninitializeAdapter()
		{
		m_bInitialized = false;
		return base.UninitializeAdapter();
		}

	/// <summary>
	/// A .txt file converts to text; a file with no extension might be text.
	/// </summary>
	public override ConvertAbility CheckConversion(AdapterOutputType targetFormat, string filename)
		{
		SetError(FilterReturnCode.Success, "");
		string ext = Path.GetExtension(filename).ToLowerInvariant();
		if (ext == ".txt" && targetFormat == AdapterOutputType.Text)
			return ConvertAbility.Yes;
		if (ext == "")
			return ConvertAbility.Maybe;
		return ConvertAbility.No;
		}

	public override void OpenConversion(Conversion conv)
		{
		if (!m_bInitialized)
			ThrowError(FilterReturnCode.InitializationError, "The adapter is not initialized.");
		if (conv.OutputType != AdapterOutputType.Text)
			ThrowError(FilterReturnCode.InvalidOutputType, "Only text output is supported, not " + conv.OutputType + ".");
		}

	public override void CloseConversion(Conversion conv)
		{
		}

	public override void Convert(Conversion conv, string filename)
		{
		MemoryStream document = new MemoryStream();
		byte[] buffer = new byte[8192];
		for (int n = conv.Read(buffer, 0, buffer.Length); n > 0; n = conv.Read(buffer, 0, buffer.Length))
			document.Write(buffer, 0, n);

		string text = ConvertTextEncoding.GetString(document.ToArray());
		int lines = text.Split('\n').Length;
		if (text.Length == 0 || text.EndsWith("\n"))
			lines--;
		AddConversionResult("text/plain", Path.GetFileName(filename), text);
		AddExtractedProperty("lines", lines.ToString());
		LogDebug("Converted " + filename + ": " + document.Length + " bytes, " + lines + " lines");
		}
	}

}

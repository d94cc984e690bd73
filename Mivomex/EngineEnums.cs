/// <summary>
/// The native filter engine's output types, mapped to AdapterOutputType by Wrapper.GetOutputType.
/// </summary>
public enum EAdapterOutputType
{
    AOUT_IMAGE_OR_TEXT,
    AOUT_IMAGE,
    AOUT_IMAGE_LETTERS,
    AOUT_TEXT,
    AOUT_CONVERT_TO_PDF_A,
    AOUT_KEEP_ORIGINAL_IMAGE_FORMAT
}

/// <summary>
/// The native filter engine's answer to a conversion check; any other positive value means maybe.
/// </summary>
public enum EConvertAbility
{
    CA_ERROR = -1,
    CA_SUCCESS = 0
}

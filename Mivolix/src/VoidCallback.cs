/// <summary>
/// Parameterless callback; ReadXml stores one per XML element name.
/// </summary>
internal delegate void VoidCallback();

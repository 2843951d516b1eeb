/// <summary>
/// Takes and returns nothing, so a handler works only through state it captures.
/// </summary>
public delegate void OpcodeHandler();

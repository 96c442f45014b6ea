namespace PRIVIVAN.DNL2.Core.Protocols
{
    /// <summary>
    /// Values the engines put in DevByte, the part of the frame flag byte beside the bus number.
    /// Only_SA adds nothing to the flag: the frame goes out with the bus alone.
    /// </summary>
    public enum DevByteDef : byte
    {
        Only_SA = 0x00
    }
}

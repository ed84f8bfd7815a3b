using System;

/// <summary>
/// Thrown by Install when RefuseIfPosOpen is set and the AirPoint POS is open. The message is
/// shown to the user as it is.
/// </summary>
internal sealed class PosOpenException : Exception
{
    internal PosOpenException()
        : base("The AirPoint POS is open. Close it and click Retry.") { }
}

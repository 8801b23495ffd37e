using System.Runtime.InteropServices;

/// <summary>
/// A sample as stored: positions and rotations packed into shorts, flags as single bytes, no
/// padding (29 bytes).
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct SerializableGhostDataSample
{
    public short posX;
    public short posY;
    public short posZ;
    public short rotX;
    public short rotY;
    public short rotZ;
    public int Input;
    public int BoostStage;
    public int SparkStage;
    [MarshalAs(UnmanagedType.U1)]
    public bool IsDrifting;
    [MarshalAs(UnmanagedType.U1)]
    public bool IsDriftBoostOn;
    [MarshalAs(UnmanagedType.U1)]
    public bool IsPadBoostOn;
    [MarshalAs(UnmanagedType.U1)]
    public bool IsItemBoostOn;
    [MarshalAs(UnmanagedType.U1)]
    public bool IsLandingBoostOn;
}

using System.Runtime.InteropServices;

namespace Bralalia.R1Bridge {
/// <summary>
/// Binding of the R1 reader's SDK DLL: only the functions that ReaderService calls. Every
/// function answers 0 on success and a nonzero code otherwise, except the length-returning
/// LinkGetInfo and UHFGetTagData.
/// </summary>
internal static class Native {
    internal const string Library = "R1Sdk";

    internal delegate void DisconnectCallback(int value);

    [DllImport(Library)] internal static extern int UsbOpen();
    [DllImport(Library)] internal static extern int UsbClose();
    /// <summary>Writes a JSON array of links into buffer and returns the bytes written.</summary>
    [DllImport(Library)] internal static extern int LinkGetInfo([Out] byte[] buffer, int length);
    [DllImport(Library)] internal static extern int LinkSelect(int linkId);
    [DllImport(Library)] internal static extern int SetDisconnectCallback(DisconnectCallback callback);
    [DllImport(Library)] internal static extern int UHFGetDeviceID(ref int deviceId);
    [DllImport(Library)] internal static extern int UHFSetEPCTIDUSERMode(byte save, byte mode, byte userStart, byte userWords);
    [DllImport(Library)] internal static extern int UHFSetBeep(byte mode);
    [DllImport(Library)] internal static extern int UHFSetAntennaPower(byte save, byte antenna, byte readPower, byte writePower);
    /// <summary>Writes antenna, read power and write power, and their count into length[0].</summary>
    [DllImport(Library)] internal static extern int UHFGetAntennaPower([Out] byte[] output, [Out] int[] length);
    [DllImport(Library)] internal static extern int UHFInventoryById(int linkId);
    [DllImport(Library)] internal static extern int UHFStopById(int linkId);
    /// <summary>Returns the length of one tag frame, 0 when none is pending, or a negative code.</summary>
    [DllImport(Library)] internal static extern int UHFGetTagData([Out] byte[] buffer, int length);
    /// <summary>
    /// Selects the tag whose filterBank bits from filterStart match filterData, then reads count
    /// words of bank from word start.
    /// </summary>
    [DllImport(Library)] internal static extern int UHFReadData(byte[] password, byte filterBank, int filterStart, int filterBits,
        byte[] filterData, byte bank, int start, byte count, [Out] byte[] output, ref int length);
    [DllImport(Library)] internal static extern int UHFWriteData(byte[] password, byte filterBank, int filterStart, int filterBits,
        byte[] filterData, byte bank, int start, byte count, byte[] data);
}
}

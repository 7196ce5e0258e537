/*
 * Finds a present device interface of one class through the SetupAPI, opens it with CreateFile,
 * and sends it small DeviceIoControl requests: one reads an expansion ID, and two send on/off
 * values, one for RFID power and one for the cell RF setting. OpenDriver must succeed before the
 * other calls, because it stores the handle in hDriver, which GetExpansionID, PowerRfid and
 * SetCellRf use and CloseDriver releases. The handle starts and ends as INVALID_HANDLE_VALUE, and
 * GetExpansionID and CloseDriver treat that value or zero as not open. Failures come back as false
 * or INVALID_EXPANSION_ID rather than as exceptions.
 */
using System;
using System.Runtime.InteropServices;

class DriverAccess
{
    /// <summary>
    /// Interface class GUID, parsed in OpenDriver and passed both to SetupDiGetClassDevs and to
    /// each SetupDiEnumDeviceInterfaces call.
    /// </summary>
    const string CLSID_STR_MESA2_EXPANSION = "{0d83eb9f-45dd-4788-9174-273df29fd036}";

    internal const uint FILE_ANY_ACCESS = 0;
    internal const uint METHOD_BUFFERED = 0;

    internal const uint EXPANSION_DEVICE_TYPE = 0x00009C43;
    /// <summary>
    /// Returned by GetExpansionID when the handle is not open or the request fails; a real ID comes
    /// from a single byte, so it is at most 255 and cannot equal this value.
    /// </summary>
    internal const uint INVALID_EXPANSION_ID = 0xFFFFFFFF;

    /// <summary>
    /// Control codes passed as dwIoControlCode; each one is used by exactly one of GetExpansionID,
    /// PowerRfid and SetCellRf.
    /// </summary>
    internal const uint MESA2_EXP_IOCTL_GET_EXP_ID = 0x9C432000;
    internal const uint MESA2_EXP_IOCTL_POWER_RFID = 0x9C432024;
    internal const uint MESA2_EXP_IOCTL_SET_CELL_RF = 0x9C43202C;

    /// <summary>
    /// Combined in OpenDriver so the device handle is opened for both reading and writing.
    /// </summary>
    internal const uint GENERIC_READ = 0x80000000;
    internal const uint GENERIC_WRITE = 0x40000000;

    /// <summary>
    /// Share mode for CreateFile, so other handles may read and write the device while this one is
    /// open.
    /// </summary>
    internal const uint FILE_SHARE_READ = 0x00000001;
    internal const uint FILE_SHARE_WRITE = 0x00000002;
    internal const uint OPEN_EXISTING = 3;
    internal const uint FILE_ATTRIBUTE_NORMAL = 0x00000080;
    /// <summary>
    /// Cast to IntPtr, -1 is the failure result of CreateFile and SetupDiGetClassDevs, and this
    /// class also uses it to mark a closed handle.
    /// </summary>
    internal const int INVALID_HANDLE_VALUE = -1;

    /// <summary>
    /// Combined so SetupDiGetClassDevs lists only devices present now and treats the GUID as a
    /// device interface class.
    /// </summary>
    internal const uint DIGCF_PRESENT = 0x00000002;
    internal const uint DIGCF_DEVICEINTERFACE = 0x00000010;


    [DllImport("Kernel32.dll", CharSet = CharSet.Auto)]
    public static extern void OutputDebugString(string message);

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool CloseHandle(IntPtr hObject);

    [DllImport("Kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    public static extern IntPtr CreateFile(
                                            string lpFileName,
                                            uint dwDesiredAccess,
                                            uint dwShareMode,
                                            IntPtr lpSecurityAttributes,
                                            uint dwCreationDisposition,
                                            uint dwFlagsAndAttributes,
                                            IntPtr hTemplateFile
                                          );

    [DllImport("Kernel32.dll")]
    public static extern bool WriteFile(
                                            IntPtr hFile,
                                            byte[] lpBuffer,
                                            uint nNumberOfBytesToWrite,
                                            out uint lpNumberOfBytesWritten,
                                            IntPtr overlapped_MustBeZero
                                       );

    /// <summary>
    /// Returns a device information set that must be freed with SetupDiDestroyDeviceInfoList, as
    /// OpenDriver does after its search loop.
    /// </summary>
    [DllImport("setupapi.dll", CharSet = CharSet.Unicode)]
    public static extern IntPtr SetupDiGetClassDevs(
                                                    ref Guid ClassGuid,
                                                    string Enumerator,
                                                    IntPtr hwndParent,
                                                    uint Flags
                                                    );

    [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Auto)]
    public static extern bool SetupDiEnumDeviceInterfaces(
                                                            IntPtr hDevInfo,
                                                            IntPtr devInfo,
                                                            ref Guid interfaceClassGuid,
                                                            uint memberIndex,
                                                            ref SP_DEVICE_INTERFACE_DATA deviceInterfaceData
                                                         );

    [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Auto)]
    public static extern bool SetupDiDestroyDeviceInfoList(
                                                            IntPtr DeviceInfoSet
                                                          );

    /// <summary>
    /// Called twice in OpenDriver: first with a null buffer to learn RequiredSize, then with a
    /// buffer of that size to receive the device path.
    /// </summary>
    [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Auto)]
    public static extern bool SetupDiGetDeviceInterfaceDetail(
                                                                IntPtr DeviceInfoSet,
                                                                ref SP_DEVICE_INTERFACE_DATA DeviceInterfaceData,
                                                                IntPtr DeviceInterfaceDetailData,
                                                                uint DeviceInterfaceDetailDataSize,
                                                                ref uint RequiredSize,
                                                                IntPtr DeviceInfoData
                                                             );

    /// <summary>
    /// The three DeviceIoControl overloads differ only in how the buffers are marshaled; this one
    /// receives one output byte by reference and is used by GetExpansionID.
    /// </summary>
    [DllImport("kernel32.dll", ExactSpelling = true, CharSet = CharSet.Auto, SetLastError = true)]
    public static extern bool
    DeviceIoControl(
                    IntPtr hDevice,              // handle to a device
                    uint dwIoControlCode,       // operation to perform
                    IntPtr lpInBuffer,          // input data buffer
                    uint nInBufferSize,         // size of input data buffer
                    ref byte lpOutBuffer,       // output data buffer
                    uint nOutBufferSize,        // size of output data buffer
                    ref uint lpBytesReturned,    // byte count of output data
                    IntPtr lpOverlapped         // overlapped information
                   );

    /// <summary>
    /// Passes a bool by reference as input; default bool marshaling is a 4-byte Win32 BOOL, so
    /// PowerRfid sends Marshal.SizeOf(powerUp) = 4 bytes.
    /// </summary>
    [DllImport("kernel32.dll", ExactSpelling = true, CharSet = CharSet.Auto, SetLastError = true)]
    public static extern bool
    DeviceIoControl(
                    IntPtr hDevice,              // handle to a device
                    uint dwIoControlCode,       // operation to perform
                    ref bool lpInBuffer,        // input data buffer
                    uint nInBufferSize,         // size of input data buffer
                    IntPtr lpOutBuffer,          // output data buffer
                    uint nOutBufferSize,        // size of output data buffer
                    ref uint lpBytesReturned,    // byte count of output data
                    IntPtr lpOverlapped         // overlapped information
                   );

    /// <summary>
    /// Passes one byte by reference as input, used by SetCellRf to send 1 or 0.
    /// </summary>
    [DllImport("kernel32.dll", ExactSpelling = true, CharSet = CharSet.Auto, SetLastError = true)]
    public static extern bool
    DeviceIoControl(
                    IntPtr hDevice,              // handle to a device
                    uint dwIoControlCode,       // operation to perform
                    ref byte lpInBuffer,        // input data buffer
                    uint nInBufferSize,         // size of input data buffer
                    IntPtr lpOutBuffer,          // output data buffer
                    uint nOutBufferSize,        // size of output data buffer
                    ref uint lpBytesReturned,    // byte count of output data
                    IntPtr lpOverlapped         // overlapped information
                   );

    /// <summary>
    /// cbSize must hold the marshaled size of this struct before each enumeration call; the UIntPtr
    /// field makes that size 4 + 16 + 4 + 4 = 28 in a 32-bit process and 4 + 16 + 4 + 8 = 32 in a
    /// 64-bit one.
    /// </summary>
    public struct SP_DEVICE_INTERFACE_DATA
    {
        public uint cbSize;
        public Guid InterfaceClassGuid;
        public uint Flags;
        public UIntPtr Reserved;
    }

    /// <summary>
    /// The API's detail buffer is read through raw memory, not marshaled into this struct;
    /// OpenDriver uses it to hold the found path and uses its marshaled size as the upper limit for
    /// reqSize, which under default ANSI struct marshaling is 4 + 256 = 260 bytes.
    /// </summary>
    public struct SP_DEVICE_INTERFACE_DETAIL_DATA
    {
        public uint cbSize;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string DevicePath;
    }

    /// <summary>
    /// Handle from CreateFile, or INVALID_HANDLE_VALUE whenever no device is open.
    /// </summary>
    private IntPtr hDriver;

    public DriverAccess()
    {
        // Starting closed makes GetExpansionID return INVALID_EXPANSION_ID, and makes CloseDriver
        // return without calling CloseHandle, until OpenDriver succeeds.
        hDriver = (System.IntPtr)INVALID_HANDLE_VALUE;
    }

    //OpenDriver() - opens driver access
    //Returns true on success, false on failure
    public bool OpenDriver()
    {
        bool bFound = false;
        // Only DevicePath of this managed copy is used later; its cbSize is never sent to the API.
        SP_DEVICE_INTERFACE_DETAIL_DATA mesa2Expansion = new SP_DEVICE_INTERFACE_DETAIL_DATA();
        mesa2Expansion.cbSize = 0;
        mesa2Expansion.DevicePath = "";

        try
        {
            // A malformed GUID string would throw here, and the catch below turns that into a
            // false result.
            Guid GUID_CLASS_MESA2_EXPANSION = new Guid(CLSID_STR_MESA2_EXPANSION);
            IntPtr hDevInfo = SetupDiGetClassDevs(ref GUID_CLASS_MESA2_EXPANSION, null, IntPtr.Zero, DIGCF_PRESENT | DIGCF_DEVICEINTERFACE);
            if ((System.IntPtr)INVALID_HANDLE_VALUE == hDevInfo)
            {
                return false;
            }

            SP_DEVICE_INTERFACE_DATA deviceInterfaceData = new SP_DEVICE_INTERFACE_DATA();
            uint index = 0;
            // Walks interfaces by index from 0 and stops when enumeration fails, when a size is
            // out of range, or at the first interface whose path is read.
            while (true)
            {
                // Set again on every pass, because the enumeration call requires cbSize to equal
                // the struct's size.
                deviceInterfaceData.cbSize = (uint)Marshal.SizeOf(typeof(SP_DEVICE_INTERFACE_DATA));
                bool bSuccess = SetupDiEnumDeviceInterfaces(hDevInfo, IntPtr.Zero, ref GUID_CLASS_MESA2_EXPANSION, index, ref deviceInterfaceData);
                if (!bSuccess)
                {
                    break;
                }
                uint reqSize = 0;
                // Size query: with a null buffer the call reports failure but writes the needed
                // byte count to reqSize, so its return value is not checked.
                SetupDiGetDeviceInterfaceDetail(hDevInfo, ref deviceInterfaceData, IntPtr.Zero, 0, ref reqSize, IntPtr.Zero);
                // A zero size means no detail was reported for this interface, so the loop moves
                // on to the next index.
                if (reqSize > 0)
                {
                    if (reqSize > Marshal.SizeOf(typeof(SP_DEVICE_INTERFACE_DETAIL_DATA)))
                    {
                        break;
                    }
                    // Unmanaged buffer four bytes larger than reqSize; both branches below free it
                    // before leaving the loop.
                    IntPtr spDeviceInterfaceDetailData = Marshal.AllocHGlobal((int)reqSize + 4);
                    //WriteInt32 was causing stack corruption.
                    //Write 8 was implemented as workaround per 
                    //https://stackoverflow.com/questions/55673258/running-setupdigetdeviceinterfacedetail-from-the-dll-for-c-sharp
                    //https://docs.microsoft.com/en-us/windows/win32/api/setupapi/nf-setupapi-setupdigetdeviceinterfacedetaila
                    //Which states that "Caution  The caller must set DeviceInterfaceDetailData.cbSize to (4 + (sizeof (TCHAR)) (for a total of 6
                    //or 8 bytes on the x86 platform) before calling SetupDiGetDeviceInterfaceDetail."
                    //On a 64 bit OS setting cbSize did not solve the issue but setting it to 8 did.
                    if (System.IntPtr.Size == 8)
                    {
                        Marshal.WriteInt32(spDeviceInterfaceDetailData, 8);
                    }
                    else
                    {
                        // On 32-bit this writes 4 plus the default char size, which is 2 on
                        // Windows, giving 6.
                        Marshal.WriteInt32(spDeviceInterfaceDetailData, 4 + Marshal.SystemDefaultCharSize);
                    }
                    // The second call fills the buffer, and reqSize serves both as the buffer size
                    // passed in and as the required size written back.
                    if (!SetupDiGetDeviceInterfaceDetail(hDevInfo, ref deviceInterfaceData, spDeviceInterfaceDetailData, reqSize, ref reqSize, IntPtr.Zero))
                    {
                        Marshal.FreeHGlobal(spDeviceInterfaceDetailData);
                        break;
                    }
                    else
                    {
                        // The path starts right after the 4-byte cbSize field and is read as
                        // UTF-16 up to its terminating null, because CharSet.Auto selects the
                        // Unicode entry point on Windows.
                        mesa2Expansion.DevicePath = Marshal.PtrToStringUni(spDeviceInterfaceDetailData + 4);
                        Marshal.FreeHGlobal(spDeviceInterfaceDetailData);
                        bFound = true;
                        break;
                    }
                }
                index++;
            }
            // Frees the device information set once the loop ends, whether or not a path was
            // found.
            SetupDiDestroyDeviceInfoList(hDevInfo);
        }
        catch
        {
            // Any exception from the GUID parse or the interop calls counts as not found.
            return false;
        }

        if (false == bFound)
        {
            return false;
        }

        // Opens the found device path for read and write access with the share mode above.
        hDriver = CreateFile(mesa2Expansion.DevicePath, GENERIC_WRITE | GENERIC_READ,
                             FILE_SHARE_READ | FILE_SHARE_WRITE,
                             IntPtr.Zero, OPEN_EXISTING, FILE_ATTRIBUTE_NORMAL, IntPtr.Zero);
        // On failure hDriver already holds INVALID_HANDLE_VALUE, so the object stays in its closed
        // state.
        if ((System.IntPtr)INVALID_HANDLE_VALUE == hDriver)
        {
            return false;
        }

        return true;
    }

    //CloseDriver - closes driver access
    //Returns void
    public void CloseDriver()
    {
        // Zero and INVALID_HANDLE_VALUE both count as not open, so a second call returns without
        // calling CloseHandle.
        if (System.IntPtr.Zero == hDriver || (System.IntPtr)INVALID_HANDLE_VALUE == hDriver)
        {
            return;
        }

        CloseHandle(hDriver);
        // Reset so that later calls see the device as closed.
        hDriver = (System.IntPtr)INVALID_HANDLE_VALUE;
    }

    // GetExpansionID() - determines the M2 expansion ID
    // Returns expansion ID on success, 0xFFFFFFFF on failure.
    public uint GetExpansionID()
    {
        if (System.IntPtr.Zero == hDriver || (System.IntPtr)INVALID_HANDLE_VALUE == hDriver)
        {
            return INVALID_EXPANSION_ID;
        }
        // Single byte that the driver fills with the ID.
        byte dataRcvd = 0x00;

        uint bytesReturned = 0;
        // No input buffer is sent, and the output size is Marshal.SizeOf of a byte, which is 1.
        if (!DeviceIoControl(hDriver, MESA2_EXP_IOCTL_GET_EXP_ID, (System.IntPtr)0, 0,
                             ref dataRcvd, (uint)(Marshal.SizeOf(dataRcvd)), ref bytesReturned, System.IntPtr.Zero))
        {
            return INVALID_EXPANSION_ID;
        }

        // Widened from byte to uint; for example, a received 0x05 returns 5.
        return dataRcvd;
    }

    //PowerRfid(power) power the M2 expansion RFID reader power ON or OFF
    //power - false -- power off
    //        true  -- power on
    //Returns: true on success, false on failure
    public bool PowerRfid(bool powerUp)
    {
        uint bytesReturned = 0;

        // The result is simply whether DeviceIoControl succeeded; the driver receives powerUp as a
        // 4-byte value of 1 or 0.
        if (!DeviceIoControl(hDriver, MESA2_EXP_IOCTL_POWER_RFID,
                             ref powerUp, (uint)(Marshal.SizeOf(powerUp)),
                             IntPtr.Zero, 0, ref bytesReturned, IntPtr.Zero))
        {
            return false;
        }

        return true;
    }

    //SetCellRf(): Set the M2 Cell expansion RFID Antenna 1 value.
    //bEnable:
    //  true = Enable RFID Antenna 1
    //  false = Disable RFID Antenna 1
    //Returns: true on success, false on failure
    public bool SetCellRf(bool bEnable)
    {
        uint bytesReturned = 0;

        // Converting the bool to a byte of 1 or 0 makes the driver receive exactly one byte,
        // unlike the four-byte bool in PowerRfid.
        byte enableDisable = bEnable ? (byte)1 : (byte)0;
        if (!DeviceIoControl(hDriver, MESA2_EXP_IOCTL_SET_CELL_RF,
                             ref enableDisable, (uint)(Marshal.SizeOf(enableDisable)),
                             System.IntPtr.Zero, 0, ref bytesReturned,
                             System.IntPtr.Zero))
        {
            return false;
        }

        return true;
    }
}  // End of class DriverAccess

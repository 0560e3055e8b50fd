/*
 * Checks the state of two USB devices through SetupAPI and, for each one that is found but not
 * running, disables it, waits five seconds and enables it again. Each status reader enumerates
 * every device the system lists, present or not. It filters by class GUID and by substrings of the
 * string read with property id 1, then maps the first match's devnode status to a Device* code, or
 * returns 99 when the list runs out. Each state changer enumerates only present devices with the
 * same filter and applies a StateChangeAction through SetupDiSetClassInstallParams and then
 * SetupDiChangeState. Failures go through CheckError, which throws ApplicationException, and every
 * method releases its device info set in a finally block.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using System.Threading;

namespace MobileBroadbandFix
{
    /// <summary>
    /// Holds the P/Invoke declarations, the constants and the paired reader and changer methods.
    /// The methods share no mutable state; each one builds and frees its own device info set.
    /// </summary>
    static class Program
    {
        /// <summary>
        /// Device class GUIDs compared with SP_DEVINFO_DATA.classGuid of each enumerated device,
        /// which picks the class a method searches before any property is read.
        /// </summary>
        private static Guid ComPort = new Guid("4d36e978-e325-11ce-bfc1-08002be10318");
        private static Guid USB = new Guid("36fc9e60-c465-11cf-8056-444553540000");
        private static Guid Sensor = new Guid("5175d334-c371-4806-b3ba-71fd53c9258d");
        private static Guid Net = new Guid("4D36E972-E325-11CE-BFC1-08002BE10318");
        private static Guid Bt = new Guid("e0cbf06c-cd8b-4647-bb8a-263b43f0f974");
        /// <summary>
        /// Flags for SetupDiGetClassDevsW. The readers pass only DIGCF_ALLCLASSES, so devices that
        /// are not present are listed too. The changers add DIGCF_PRESENT, so their list can be
        /// shorter than the one the matching reader saw.
        /// </summary>
        private const uint DIGCF_DEFAULT = 0x00000001; // only valid with DIGCF_DEVICEINTERFACE
        private const uint DIGCF_PRESENT = 0x00000002;
        private const uint DIGCF_ALLCLASSES = 0x00000004;
        private const uint DIGCF_PROFILE = 0x00000008;
        private const uint DIGCF_DEVICEINTERFACE = 0x00000010;

        /// <summary>
        /// Win32 error codes compared with Marshal.GetLastWin32Error, which only reflects these API
        /// calls because every setupapi import declares SetLastError = true.
        /// </summary>
        private const uint ERROR_INVALID_DATA = 0x0000000D;
        private const uint ERROR_NO_MORE_ITEMS = 0x00000103;
        private const uint ERROR_ELEMENT_NOT_FOUND = 1168;


        /// <summary>
        /// InstallFunction value put in SP_CLASSINSTALL_HEADER so that SetupDiChangeState performs
        /// a property change described by the attached SP_PROPCHANGE_PARAMS.
        /// </summary>
        private const uint DIF_PROPERTYCHANGE = 0x00000012;

        /// <summary>
        /// Values copied into SP_PROPCHANGE_PARAMS.StateChange; Main converts Disable and Enable to
        /// uint before passing them to the Set methods, which pass the number on unchanged.
        /// </summary>
        internal enum StateChangeAction : int
        {
            Enable = 1,
            Disable = 2,
            PropChange = 3,
            Start = 4,
            Stop = 5
        }

        /// <summary>
        /// Values for SP_PROPCHANGE_PARAMS.Scope; every changer uses Global, with HwProfile left at
        /// 0.
        /// </summary>
        internal enum Scopes : int
        {
            Global = 1,
            ConfigSpecific = 2,
            ConfigGeneral = 4
        }

        /// <summary>
        /// Fills deviceInfoData for the element at memberIndex; the loops call it with i = 0, 1, 2
        /// and so on until the last error becomes ERROR_NO_MORE_ITEMS.
        /// </summary>
        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern bool SetupDiEnumDeviceInfo(
        IntPtr deviceInfoSet,
        uint memberIndex,
        out SP_DEVINFO_DATA deviceInfoData);

        /// <summary>
        /// Frees a device info set; every method calls it from finally whenever the handle it holds
        /// is nonzero.
        /// </summary>
        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern bool SetupDiDestroyDeviceInfoList(IntPtr handle);

        /// <summary>
        /// Attaches property-change parameters to one device element. SetupDiChangeState reads them
        /// afterwards, so this call has to come first.
        /// </summary>
        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern bool SetupDiSetClassInstallParams(IntPtr deviceInfoSet, [In] ref SP_DEVINFO_DATA deviceInfoData, [In] ref SP_PROPCHANGE_PARAMS classInstallParams, uint ClassInstallParamsSize);

        /// <summary>
        /// Builds a device info set; with DIGCF_ALLCLASSES the Guid.Empty class argument does not
        /// restrict the result, and devices of all classes are returned.
        /// </summary>
        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern IntPtr SetupDiGetClassDevsW(
        [In] ref Guid ClassGuid,
        [MarshalAs(UnmanagedType.LPWStr)] string Enumerator,
        IntPtr parent,
        uint flags);

        /// <summary>
        /// Applies the class install parameters previously attached to deviceInfoData within the
        /// same info set.
        /// </summary>
        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern bool SetupDiChangeState(
             IntPtr deviceInfoSet,
             [In] ref SP_DEVINFO_DATA deviceInfoData
         );

        /// <summary>
        /// Reads one registry property of a device into PropertyBuffer and writes the number of
        /// bytes the value needs into RequiredSize.
        /// </summary>
        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern bool SetupDiGetDeviceRegistryPropertyW(
            IntPtr DeviceInfoSet,
            [In] ref SP_DEVINFO_DATA DeviceInfoData,
            uint Property,
            out uint PropertyRegDataType,
            IntPtr PropertyBuffer,
            uint PropertyBufferSize,
            [In, Out] ref uint RequiredSize);

        /// <summary>
        /// Zero serves two roles: the success return of CM_Get_DevNode_Status, and the value
        /// CheckError treats as no error for Win32 codes.
        /// </summary>
        private const int CR_SUCCESS = 0x00000000;

        // device state results
        private const int DeviceFailed = 0;
        /// <summary>
        /// The Get_ methods return these states, or 99 when no device matches; Main compares the
        /// result with DeviceRunning and 99.
        /// </summary>
        private const int DeviceDisabled = 1;
        /// <summary>
        /// Returned when none of the tested problem flags is set and DN_STARTED is clear.
        /// </summary>
        private const int DeviceStopping = 2;
        private const int DeviceRunning = 3;
        /// <summary>
        /// Returned for DN_HAS_PROBLEM with any problem number other than CM_PROB_DISABLED, or for
        /// DN_PRIVATE_PROBLEM on its own.
        /// </summary>
        private const int DeviceProblem = 4;

        // devnode status flags
        private const int DN_HAS_PROBLEM = 0x00000400;
        /// <summary>
        /// Problem number reported by CM_Get_DevNode_Status; a reader returns DeviceDisabled only
        /// when this value comes together with DN_HAS_PROBLEM.
        /// </summary>
        private const int CM_PROB_DISABLED = 0x00000016;

        // A DN_HAS_PROBLEM and nProblem==CM_PROB_DISABLED is the no definitive way to determine whether uus device is disabled or not. It turns out that these 
        //  status codes can also be set by the OS when system resources are being reallocated. 
        // So, as an additional check,  we are also looking for the DN_PRIVATE_PROBLEM status flag, 
        // it only appears to be set when the problem has been intentionally generated by a user action.

        private const int DN_PRIVATE_PROBLEM = 0x00008000;
        /// <summary>
        /// Tested last by the readers; in their code DN_PRIVATE_PROBLEM is checked only after both
        /// DN_HAS_PROBLEM branches, so on its own it leads to DeviceProblem, not DeviceDisabled.
        /// </summary>
        private const int DN_STARTED = 0x00000008;

        /// <summary>
        /// Reads the status flags and the problem number of the devnode devInst. Any return other
        /// than CR_SUCCESS makes a reader skip that device and keep enumerating.
        /// </summary>
        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern int CM_Get_DevNode_Status(
            ref int pulStatus,
            ref int pulProblemNumber,
            uint dnDevInst,
            int ulFlags);

        /// <summary>
        /// Handles two devices in turn, the one matched by Get_P65_USB1 first. A result of 99 means
        /// no match, and that device is left alone.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            int ret = -1;


            // Exceptions from the readers or changers are not caught here, so one ends Main before
            // the second device is checked.
            ret = Get_P65_USB1();
            if (ret != 99)
            {
                // Any state but DeviceRunning, DeviceDisabled included, gets a
                // disable-then-enable cycle.
                if (ret != DeviceRunning)
                {
                    // Set_P65_USB1 lists only present devices; if the device Get_P65_USB1 matched
                    // is not present, this call throws "No device found matching filter."
                    Set_P65_USB1(Convert.ToUInt32(Program.StateChangeAction.Disable));
                    // Blocks five seconds between the two state changes; each Set call returns
                    // only after SetupDiChangeState has returned.
                    System.Threading.Thread.Sleep(5000);
                    Set_P65_USB1(Convert.ToUInt32(Program.StateChangeAction.Enable));
                }
            }

            // Runs only after the first device's cycle has finished, because Sleep and both Set
            // calls block this thread.
            ret = Get_P65_USB();
            if (ret != 99)
            {
                if (ret != DeviceRunning)
                {
                    // Same disable, wait and enable cycle as above, applied to the device that
                    // passes Get_P65_USB's filter.
                    Set_P65_USB(Convert.ToUInt32(Program.StateChangeAction.Disable));
                    System.Threading.Thread.Sleep(5000);
                    Set_P65_USB(Convert.ToUInt32(Program.StateChangeAction.Enable));
                }
            }
        }
        /// <summary>
        /// Disables the first present Sensor-class device whose property-1 string contains USB,
        /// 12D1 and 157. The action is fixed at Disable rather than passed in, and the method
        /// throws through CheckError when the list ends without a match.
        /// </summary>
        private static void DisableHUAWEI_GPS()
        {
            Guid guid = Guid.Empty;
            IntPtr GuidPtr = IntPtr.Zero;

            try
            {
                // get an info-set
                GuidPtr = SetupDiGetClassDevsW(ref guid, null, IntPtr.Zero, DIGCF_ALLCLASSES | DIGCF_PRESENT);
                // The returned handle itself is not compared; CheckError gets -1, so the last
                // Win32 error alone decides whether it throws.
                CheckError("SetupDiGetClassDevs", -1);

                SP_DEVINFO_DATA devdata = new SP_DEVINFO_DATA();
                // cbSize must hold the marshalled size of SP_DEVINFO_DATA: 32 bytes in a 64-bit
                // process (4 + 16 + 4, padded to 24, plus an 8-byte pointer) and 28 in a 32-bit
                // one.
                devdata.cbSize = (uint)Marshal.SizeOf(devdata);

                uint i = 0;

                while (true)
                {
                    // get device information
                    SetupDiEnumDeviceInfo(GuidPtr, i, out devdata);
                    // The end of the list is detected through the last error, not through the BOOL
                    // result. 0x000CFFFF is nonzero, so CheckError always throws here.
                    if (Marshal.GetLastWin32Error() == ERROR_NO_MORE_ITEMS)
                        CheckError("No device found matching filter.", 0x000CFFFF);
                    CheckError("SetupDiEnumDeviceInfo", -1);
                    // The class GUID is compared first, so the property is read only for devices
                    // of the wanted class.
                    if (devdata.classGuid == Sensor)
                    {
                        // Null when the read ends with ERROR_INVALID_DATA; the ?. test below then
                        // yields false and the device is skipped.
                        string hardware = GetStringPropertyForDevice(GuidPtr, devdata, 0x00000001);
                        // Contains matches substrings anywhere in the string, so "157" is also
                        // found inside a longer run such as "1570".
                        if (hardware?.Contains("USB") == true && (hardware.Contains("12D1") && hardware.Contains("157"))) // Device id is PID_157 for GPS device
                        {
                            // disable device

                            SP_CLASSINSTALL_HEADER header = new SP_CLASSINSTALL_HEADER();
                            // The header is 8 bytes (two uints); SP_PROPCHANGE_PARAMS adds three
                            // more uints, for 20 bytes in all.
                            header.cbSize = (uint)Marshal.SizeOf(header);
                            header.InstallFunction = DIF_PROPERTYCHANGE;
                            SP_PROPCHANGE_PARAMS prm = new SP_PROPCHANGE_PARAMS();
                            prm.ClassInstallHeader = header;
                            prm.StateChange = Convert.ToUInt32(StateChangeAction.Disable);
                            prm.Scope = Convert.ToUInt32(Scopes.Global);
                            prm.HwProfile = 0x00000000;

                            // The parameters must be attached to devdata before
                            // SetupDiChangeState, which applies whatever is attached.
                            SetupDiSetClassInstallParams(GuidPtr, ref devdata, ref prm, (uint)Marshal.SizeOf(prm));
                            CheckError("SetupDiSetClassInstallParams", -1);

                            SetupDiChangeState(GuidPtr, ref devdata);
                            CheckError("SetupDiChangeState", -1);
                            // Only the first matching device is changed; any later match is never
                            // reached.
                            break;
                        }
                    }
                    i++;
                }
            }
            finally
            {
                // Runs both after a throw and after the break, releasing the info set built at the
                // start.
                if (GuidPtr != IntPtr.Zero) SetupDiDestroyDeviceInfoList(GuidPtr);
            }
        }

        /// <summary>
        /// Applies action to the first present Net-class device whose property-1 string contains
        /// USB, 12D1 and 157, the same filter GetMobileBroadbandDevice uses. It throws when no
        /// present device matches.
        /// </summary>
        private static void SetDev(uint action)
        {
            Guid guid = Guid.Empty;
            IntPtr GuidPtr = IntPtr.Zero;

            try
            {
                // get an info-set
                GuidPtr = SetupDiGetClassDevsW(ref guid, null, IntPtr.Zero, DIGCF_ALLCLASSES | DIGCF_PRESENT);
                CheckError("SetupDiGetClassDevs", -1);

                SP_DEVINFO_DATA devdata = new SP_DEVINFO_DATA();
                devdata.cbSize = (uint)Marshal.SizeOf(devdata);

                uint i = 0;

                while (true)
                {
                    // get device information
                    SetupDiEnumDeviceInfo(GuidPtr, i, out devdata);
                    // As in the other changers, running out of devices throws instead of returning
                    // a code.
                    if (Marshal.GetLastWin32Error() == ERROR_NO_MORE_ITEMS)
                        CheckError("No device found matching filter.", 0x000CFFFF);
                    CheckError("SetupDiEnumDeviceInfo", -1);
                    if (devdata.classGuid == Net)
                    {
                        string hardware = GetStringPropertyForDevice(GuidPtr, devdata, 0x00000001);
                        if (hardware?.Contains("USB") == true && (hardware.Contains("12D1") && hardware.Contains("157")))
                        {
                            SP_CLASSINSTALL_HEADER header = new SP_CLASSINSTALL_HEADER();
                            header.cbSize = (uint)Marshal.SizeOf(header);
                            header.InstallFunction = DIF_PROPERTYCHANGE;
                            SP_PROPCHANGE_PARAMS prm = new SP_PROPCHANGE_PARAMS();
                            prm.ClassInstallHeader = header;
                            // action is copied in without checking; callers are expected to pass a
                            // StateChangeAction converted to uint.
                            prm.StateChange = action;
                            prm.Scope = Convert.ToUInt32(Scopes.Global);
                            prm.HwProfile = 0x00000000;

                            SetupDiSetClassInstallParams(GuidPtr, ref devdata, ref prm, (uint)Marshal.SizeOf(prm));
                            CheckError("SetupDiSetClassInstallParams", -1);

                            SetupDiChangeState(GuidPtr, ref devdata);
                            // Any failure reported here throws before the break, and finally still
                            // frees the info set.
                            CheckError("SetupDiChangeState", -1);
                            break;
                        }
                    }
                    i++;
                }
            }
            finally
            {
                if (GuidPtr != IntPtr.Zero) SetupDiDestroyDeviceInfoList(GuidPtr);
            }
        }

        /// <summary>
        /// Returns the devnode state of the first Net-class device, present or not, that passes the
        /// USB, 12D1 and 157 filter, or 99 when the list runs out. A device whose status call fails
        /// is skipped, and the search goes on.
        /// </summary>
        private static int GetMobileBroadbandDevice()
        {
            Guid guid = Guid.Empty;
            IntPtr GuidPtr = IntPtr.Zero;

            try
            {
                // get an info-set
                GuidPtr = SetupDiGetClassDevsW(ref guid, null, IntPtr.Zero, DIGCF_ALLCLASSES);
                CheckError("SetupDiGetClassDevs", -1);

                SP_DEVINFO_DATA devdata = new SP_DEVINFO_DATA();
                devdata.cbSize = (uint)Marshal.SizeOf(devdata);

                uint i = 0;

                while (true)
                {
                    // get device information
                    SetupDiEnumDeviceInfo(GuidPtr, i, out devdata);
                    // For a reader, the end of the list is a normal result, 99, rather than an
                    // exception.
                    if (Marshal.GetLastWin32Error() == ERROR_NO_MORE_ITEMS)
                        return 99;
                    CheckError("SetupDiEnumDeviceInfo", -1);
                    if (devdata.classGuid == Net)
                    {
                        string hardware = GetStringPropertyForDevice(GuidPtr, devdata, 0x00000001);
                        if (hardware?.Contains("USB") == true && (hardware.Contains("12D1") && hardware.Contains("157")))
                        {
                            // Both outputs start at 0 and are read only when the call returns
                            // CR_SUCCESS.
                            int status = 0, problemNumber = 0;
                            int ret = CM_Get_DevNode_Status(
                                ref status,
                                ref problemNumber,
                                devdata.devInst,
                                0);
                            if (ret == CR_SUCCESS)
                            {
                                // Worked cases: status 0x400 with problem 0x16 gives
                                // DeviceDisabled (1), and 0x400 with any other problem gives
                                // DeviceProblem (4). 0x8000 alone gives DeviceProblem. 0x0A holds
                                // DN_STARTED as its only tested bit and gives DeviceRunning (3),
                                // and 0 gives DeviceStopping (2).
                                if (((status & DN_HAS_PROBLEM) != 0)
                                    && (problemNumber == CM_PROB_DISABLED))
                                    return DeviceDisabled;
                                else
                                    if ((status & DN_HAS_PROBLEM) != 0)
                                        return DeviceProblem;
                                else if ((status & DN_PRIVATE_PROBLEM) != 0)
                                    return DeviceProblem;
                                else
                                if ((status & DN_STARTED) != 0)
                                    return DeviceRunning;
                                else
                                    return DeviceStopping;
                            }
                        }
                    }
                    // Reached after a non-matching device or a failed status call.
                    i++;
                }
            }
            finally
            {
                if (GuidPtr != IntPtr.Zero) SetupDiDestroyDeviceInfoList(GuidPtr);
            }

        }
        /// <summary>
        /// Throws ApplicationException when the code is nonzero. With -1 it reads
        /// Marshal.GetLastWin32Error; any other value is used as the code itself. Callers use this
        /// to pass an error saved earlier or a nonzero constant that forces a throw.
        /// </summary>
        private static void CheckError(string message, int lasterror = -1)
        {
            int code = (lasterror == -1 ? Marshal.GetLastWin32Error() : lasterror);
            // The message always says "disabling", whatever the caller was doing, and prints the
            // code in decimal; 0x000CFFFF, for example, appears as 851967.
            if (code != CR_SUCCESS) // DEVNODE_SUCCESS
                throw new ApplicationException(string.Format("Error disabling hardware device (Code {0}): {1}", code, message));
        }


        /// <summary>
        /// Reads a device registry property into a 512-byte unmanaged buffer and decodes the byte
        /// count the API reports as UTF-16 text. It returns null on ERROR_INVALID_DATA and throws
        /// through CheckError on any other nonzero last error.
        /// </summary>
        private static string GetStringPropertyForDevice(IntPtr info, SP_DEVINFO_DATA devdata, uint propId)
        {
            uint proptype, needbufsize;
            IntPtr buffer = IntPtr.Zero;

            try
            {
                uint bufsize = 512; // arbitrary initial buffer size
                buffer = Marshal.AllocHGlobal((int)bufsize);
                needbufsize = 0;
                // The BOOL result is ignored; the last error saved right after this call decides
                // the outcome before another call can overwrite it.
                SetupDiGetDeviceRegistryPropertyW(info, ref devdata, propId, out proptype, buffer, bufsize, ref needbufsize);

                int lasterror = Marshal.GetLastWin32Error();
                if (lasterror == ERROR_INVALID_DATA)
                    return null;

                // The saved code is passed in, so CheckError does not read the last error again
                // after GetLastWin32Error has run.
                CheckError("SetupDiGetDeviceProperty", lasterror);
                byte[] tempbuf = new byte[needbufsize];
                // needbufsize bytes are copied and decoded, so any embedded null characters stay
                // in the string, and Contains searches across all of them.
                Marshal.Copy(buffer, tempbuf, 0, (int)needbufsize);
                return Encoding.Unicode.GetString(tempbuf);
            }
            finally
            {
                // The buffer is freed even when CheckError throws.
                if (buffer != IntPtr.Zero) Marshal.FreeHGlobal(buffer);
            }
        }
        /// <summary>
        /// Returns the state of the first Bt-class device, present or not, whose string contains
        /// USB and 8087 and also one of 0A2B, 0A2A or 07DC. It returns 99 when no device matches.
        /// </summary>
        static int Get_BT_3160()
        {
            Guid guid = Guid.Empty;
            IntPtr GuidPtr = IntPtr.Zero;

            try
            {
                // get an info-set
                GuidPtr = SetupDiGetClassDevsW(ref guid, null, IntPtr.Zero, DIGCF_ALLCLASSES);
                CheckError("SetupDiGetClassDevs", -1);

                SP_DEVINFO_DATA devdata = new SP_DEVINFO_DATA();
                devdata.cbSize = (uint)Marshal.SizeOf(devdata);

                uint i = 0;

                while (true)
                {
                    // get device information
                    SetupDiEnumDeviceInfo(GuidPtr, i, out devdata);
                    if (Marshal.GetLastWin32Error() == ERROR_NO_MORE_ITEMS)
                        return 99;
                    CheckError("SetupDiEnumDeviceInfo", -1);
                    if (devdata.classGuid == Bt)
                    {
                        string hardware = GetStringPropertyForDevice(GuidPtr, devdata, 0x00000001);
                        if (hardware?.Contains("USB") == true && hardware.Contains("8087"))
                        {
                            // Any one of the three substrings is enough; a device that fails this
                            // inner test is skipped like any other non-match.
                            if (hardware.Contains("0A2B") || hardware.Contains("0A2A") || hardware.Contains("07DC"))
                            {
                                int status = 0, problemNumber = 0;
                                int ret = CM_Get_DevNode_Status(
                                    ref status,
                                    ref problemNumber,
                                    devdata.devInst,
                                    0);
                                // The same flag mapping as in GetMobileBroadbandDevice; a failed
                                // status call drops through to i++.
                                if (ret == CR_SUCCESS)
                                {
                                    if (((status & DN_HAS_PROBLEM) != 0)
                                        && (problemNumber == CM_PROB_DISABLED))
                                        return DeviceDisabled;
                                    else
                                        if ((status & DN_HAS_PROBLEM) != 0)
                                        return DeviceProblem;
                                    else if ((status & DN_PRIVATE_PROBLEM) != 0)
                                        return DeviceProblem;
                                    else
                                    if ((status & DN_STARTED) != 0)
                                        return DeviceRunning;
                                    else
                                        return DeviceStopping;
                                }
                            }
                        }
                    }
                    i++;
                }
            }
            finally
            {
                if (GuidPtr != IntPtr.Zero) SetupDiDestroyDeviceInfoList(GuidPtr);
            }

        }

        /// <summary>
        /// Applies action to the first present device that passes Get_BT_3160's filter, and throws
        /// when none matches.
        /// </summary>
        static void Set_BT_3160(uint action)
        {
            Guid guid = Guid.Empty;
            IntPtr GuidPtr = IntPtr.Zero;

            try
            {
                // get an info-set
                GuidPtr = SetupDiGetClassDevsW(ref guid, null, IntPtr.Zero, DIGCF_ALLCLASSES | DIGCF_PRESENT);
                CheckError("SetupDiGetClassDevs", -1);

                SP_DEVINFO_DATA devdata = new SP_DEVINFO_DATA();
                devdata.cbSize = (uint)Marshal.SizeOf(devdata);

                uint i = 0;

                while (true)
                {
                    // get device information
                    SetupDiEnumDeviceInfo(GuidPtr, i, out devdata);
                    if (Marshal.GetLastWin32Error() == ERROR_NO_MORE_ITEMS)
                        CheckError("No device found matching filter.", 0x000CFFFF);
                    CheckError("SetupDiEnumDeviceInfo", -1);
                    if (devdata.classGuid == Bt)
                    {
                        string hardware = GetStringPropertyForDevice(GuidPtr, devdata, 0x00000001);
                        // Prints the property string of every Bt-class device before filtering; a
                        // null string prints as an empty line.
                        Console.WriteLine(hardware);
                        if (hardware?.Contains("USB") == true && hardware.Contains("8087"))
                        {
                            if (hardware.Contains("0A2B") || hardware.Contains("0A2A") || hardware.Contains("07DC"))
                            {
                                SP_CLASSINSTALL_HEADER header = new SP_CLASSINSTALL_HEADER();
                                header.cbSize = (uint)Marshal.SizeOf(header);
                                header.InstallFunction = DIF_PROPERTYCHANGE;
                                SP_PROPCHANGE_PARAMS prm = new SP_PROPCHANGE_PARAMS();
                                prm.ClassInstallHeader = header;
                                prm.StateChange = action;
                                prm.Scope = Convert.ToUInt32(Scopes.Global);
                                prm.HwProfile = 0x00000000;

                                SetupDiSetClassInstallParams(GuidPtr, ref devdata, ref prm, (uint)Marshal.SizeOf(prm));
                                CheckError("SetupDiSetClassInstallParams", -1);

                                SetupDiChangeState(GuidPtr, ref devdata);
                                CheckError("SetupDiChangeState", -1);
                                break;
                            }
                        }
                    }
                    i++;
                }
            }
            finally
            {
                if (GuidPtr != IntPtr.Zero) SetupDiDestroyDeviceInfoList(GuidPtr);
            }
        }

        /// <summary>
        /// The reader for the USB class that requires USB, 8087 and 8000 in the string; Main calls
        /// it second.
        /// </summary>
        static int Get_P65_USB()
        {
            Guid guid = Guid.Empty;
            IntPtr GuidPtr = IntPtr.Zero;

            try
            {
                // get an info-set
                GuidPtr = SetupDiGetClassDevsW(ref guid, null, IntPtr.Zero, DIGCF_ALLCLASSES);
                CheckError("SetupDiGetClassDevs", -1);

                SP_DEVINFO_DATA devdata = new SP_DEVINFO_DATA();
                devdata.cbSize = (uint)Marshal.SizeOf(devdata);

                uint i = 0;

                while (true)
                {
                    // get device information
                    SetupDiEnumDeviceInfo(GuidPtr, i, out devdata);
                    if (Marshal.GetLastWin32Error() == ERROR_NO_MORE_ITEMS)
                        return 99;
                    CheckError("SetupDiEnumDeviceInfo", -1);
                    if (devdata.classGuid == Program.USB)
                    {
                        string hardware = GetStringPropertyForDevice(GuidPtr, devdata, 0x00000001);
                        // 8000 here and 8008 in Get_P65_USB1 are both substring tests, so a string
                        // holding both passes both filters, and either reader can report that
                        // device.
                        if (hardware?.Contains("USB") == true && hardware.Contains("8087") && (hardware.Contains("8000") ))
                        {
                            int status = 0, problemNumber = 0;
                            int ret = CM_Get_DevNode_Status(
                                ref status,
                                ref problemNumber,
                                devdata.devInst,
                                0);
                            if (ret == CR_SUCCESS)
                            {
                                if (((status & DN_HAS_PROBLEM) != 0)
                                    && (problemNumber == CM_PROB_DISABLED))
                                    return DeviceDisabled;
                                else
                                    if ((status & DN_HAS_PROBLEM) != 0)
                                    return DeviceProblem;
                                else if ((status & DN_PRIVATE_PROBLEM) != 0)
                                    return DeviceProblem;
                                else
                                if ((status & DN_STARTED) != 0)
                                    return DeviceRunning;
                                else
                                    return DeviceStopping;
                            }
                        }
                    }
                    i++;
                }
            }
            finally
            {
                if (GuidPtr != IntPtr.Zero) SetupDiDestroyDeviceInfoList(GuidPtr);
            }

        }
        /// <summary>
        /// The same as Get_P65_USB except that it requires 8008; Main checks this device first.
        /// </summary>
        static int Get_P65_USB1() // usb!!
        {
            Guid guid = Guid.Empty;
            IntPtr GuidPtr = IntPtr.Zero;

            try
            {
                // get an info-set
                GuidPtr = SetupDiGetClassDevsW(ref guid, null, IntPtr.Zero, DIGCF_ALLCLASSES);
                CheckError("SetupDiGetClassDevs", -1);

                SP_DEVINFO_DATA devdata = new SP_DEVINFO_DATA();
                devdata.cbSize = (uint)Marshal.SizeOf(devdata);

                uint i = 0;

                while (true)
                {
                    // get device information
                    SetupDiEnumDeviceInfo(GuidPtr, i, out devdata);
                    if (Marshal.GetLastWin32Error() == ERROR_NO_MORE_ITEMS)
                        return 99;
                    CheckError("SetupDiEnumDeviceInfo", -1);
                    if (devdata.classGuid == Program.USB)
                    {
                        string hardware = GetStringPropertyForDevice(GuidPtr, devdata, 0x00000001);
                        // Only the last substring differs from Get_P65_USB's filter; the readers
                        // and changers of this pair must keep these strings identical.
                        if (hardware?.Contains("USB") == true && hardware.Contains("8087") &&  (hardware.Contains("8008")))
                        {
                            int status = 0, problemNumber = 0;
                            int ret = CM_Get_DevNode_Status(
                                ref status,
                                ref problemNumber,
                                devdata.devInst,
                                0);
                            if (ret == CR_SUCCESS)
                            {
                                if (((status & DN_HAS_PROBLEM) != 0)
                                    && (problemNumber == CM_PROB_DISABLED))
                                    return DeviceDisabled;
                                else
                                    if ((status & DN_HAS_PROBLEM) != 0)
                                    return DeviceProblem;
                                else if ((status & DN_PRIVATE_PROBLEM) != 0)
                                    return DeviceProblem;
                                else
                                if ((status & DN_STARTED) != 0)
                                    return DeviceRunning;
                                else
                                    return DeviceStopping;
                            }
                            
                        }
                    }
                    i++;
                }
            }
            finally
            {
                if (GuidPtr != IntPtr.Zero) SetupDiDestroyDeviceInfoList(GuidPtr);
            }

        }
        /// <summary>
        /// Applies action to the first present USB-class device that passes Get_P65_USB's filter,
        /// and throws when no present device matches.
        /// </summary>
        static void Set_P65_USB(uint action)
        {
            Guid guid = Guid.Empty;
            IntPtr GuidPtr = IntPtr.Zero;

            try
            {
                // get an info-set
                GuidPtr = SetupDiGetClassDevsW(ref guid, null, IntPtr.Zero, DIGCF_ALLCLASSES | DIGCF_PRESENT);
                CheckError("SetupDiGetClassDevs", -1);

                SP_DEVINFO_DATA devdata = new SP_DEVINFO_DATA();
                devdata.cbSize = (uint)Marshal.SizeOf(devdata);

                uint i = 0;

                while (true)
                {
                    // get device information
                    SetupDiEnumDeviceInfo(GuidPtr, i, out devdata);
                    if (Marshal.GetLastWin32Error() == ERROR_NO_MORE_ITEMS)
                        CheckError("No device found matching filter.", 0x000CFFFF);
                    CheckError("SetupDiEnumDeviceInfo", -1);
                    if (devdata.classGuid == Program.USB)
                    {
                        string hardware = GetStringPropertyForDevice(GuidPtr, devdata, 0x00000001);
                        // Must stay the same filter as Get_P65_USB, or Main would change a
                        // different device from the one it checked.
                        if (hardware?.Contains("USB") == true && hardware.Contains("8087") && (hardware.Contains("8000")) )
                        {
                            SP_CLASSINSTALL_HEADER header = new SP_CLASSINSTALL_HEADER();
                            header.cbSize = (uint)Marshal.SizeOf(header);
                            header.InstallFunction = DIF_PROPERTYCHANGE;
                            SP_PROPCHANGE_PARAMS prm = new SP_PROPCHANGE_PARAMS();
                            prm.ClassInstallHeader = header;
                            prm.StateChange = action;
                            prm.Scope = Convert.ToUInt32(Scopes.Global);
                            prm.HwProfile = 0x00000000;

                            SetupDiSetClassInstallParams(GuidPtr, ref devdata, ref prm, (uint)Marshal.SizeOf(prm));
                            CheckError("SetupDiSetClassInstallParams", -1);

                            SetupDiChangeState(GuidPtr, ref devdata);
                            CheckError("SetupDiChangeState", -1);
                            break;
                        }
                    }
                    i++;
                }
            }
            finally
            {
                if (GuidPtr != IntPtr.Zero) SetupDiDestroyDeviceInfoList(GuidPtr);
            }
        }
        /// <summary>
        /// Applies action, a StateChangeAction value, to the first present device matching
        /// Get_P65_USB1's filter, then stops. Unlike the Get method it throws when no device matches.
        /// </summary>
        static void Set_P65_USB1(uint action) // usb!!
        {
            Guid guid = Guid.Empty;
            IntPtr GuidPtr = IntPtr.Zero;

            try
            {
                // get an info-set
                GuidPtr = SetupDiGetClassDevsW(ref guid, null, IntPtr.Zero, DIGCF_ALLCLASSES | DIGCF_PRESENT);
                CheckError("SetupDiGetClassDevs", -1);

                SP_DEVINFO_DATA devdata = new SP_DEVINFO_DATA();
                devdata.cbSize = (uint)Marshal.SizeOf(devdata);

                uint i = 0;

                while (true)
                {
                    // get device information
                    SetupDiEnumDeviceInfo(GuidPtr, i, out devdata);
                    // This throw is how Main's Disable or Enable call fails when the device its
                    // reader matched is missing from the present-only list.
                    if (Marshal.GetLastWin32Error() == ERROR_NO_MORE_ITEMS)
                        CheckError("No device found matching filter.", 0x000CFFFF);
                    CheckError("SetupDiEnumDeviceInfo", -1);
                    if (devdata.classGuid == Program.USB)
                    {
                        string hardware = GetStringPropertyForDevice(GuidPtr, devdata, 0x00000001);
                        if (hardware?.Contains("USB") == true && hardware.Contains("8087") && (hardware.Contains("8008")) )
                        {
                            SP_CLASSINSTALL_HEADER header = new SP_CLASSINSTALL_HEADER();
                            header.cbSize = (uint)Marshal.SizeOf(header);
                            header.InstallFunction = DIF_PROPERTYCHANGE;
                            SP_PROPCHANGE_PARAMS prm = new SP_PROPCHANGE_PARAMS();
                            prm.ClassInstallHeader = header;
                            prm.StateChange = action;
                            prm.Scope = Convert.ToUInt32(Scopes.Global);
                            prm.HwProfile = 0x00000000;

                            SetupDiSetClassInstallParams(GuidPtr, ref devdata, ref prm, (uint)Marshal.SizeOf(prm));
                            CheckError("SetupDiSetClassInstallParams", -1);

                            SetupDiChangeState(GuidPtr, ref devdata);
                            CheckError("SetupDiChangeState", -1);
                            // After the first match the loop ends, so a second device with the
                            // same string is never changed.
                            break;
                        }
                    }
                    i++;
                }
            }
            finally
            {
                if (GuidPtr != IntPtr.Zero) SetupDiDestroyDeviceInfoList(GuidPtr);
            }
        }

        /// <summary>
        /// The reader for the Sensor class that requires USB, 1546 and 01A7 in the string, and
        /// returns 99 when none matches.
        /// </summary>
        static int Get_u_blox_gpsDevice()
        {
            Guid guid = Guid.Empty;
            IntPtr GuidPtr = IntPtr.Zero;

            try
            {
                // get an info-set
                GuidPtr = SetupDiGetClassDevsW(ref guid, null, IntPtr.Zero, DIGCF_ALLCLASSES);
                CheckError("SetupDiGetClassDevs", -1);

                SP_DEVINFO_DATA devdata = new SP_DEVINFO_DATA();
                devdata.cbSize = (uint)Marshal.SizeOf(devdata);

                uint i = 0;

                while (true)
                {
                    // get device information
                    SetupDiEnumDeviceInfo(GuidPtr, i, out devdata);
                    if (Marshal.GetLastWin32Error() == ERROR_NO_MORE_ITEMS)
                        return 99;
                    CheckError("SetupDiEnumDeviceInfo", -1);
                    if (devdata.classGuid == Sensor)
                    {
                        string hardware = GetStringPropertyForDevice(GuidPtr, devdata, 0x00000001);
                        if (hardware?.Contains("USB") == true && (hardware.Contains("1546") && hardware.Contains("01A7")))
                        {
                            int status = 0, problemNumber = 0;
                            int ret = CM_Get_DevNode_Status(
                                ref status,
                                ref problemNumber,
                                devdata.devInst,
                                0);
                            if (ret == CR_SUCCESS)
                            {
                                if (((status & DN_HAS_PROBLEM) != 0)
                                    && (problemNumber == CM_PROB_DISABLED))
                                    return DeviceDisabled;
                                else
                                    if ((status & DN_HAS_PROBLEM) != 0)
                                    return DeviceProblem;
                                else if ((status & DN_PRIVATE_PROBLEM) != 0)
                                    return DeviceProblem;
                                else
                                if ((status & DN_STARTED) != 0)
                                    return DeviceRunning;
                                else
                                    return DeviceStopping;
                            }
                        }
                    }
                    i++;
                }
            }
            finally
            {
                if (GuidPtr != IntPtr.Zero) SetupDiDestroyDeviceInfoList(GuidPtr);
            }
        }

        /// <summary>
        /// The changer with the same Sensor-class filter as Get_u_blox_gpsDevice; it throws when no
        /// present device matches.
        /// </summary>
        static void Set_u_blox_Dev(uint action)
        {
            Guid guid = Guid.Empty;
            IntPtr GuidPtr = IntPtr.Zero;

            try
            {
                // get an info-set
                GuidPtr = SetupDiGetClassDevsW(ref guid, null, IntPtr.Zero, DIGCF_ALLCLASSES | DIGCF_PRESENT);
                CheckError("SetupDiGetClassDevs", -1);

                SP_DEVINFO_DATA devdata = new SP_DEVINFO_DATA();
                devdata.cbSize = (uint)Marshal.SizeOf(devdata);

                uint i = 0;

                while (true)
                {
                    // get device information
                    SetupDiEnumDeviceInfo(GuidPtr, i, out devdata);
                    if (Marshal.GetLastWin32Error() == ERROR_NO_MORE_ITEMS)
                        CheckError("No device found matching filter.", 0x000CFFFF);
                    CheckError("SetupDiEnumDeviceInfo", -1);
                    if (devdata.classGuid == Sensor)
                    {
                        string hardware = GetStringPropertyForDevice(GuidPtr, devdata, 0x00000001);
                        if (hardware?.Contains("USB") == true && (hardware.Contains("1546") && hardware.Contains("01A7")) )
                        {
                            SP_CLASSINSTALL_HEADER header = new SP_CLASSINSTALL_HEADER();
                            header.cbSize = (uint)Marshal.SizeOf(header);
                            header.InstallFunction = DIF_PROPERTYCHANGE;
                            SP_PROPCHANGE_PARAMS prm = new SP_PROPCHANGE_PARAMS();
                            prm.ClassInstallHeader = header;
                            prm.StateChange = action;
                            prm.Scope = Convert.ToUInt32(Scopes.Global);
                            prm.HwProfile = 0x00000000;



                            SetupDiSetClassInstallParams(GuidPtr, ref devdata, ref prm, (uint)Marshal.SizeOf(prm));
                            CheckError("SetupDiSetClassInstallParams", -1);

                            SetupDiChangeState(GuidPtr, ref devdata);
                            CheckError("SetupDiChangeState", -1);
                            break;
                        }
                    }
                    i++;
                }
            }
            finally
            {
                if (GuidPtr != IntPtr.Zero) SetupDiDestroyDeviceInfoList(GuidPtr);
            }
        }
        
        /// <summary>
        /// Sequential layout of two uints, 8 bytes, in the order SetupAPI reads them: cbSize, then
        /// InstallFunction.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct SP_CLASSINSTALL_HEADER
        {
            public uint cbSize;
            public uint InstallFunction;
        }

        /// <summary>
        /// The per-device element filled by SetupDiEnumDeviceInfo. devInst is the devnode value
        /// passed to CM_Get_DevNode_Status, and the pointer-sized reserved field makes the struct
        /// 28 or 32 bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct SP_DEVINFO_DATA
        {
            public uint cbSize;
            public Guid classGuid;
            public uint devInst;
            public IntPtr reserved;
        }

        /// <summary>
        /// The header comes first, as SetupDiSetClassInstallParams reads it at the start of the
        /// buffer; the full 20-byte size is passed as ClassInstallParamsSize.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct SP_PROPCHANGE_PARAMS
        {
            public SP_CLASSINSTALL_HEADER ClassInstallHeader;
            public uint StateChange;
            public uint Scope;
            public uint HwProfile;
        }

    }
}

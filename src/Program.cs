/*
 * Restarts a PCI device, found by its hardware ID, by disabling and then re-enabling it through
 * the Windows setup API, with audio muted during the restart. Main first asks GetUSB_8C2D for the
 * device's node status. It then opens the audio DLL, saves the mute state, mutes, and calls SetDev
 * twice with a 3000 ms wait after each call. GetUSB_8C2D and SetDev walk the device list the same
 * way: they enumerate every device of all classes by index, compare its class GUID with USB, read
 * property 1 through GetStringPropertyForDevice, and search it for "PCI", "8086" and "8C2D".
 * CheckError turns a nonzero Win32 error code into an ApplicationException, which is how both
 * loops stop on failure.
 */
using System;
using System.Linq;
using System.Threading;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace USB_8C2D
{
    /// <summary>
    /// Holds the native imports, setupapi constants and structs, and the static routines; apart
    /// from the USB class GUID, every handle and buffer is local to a single call.
    /// </summary>
    static class Program
    {
        /// <summary>
        /// Imports from the audio DLL; Main calls OpenAdu before GetMute and SetMute, and calls
        /// CloseAdu last, in its finally block.
        /// </summary>
        [DllImport("AudioControlDLL.dll")]
        public static extern void CloseAdu();
        [DllImport("AudioControlDLL.dll")]
        public static extern int OpenAdu();
        [DllImport("AudioControlDLL.dll")]
        public static extern int GetMute();
        [DllImport("AudioControlDLL.dll")]
        public static extern int SetMute(int State);


        /// <summary>
        /// These numbers are passed straight to setupapi as StateChange; Disable gets 2 by
        /// auto-increment.
        /// </summary>
        internal enum StateChangeAction : int
        {
            Enable = 1,   // enable
            Disable,       // disable
            PropChange,    // Change configuration
            Start,         // start (SP_PROPCHANGE_PARAMS only)
            Stop           // stop  (SP_PROPCHANGE_PARAMS only)
        }

        /// <summary>
        /// Passed as SP_PROPCHANGE_PARAMS.Scope; SetDev uses only Global.
        /// </summary>
        internal enum Scopes : int
        {
            Global = 1,
            ConfigSpecific = 2,
            ConfigGeneral = 4
        }

        /// <summary>
        /// Flags for SetupDiGetClassDevsW; both callers pass only DIGCF_ALLCLASSES, and without
        /// DIGCF_PRESENT the list also includes devices that are not currently present.
        /// </summary>
        const uint DIGCF_DEFAULT = 0x00000001;
        const uint DIGCF_PRESENT = 0x00000002;
        const uint DIGCF_ALLCLASSES = 0x00000004;
        const uint DIGCF_PROFILE = 0x00000008;
        const uint DIGCF_DEVICEINTERFACE = 0x00000010;

        /// <summary>
        /// Win32 error codes compared with Marshal.GetLastWin32Error: 259 marks the end of
        /// enumeration, and 13 makes GetStringPropertyForDevice return null.
        /// </summary>
        const uint ERROR_INVALID_DATA = 13;
        const uint ERROR_NO_MORE_ITEMS = 259;
        const uint ERROR_ELEMENT_NOT_FOUND = 1168;

        const uint DIF_PROPERTYCHANGE = 0x00000012;
        const int CR_SUCCESS = 0;
        /// <summary>
        /// Results of GetUSB_8C2D, chosen from the CM_Get_DevNode_Status output in the order of
        /// tests shown in that method.
        /// </summary>
        const int DeviceFailed = 0;
        const int DeviceDisabled = 1;
        const int DeviceStopping = 2;
        const int DeviceRunning = 3;
        const int DeviceProblem = 4;

        /// <summary>
        /// Bits of the node status word, and the problem number, that GetUSB_8C2D tests.
        /// </summary>
        const int DN_HAS_PROBLEM = 0x00000400;
        const int CM_PROB_DISABLED = 0x00000016;
        const int DN_PRIVATE_PROBLEM = 0x00008000;
        const int DN_STARTED = 0x00000008;

        /// <summary>
        /// Class GUID that each enumerated device's classGuid must equal before its hardware ID is
        /// read.
        /// </summary>
        static Guid USB = new Guid("36fc9e60-c465-11cf-8056-444553540000");

        /// <summary>
        /// Sequential layout keeps field order as declared for marshaling; each cbSize field is
        /// filled with Marshal.SizeOf before the struct is passed to setupapi.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct SP_CLASSINSTALL_HEADER
        {
            public UInt32 cbSize;
            public UInt32 InstallFunction;
        }

        /// <summary>
        /// A header followed by the state change, scope and profile; SetDev passes the full
        /// marshaled size of this struct to SetupDiSetClassInstallParams.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct SP_PROPCHANGE_PARAMS
        {
            public SP_CLASSINSTALL_HEADER ClassInstallHeader;
            public UInt32 StateChange;
            public UInt32 Scope;
            public UInt32 HwProfile;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct SP_DEVINFO_DATA
        {
            public uint cbSize;
            public Guid classGuid;
            public uint devInst;
            public IntPtr reserved;
        }

        /// <summary>
        /// SetLastError = true lets CheckError and the loops read each call's error with
        /// Marshal.GetLastWin32Error.
        /// </summary>
        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern bool SetupDiEnumDeviceInfo(
            IntPtr deviceInfoSet, uint memberIndex, out SP_DEVINFO_DATA deviceInfoData);

        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern bool SetupDiDestroyDeviceInfoList(IntPtr handle);

        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern bool SetupDiSetClassInstallParams(IntPtr deviceInfoSet,
            [In] ref SP_DEVINFO_DATA deviceInfoData,
            [In] ref SP_PROPCHANGE_PARAMS classInstallParams,
            UInt32 ClassInstallParamsSize);

        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern IntPtr SetupDiGetClassDevsW([In] ref System.Guid ClassGuid,
            [MarshalAs(UnmanagedType.LPWStr)] string Enumerator, IntPtr parent, uint flags);

        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern bool SetupDiChangeState(IntPtr deviceInfoSet,
            [In] ref SP_DEVINFO_DATA deviceInfoData);

        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern bool SetupDiGetDeviceRegistryPropertyW(
            IntPtr DeviceInfoSet,
            [In] ref SP_DEVINFO_DATA DeviceInfoData,
            uint Property,
            out uint PropertyRegDataType,
            IntPtr PropertyBuffer,
            uint PropertyBufferSize,
            [In] [Out] ref uint RequiredSize);

        /// <summary>
        /// Returns a CR_ code directly instead of through the last error; GetUSB_8C2D compares it
        /// with CR_SUCCESS.
        /// </summary>
        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern int CM_Get_DevNode_Status(ref int pulStatus,
            ref int pulProblemNumber,
            uint dnDevInst,
            int ulFlags);

        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // Runs before the audio DLL is opened, so an exception here leaves the mute state
            // unchanged and nothing open to close.
            GetUSB_8C2D();
           
            OpenAdu();
            // Read before SetMute(1) overwrites it, so the finally block can restore it.
            int oldMute = GetMute();

            SetMute(1);
            // Audio stays muted through the disable, both 3000 ms pauses and the re-enable; the
            // earlier state is put back even when SetDev throws.
            try
            {
                SetDev(StateChangeAction.Disable);
                Thread.Sleep(3000);
                SetDev(StateChangeAction.Enable);
                Thread.Sleep(3000);
            }
            finally
            {
                SetMute(oldMute);
                CloseAdu();
            }
        }

        /// <summary>
        /// 获取8C2D当前状态
        /// </summary>
        static private int GetUSB_8C2D()
        {
            // Guid.Empty with DIGCF_ALLCLASSES requests devices of every class; the list handle is
            // destroyed in the finally block.
            Guid g = Guid.Empty;
            IntPtr devInfo = IntPtr.Zero;
            try
            {
                devInfo = SetupDiGetClassDevsW(ref g, null,
                    IntPtr.Zero, DIGCF_ALLCLASSES);
                CheckError("SetupDiGetClassDevs", -1);

                SP_DEVINFO_DATA devdata = new SP_DEVINFO_DATA();
                // setupapi checks cbSize against the struct size when filling device data.
                devdata.cbSize = (uint)Marshal.SizeOf(devdata);
                uint i = 0;
                do
                {
                    // The end of the list is detected through the last error, ERROR_NO_MORE_ITEMS,
                    // and 99 is returned when every index was tried without a match.
                    SetupDiEnumDeviceInfo(devInfo, i, out devdata);
                    if (Marshal.GetLastWin32Error() == ERROR_NO_MORE_ITEMS)
                        return 99;
                    CheckError("SetupDiEnumDeviceInfo", -1);

                    if (devdata.classGuid == USB)
                    {
                        string hardwareID = GetStringPropertyForDevice(devInfo,
                        devdata, 1);

                        // A device matches only when its hardware ID contains all three
                        // substrings; a null ID, where the property is missing, is skipped.
                        if (hardwareID != null && hardwareID.Contains("PCI") && hardwareID.Contains("8086") && hardwareID.Contains("8C2D"))
                        {
                            int pulStatus = 0;
                            int pulProblemNumber = 0;
                            // If the status query fails, the device counts as no match and the
                            // loop moves on to the next index.
                            int cr = CM_Get_DevNode_Status(ref pulStatus, ref pulProblemNumber, devdata.devInst, 0);
                            if (cr == CR_SUCCESS)
                            {

                                // The tests run in order, so a problem outweighs DN_STARTED:
                                // status 0x408 with problem 0x16 gives DeviceDisabled (1), the
                                // same status with another problem gives DeviceProblem (4), and
                                // status 0x8 alone gives DeviceRunning (3).
                                if ((pulStatus & DN_HAS_PROBLEM) != 0)
                                {
                                    if (pulProblemNumber == CM_PROB_DISABLED)
                                        return DeviceDisabled;
                                    return DeviceProblem;
                                }

                                if ((pulStatus & DN_PRIVATE_PROBLEM) != 0)
                                {
                                    return DeviceProblem;
                                }

                                if ((pulStatus & DN_STARTED) != 0)
                                {
                                    return DeviceRunning;
                                }
                                // Reached when no problem bit and no DN_STARTED bit is set, for
                                // example when the status is 0.
                                return DeviceStopping;
                            }
                        }

                    }
                    i++;
                } while (true);
            }
            finally
            {
                if (devInfo != IntPtr.Zero) SetupDiDestroyDeviceInfoList(devInfo);
            }
        }

        /// <summary>
        /// action Disable 禁用 Enable 启用
        /// </summary>
        static private void SetDev(StateChangeAction action)
        {
            // Builds the same all-class list as GetUSB_8C2D, applies the state change to the first
            // matching device, and then leaves the loop.
            Guid g = Guid.Empty;
            IntPtr devInfo = IntPtr.Zero;
            try
            {
                devInfo = SetupDiGetClassDevsW(ref g, null,
                            IntPtr.Zero, DIGCF_ALLCLASSES);

                CheckError("SetupDiGetClassDevs", -1);

                SP_DEVINFO_DATA devdata = new SP_DEVINFO_DATA();
                devdata.cbSize = (uint)Marshal.SizeOf(devdata);
                UInt32 i = 0;
                do
                {
                    SetupDiEnumDeviceInfo(devInfo, i, out devdata);
                    // Running past the end of the list throws through CheckError, because any
                    // nonzero code passed in is reported.
                    if (Marshal.GetLastWin32Error() == ERROR_NO_MORE_ITEMS)
                        CheckError("No device found matching filter.", 851967);
                    CheckError("SetupDiEnumDeviceInfo", -1);
                    if (devdata.classGuid == USB)
                    {
                        string hardwareID = GetStringPropertyForDevice(devInfo,
                        devdata, 1);
                        if (hardwareID != null && hardwareID.Contains("PCI")&& hardwareID.Contains("8086") && hardwareID.Contains("8C2D"))
                        {

                            SP_CLASSINSTALL_HEADER header = new SP_CLASSINSTALL_HEADER();
                            header.cbSize = (uint)Marshal.SizeOf(header);
                            // DIF_PROPERTYCHANGE in the header tells setupapi that the class
                            // install parameters that follow are property-change parameters.
                            header.InstallFunction = DIF_PROPERTYCHANGE;

                            SP_PROPCHANGE_PARAMS propchange = new SP_PROPCHANGE_PARAMS();

                            propchange.ClassInstallHeader = header;
                            // Enable becomes 1 and Disable becomes 2 here.
                            propchange.StateChange = (uint)action;
                            // Scopes.Global applies the change across hardware profiles. With this
                            // scope, HwProfile is not used.
                            propchange.Scope = (uint)Scopes.Global;
                            propchange.HwProfile = 0;

                            // The parameters must be set on the device before SetupDiChangeState,
                            // which applies them.
                            SetupDiSetClassInstallParams(devInfo, ref devdata,
                                ref propchange, (uint)Marshal.SizeOf(propchange));
                            CheckError("SetupDiSetClassInstallParams", -1);

                            SetupDiChangeState(devInfo, ref devdata);

                            CheckError("SetupDiChangeState", -1);
                            // Leaves the loop after one device, so any later matching device keeps
                            // its state.
                            break;
                        }

                    }
                    i++;
                } while (true);
            }
            finally
            {
                if (devInfo != IntPtr.Zero) SetupDiDestroyDeviceInfoList(devInfo);
            }
        }

        /// <summary>
        /// With the default of -1 it reads the thread's last Win32 error; any other value is used
        /// as the code itself, so passing a nonzero code always throws.
        /// </summary>
        static void CheckError(string message, int lasterror = -1)
        {
            int LastError;
            if (lasterror == -1)
                LastError = Marshal.GetLastWin32Error();
            else LastError = lasterror;

            if (LastError != 0)
                throw new ApplicationException(String.Format(
                    "Error disabling hardware device (Code {0}): {1}",
                    LastError, message));
        }

        /// <summary>
        /// Reads a device registry property as a UTF-16 string; returns null when setupapi reports
        /// ERROR_INVALID_DATA and throws through CheckError for any other error.
        /// </summary>
        static String GetStringPropertyForDevice(IntPtr info,
            SP_DEVINFO_DATA devdata, uint propId)
        {
            uint RegType, RequiredSize;
            IntPtr PropertyBuffer = IntPtr.Zero;
            try
            {
                // Starts with 512 bytes; a RequiredSize of 600, for example, reallocates the
                // buffer to 600 bytes and repeats the call.
                UInt32 PropertyBufferSize = 512;
                PropertyBuffer = Marshal.AllocHGlobal((int)PropertyBufferSize);
                RequiredSize = 0;
                bool ret = SetupDiGetDeviceRegistryPropertyW(info, ref devdata,
                    propId, out RegType, PropertyBuffer, PropertyBufferSize,
                    ref RequiredSize);
                // A property larger than the buffer is asked for again in a buffer of its size.
                if (!ret && RequiredSize > PropertyBufferSize)
                {
                    PropertyBufferSize = RequiredSize;
                    PropertyBuffer = Marshal.ReAllocHGlobal(PropertyBuffer, (IntPtr)PropertyBufferSize);
                    ret = SetupDiGetDeviceRegistryPropertyW(info, ref devdata,
                        propId, out RegType, PropertyBuffer, PropertyBufferSize,
                        ref RequiredSize);
                }

                // Exactly RequiredSize bytes are copied, as reported by the most recent property
                // call.
                byte[] buf = new byte[RequiredSize];
                Marshal.Copy(PropertyBuffer, buf, 0, (int)RequiredSize);



                // Marshal.Copy does not change the saved error, so this is still the error of the
                // last property call.
                int LastError = Marshal.GetLastWin32Error();
                if (LastError == ERROR_INVALID_DATA)
                {
                    return null;
                }

                CheckError("SetupDiGetDeviceProperty", LastError);
                // Null-separated strings in the buffer stay in one string, so the callers'
                // Contains checks search all of them together.
                return System.Text.Encoding.Unicode.GetString(buf);
            }
            finally
            {
                // Frees the buffer on every path, including after ReAllocHGlobal has returned a
                // new pointer.
                if (PropertyBuffer != IntPtr.Zero) Marshal.FreeHGlobal(PropertyBuffer);
            }
        }


    }
}

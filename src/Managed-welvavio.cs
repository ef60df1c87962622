/*
 * Declares managed mirrors of a native library's data types so the interop marshaler can copy them
 * across the boundary byte for byte. The structs use sequential layout with explicit packing, the
 * enums carry integer values shared with the native side, and welvavioInterface is a block of
 * pointer-sized slots. Larger structs are built from the small vectors, quaternions and sizes:
 * welvavioTrackingState holds three welvavioPoseStatef, and each of those wraps a welvavioPosef.
 * Fields marked ByValArray or ByValTStr are inlined at a fixed width, so each field's position and
 * size matter more than its name.
 */
using System;
using System.Runtime.InteropServices;

namespace WELVAVIO
{
    /// <summary>
    /// Whether the display with a given EDID vendor and product id is connected.
    /// </summary>
    public enum welvavioDispStateType
    {
        /// <summary>
        /// Disconnected is 0 and Connected 1 by declaration order, so inserting a member above them
        /// changes the values exchanged with native code.
        /// </summary>
        welvavioDispState_Disconnected,
        welvavioDispState_Connected,
    }

    /// <summary>
    /// Where one eye's image lands: the adapter that drives the display, the eye's part of the
    /// display and its rotation.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 8, CharSet = CharSet.Ansi)]
    public struct welvavioDisplayInfo
    {
        /// <summary>
        /// The LUID is carried as eight raw bytes with byte alignment, so ViewPort follows at
        /// offset 8 and Rotate at 24, 28 bytes in all.
        /// </summary>
        public welvavioGraphicsLuid Luid;
        public welvavioViewPort ViewPort;
        public welvavioEyeRotateType Rotate;
    }

    /// <summary>
    /// With Pack 4 there are no gaps: Eye sits at 0, Fov at 4, DistortedViewport at 20 and
    /// HmdToEyePose at 36, 64 bytes in total.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4, CharSet = CharSet.Ansi)]
    public struct welvavioEyeRenderInfo
    {
        public welvavioEyeType Eye;
        public welvavioFovPort Fov;
        public welvavioRecti DistortedViewport;
        /// <summary>
        /// The eye's pose relative to the head, as calcEyePoses takes it.
        /// </summary>
        public welvavioPosef HmdToEyePose;
    }

    /// <summary>
    /// Each value is a count of quarter turns, so the value times 90 gives degrees; 3 means 270.
    /// </summary>
    public enum welvavioEyeRotateType
    {
        welvavioEye_rotate_0 = 0,
        welvavioEye_rotate_90 = 1,
        welvavioEye_rotate_180 = 2,
        welvavioEye_rotate_270 = 3
    }

    public enum welvavioEyeType
    {
        /// <summary>
        /// Left is 0 and Right 1, so Count equals 2, the number of eyes, and is not an eye itself.
        /// </summary>
        welvavioEye_Left,
        welvavioEye_Right,
        welvavioEye_Count
    }

    [StructLayout(LayoutKind.Sequential, Pack = 4, CharSet = CharSet.Ansi)]
    public struct welvavioFovPort
    {
        public float UpTan, DownTan, LeftTan, RightTan;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 8, CharSet = CharSet.Ansi)]
    public unsafe struct welvavioGraphicsLuid
    {
        /// <summary>
        /// The marshaler inlines exactly eight bytes; an array of any other length makes marshaling
        /// to native code throw, so create it as new byte[8].
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
        public byte[] pad;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 8, CharSet = CharSet.Ansi)]
    public unsafe struct welvavioHmdInfo
    {
      /// <summary>
      /// With CharSet.Ansi each ByValTStr field is a fixed 64-byte buffer that includes its
      /// terminating null, so at most 63 characters come through; the two names fill offsets 0 to
      /// 128, putting VendorId at 128.
      /// </summary>
      [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
      public string ProductName;

      [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
      public string Manufacturer;

      public int VendorId;
      public int ProductId;

      /// <summary>
      /// SerialNumber spans offsets 136 to 160 and holds at most 23 characters; the firmware ints
      /// then sit at 160 and 164 and Resolution at 168, 176 bytes in total.
      /// </summary>
      [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 24)]
      public string SerialNumber;

      public int FirmwareMajor, FirmwareMinor;

      /// <summary>
      /// Width and height of the display, in the same w, h order as welvavioSizei.
      /// </summary>
      public welvavioSizei Resolution;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 8, CharSet = CharSet.Ansi)]
    public struct welvavioHmdStatus
    {
        /// <summary>
        /// Declaring these as byte keeps each flag one byte wide, six bytes in all; bool fields
        /// would marshal as four-byte values by default.
        /// </summary>
        public byte IsVisible, HmdPresent, HmdMounted, DisplayLost, ServiceReady, ShouldQuit;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 8, CharSet = CharSet.Ansi)]
    public unsafe struct welvavioInputState
    {
        /// <summary>
        /// The double sits at 0, then each two-element array is inlined: 8 bytes apiece for the
        /// four scalar arrays (offsets 8, 16, 24, 32) and 16 for each vector pair (40 and 56), 72
        /// bytes total.
        /// </summary>
        public double TimeInSeconds;

        /// <summary>
        /// Like every ByValArray here, the managed array must hold exactly SizeConst elements when
        /// the struct is marshaled to native code, otherwise marshaling throws.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
        public uint[] HandButtons;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
        public uint[] HandTouches;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
        public float[] Trigger;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
        public float[] Grip;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
        public welvavioVector2f[] TouchPad;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
        public welvavioVector2f[] JoyStick;
    }

    /// <summary>
    /// There is no StructLayout attribute, but C# structs default to sequential layout, so these
    /// IntPtr slots lie in declaration order one pointer apart; if the struct is filled from a
    /// native block, reordering, inserting or removing a field shifts every later entry.
    /// </summary>
    internal struct welvavioInterface
    {
        public IntPtr welvavio_initialise;
        public IntPtr welvavio_shutdown;
        public IntPtr welvavio_createHmd;
        public IntPtr welvavio_destroyHmd;
        public IntPtr welvavio_getVersionString;
        public IntPtr welvavio_getTimeSeconds;
        public IntPtr welvavio_getHmdInfo;
        public IntPtr welvavio_getEyeDisplayInfo;
        public IntPtr welvavio_getEyeRenderInfo;
        public IntPtr welvavio_getHmdStatus;
        public IntPtr welvavio_setTrackingOriginType;
        public IntPtr welvavio_getTrackingOriginType;
        public IntPtr welvavio_recenterTrackingOrigin;
        public IntPtr welvavio_getTrackingState;
        public IntPtr welvavio_getTrackedDeviceCaps;
        public IntPtr welvavio_getInputState;
        public IntPtr welvavio_getFloatConfig;
        public IntPtr welvavio_setFloatConfig;
        public IntPtr welvavio_getIntConfig;
        public IntPtr welvavio_setIntConfig;
        public IntPtr welvavio_getStringConfig;
        public IntPtr welvavio_setStringConfig;
        public IntPtr welvavio_getPredictedDisplayTime;
        public IntPtr welvavio_getFovTextureSize;
        public IntPtr welvavio_getHmdDistortedUV;
        public IntPtr getTextureSwapChainLength;
        public IntPtr getTextureSwapChainCurrentIndex;
        public IntPtr getTextureSwapChainDesc;
        public IntPtr commitTextureSwapChain;
        public IntPtr destroyTextureSwapChain;
        public IntPtr destroyMirrorTexture;
        public IntPtr submitFrame;
        public IntPtr getDxGlInterface;
        public IntPtr welvavio_Matrix4f_Projection;
        public IntPtr welvavio_Matrix4f_OrthoSubProjection;
        public IntPtr welvavio_calcEyePoses;
        public IntPtr welvavio_Posef_FlipHandedness;
        public IntPtr welvavio_getDisplayState;
        public IntPtr welvavio_getClientCount;
        public IntPtr welvavio_getClientPids;
        public IntPtr welvavio_logMessage;
        public IntPtr welvavio_getTrackerCount;
        public IntPtr welvavio_getTrackerDesc;
        public IntPtr welvavio_getTrackerPose;
        public IntPtr welvavio_triggerHapticPulse ;
        public IntPtr welvavio_getVector3fConfig;
        public IntPtr welvavio_setVector3fConfig;
        public IntPtr welvavio_getQuatfConfig;
        public IntPtr welvavio_setQuatfConfig;
        public IntPtr welvavio_getConnectedDevices;
        public IntPtr welvavio_getTrackedDevicePoseState;
        public IntPtr welvavio_getTrackedDeviceFloatProperty;
        public IntPtr welvavio_getTrackedDeviceIntProperty;
        public IntPtr welvavio_getTrackedDeviceStringProperty;
        public IntPtr welvavio_getTrackedDeviceVector3fProperty;
        public IntPtr welvavio_getTrackedDeviceQuatfProperty;
    };

    public enum welvavioLogLevel
    {
        /// <summary>
        /// Levels start at 1, not 0, and rise with severity from Trace 1 to Emerg 9.
        /// </summary>
        welvavioTrace = 1,
        welvavioDebug = 2,
        welvavioInfo = 3,
        welvavioNotice = 4,
        welvavioWarn = 5,
        welvavioErr = 6,
        welvavioCritical = 7,
        welvavioAlert = 8,
        welvavioEmerg = 9,
    }

    [StructLayout(LayoutKind.Sequential, Pack = 4, CharSet = CharSet.Ansi)]
    public unsafe struct welvavioMatrix4f
    {
        /// <summary>
        /// Sixteen floats are inlined as a 64-byte block; the array must have exactly 16 elements
        /// when marshaled.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        public float[] M;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 8, CharSet = CharSet.Ansi)]
    public unsafe struct welvavioPoseStatef
    {
        public welvavioPosef ThePose;
        public welvavioVector3f AngularVelocity;
        public welvavioVector3f LinearVelocity;
        public welvavioVector3f AngularAcceleration;
        public welvavioVector3f LinearAcceleration;
        /// <summary>
        /// The double sits after 19 floats (76 bytes) of pose and velocity data; with Pack = 8 the
        /// runtime inserts 4 bytes before it to reach offset 80.
        /// </summary>
        public double TimeInSeconds;
        /// <summary>
        /// StatusFlags follows the double at offset 88, and the four pad bytes take the size from
        /// 92 to 96, a multiple of the double's 8-byte alignment, so arrays of this struct stay
        /// aligned.
        /// </summary>
        public uint StatusFlags;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        private byte[] pad;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 4, CharSet = CharSet.Ansi)]
    public struct welvavioPosef
    {
        /// <summary>
        /// Orientation takes 16 bytes and Position 12 right after it, 28 bytes with no gaps under
        /// Pack 4.
        /// </summary>
        public welvavioQuatf Orientation;
        public welvavioVector3f Position;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 4, CharSet = CharSet.Ansi)]
    public struct welvavioQuatf
    {
        public float x, y, z, w;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 4, CharSet = CharSet.Ansi)]
    public struct welvavioRecti
    {
        /// <summary>
        /// Pos sits at 0 and Size at 8, the same x, y, width, height order as welvavioViewPort.
        /// </summary>
        public welvavioVector2i Pos;
        public welvavioSizei Size;
    }

    public enum welvavioResult
    {
        /// <summary>
        /// welvavio_success is 0 and each later value counts up by one in declaration order, so
        /// adding or moving a member changes every code after it.
        /// </summary>
        welvavio_success,
        welvavio_failed,
        welvavio_dll_failed,
        welvavio_dll_wrong,
        welvavio_interface_not_found,
        welvavio_invalid_param,
        welvavio_rpc_failed,
        welvavio_share_mem_failed,
        welvavio_unsupport_render_name,
        welvavio_no_display,
        welvavio_no_render_device,
        welvavio_app_not_visible,
        welvavio_srv_not_ready,
        welvavio_dll_srv_mismatch,
        welvavio_app_adapter_mismatch,
    }

    [StructLayout(LayoutKind.Sequential, Pack = 4, CharSet = CharSet.Ansi)]
    public struct welvavioSizei
    {
        public int w, h;
    }

    public enum welvavioStatusBits
    {
        /// <summary>
        /// These are distinct bits tested with a bitwise AND; a flags value of 3 has both
        /// orientation and position set.
        /// </summary>
        welvavioStatus_OrientationTracked = 1,
        welvavioStatus_PositionTracked = 2,
    }

    public enum welvavioTrackedDeviceCap
    {
        /// <summary>
        /// These use the same bit values, 1 and 2, as welvavioStatusBits and combine the same way
        /// with OR.
        /// </summary>
        welvavioTrackedDeviceCap_Oritentation = 1,
        welvavioTrackedDeviceCap_Position = 2,
    }

    public enum welvavioTrackedDeviceProp
    {
        welvavioTrackedDeviceProp_None = 0,
        /// <summary>
        /// Values after None count up implicitly, from RenderModelTranslation at 1 through
        /// PoseRefreshRate at 5; inserting a member renumbers those after it.
        /// </summary>
        welvavioTrackedDeviceCap_RenderModelTranslation_Vector3f,
        welvavioTrackedDeviceCap_RenderModelRotation_Quatf,
        welvavioTrackedDeviceCap_BatteryLevel_int,
        welvavioTrackedDeviceCap_BatteryPercent_int,
        welvavioTrackedDeviceCap_PoseRefreshRate_Float,
    }

    public enum welvavioTrackedDeviceType
    {
        /// <summary>
        /// Each device type is its own bit (1, 2, 4), so several can be OR-ed into one mask, e.g.
        /// HMD | LeftController = 3; without a Flags attribute, ToString of such a combination
        /// prints the number.
        /// </summary>
        welvavioTrackedDevice_HMD = 1,
        welvavioTrackedDevice_LeftController = 1 << 1,
        welvavioTrackedDevice_RightController = 1 << 2,
    }

    [StructLayout(LayoutKind.Sequential, Pack = 4, CharSet = CharSet.Ansi)]
    public struct welvavioTrackerDesc
    {
        public float HFovInRadians;
        public float VFovInRadians;
        public float NearZInMeters;
        public float FarZInMeters;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 8, CharSet = CharSet.Ansi)]
    public unsafe struct welvavioTrackerPose
    {
        /// <summary>
        /// Pack is 8 but no member is wider than 4 bytes, so Pose follows StatusFlags at offset 4
        /// and the struct is 32 bytes.
        /// </summary>
        public uint StatusFlags;
        public welvavioPosef Pose;
    }

    public enum welvavioTrackingOrigin
    {
        /// <summary>
        /// EyeLevel is 0 and FloorLevel 1; Count, at 2, is the number of origins and not an origin.
        /// </summary>
        welvavioTrackingOrigin_EyeLevel,
        welvavioTrackingOrigin_FloorLevel,
        welvavioTrackingOrigin_Count,
    }

    [StructLayout(LayoutKind.Sequential, Pack = 8, CharSet = CharSet.Ansi)]
    public unsafe struct welvavioTrackingState
    {
        /// <summary>
        /// HeadPose takes 96 bytes and HandPoses adds two more inline, 288 bytes in all; the array
        /// must hold exactly two entries when marshaled to native code.
        /// </summary>
        public welvavioPoseStatef HeadPose;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
        public welvavioPoseStatef[] HandPoses;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 4, CharSet = CharSet.Ansi)]
    public struct welvavioVector2f
    {
        public float x, y;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 4, CharSet = CharSet.Ansi)]
    public struct welvavioVector2i
    {
        public int x, y;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 4, CharSet = CharSet.Ansi)]
    public struct welvavioVector3f
    {
        public float x, y, z;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 4, CharSet = CharSet.Ansi)]
    public struct welvavioViewPort
    {
        /// <summary>
        /// These are four 32-bit ints, 16 bytes, laid out in the same order and size as
        /// welvavioRecti's Pos and Size.
        /// </summary>
        public Int32 x;
        public Int32 y;
        public Int32 width;
        public Int32 height;
    }
}

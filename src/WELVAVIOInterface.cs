/*
 * Wraps the runtime's native function table as typed delegates. initialise must run first: it
 * reaches the library through the single welvavio_getInterface export and copies the table into
 * welvavioInterface. It then uses reflection to store one delegate per non-null pointer in a field
 * of this class, and records the runtime's own initialise result. That recorded result gates
 * createHmd. Three fields stay private and are reached only through the wrapper methods. The
 * public ones are called directly and stay null until initialise binds them.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;

namespace WELVAVIO {

    /// <summary>
    /// Loads the runtime's native library, reads the function table it hands out and binds each
    /// entry that WELVAVIOClient calls to the field of the same name, less its welvavio_ prefix.
    /// </summary>
    internal class WELVAVIOInterface
    {
        /// <summary>
        /// The library is resolved at the first call, not at class load. That is why a missing file
        /// surfaces as the exception caught in initialise.
        /// </summary>
        [DllImport("welvavio", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr welvavio_getInterface();

        /// <summary>
        /// Starts as welvavio_failed, so createHmd called before a successful initialise returns
        /// failure and never touches the unbound delegate.
        /// </summary>
        private welvavioResult result = welvavioResult.welvavio_failed;

        /// <summary>
        /// A missing library gives welvavio_dll_failed, a library without the export
        /// welvavio_dll_wrong and a null table welvavio_interface_not_found; createHmd then
        /// returns the same result.
        /// </summary>
        public welvavioResult initialise()
        {
            IntPtr table;
            try { table = welvavio_getInterface(); }
            catch (DllNotFoundException) { return result = welvavioResult.welvavio_dll_failed; }
            catch (EntryPointNotFoundException) { return result = welvavioResult.welvavio_dll_wrong; }
            if (table == IntPtr.Zero) return result = welvavioResult.welvavio_interface_not_found;

            // The copy is by layout. The field order and sizes of welvavioInterface must match the
            // native table exactly, or pointers land in the wrong fields.
            welvavioInterface functions = Marshal.PtrToStructure<welvavioInterface>(table);
            // NonPublic is needed so the private welvavio_-prefixed fields below are found; Public
            // covers the rest.
            BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            // GetFields with no flags returns only public fields, so only the public entries of
            // welvavioInterface take part in binding.
            foreach (FieldInfo entry in typeof(welvavioInterface).GetFields())
            {
                // Unboxing cast: every public field of welvavioInterface must be an IntPtr, or
                // this throws InvalidCastException.
                IntPtr fn = (IntPtr)entry.GetValue(functions);
                // The exact name is tried first, which is how entries land in the three private
                // fields that keep the prefix. Otherwise every "welvavio_" is removed: an entry
                // named welvavio_Matrix4f_Projection would bind to Matrix4f_Projection.
                FieldInfo field = GetType().GetField(entry.Name, flags) ?? GetType().GetField(entry.Name.Replace("welvavio_", ""), flags);
                // An entry with no matching field, or a null pointer, is skipped, and that field
                // keeps its null. Calling it later throws NullReferenceException.
                if (field != null && fn != IntPtr.Zero)
                    field.SetValue(this, Marshal.GetDelegateForFunctionPointer(fn, field.FieldType));
            }
            // Only welvavio_success from the runtime here lets createHmd go on to the native call.
            return result = welvavio_initialise();
        }

        public welvavioResult createHmd(ref IntPtr hmd)
        {
            // Any earlier failure is handed back unchanged, so the caller sees why loading failed
            // rather than a second error.
            return result != welvavioResult.welvavio_success ? result : welvavio_createHmd(ref hmd);
        }

        /// <summary>
        /// The runtime owns the string, so it is copied from its pointer and not freed.
        /// </summary>
        public String getVersionString()
        {
            // A null pointer from the runtime gives a null string rather than an empty one.
            return Marshal.PtrToStringAnsi(welvavio_getVersionString());
        }

        /// <summary>
        /// Every delegate uses Cdecl, the same convention as the welvavio_getInterface import.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate welvavioResult Initialise();
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate welvavioResult CreateHmd(ref IntPtr hmd);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate welvavioResult DestroyHmd(IntPtr hmd);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate IntPtr GetVersionString();
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate double GetTimeSeconds();
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate welvavioResult GetHmdInfo(IntPtr hmd, ref welvavioHmdInfo outInfo);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate welvavioResult GetEyeDisplayInfo(IntPtr hmd, welvavioEyeType eye, ref welvavioDisplayInfo outInfo);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate welvavioResult GetEyeRenderInfo(IntPtr hmd, welvavioEyeType eye, ref welvavioEyeRenderInfo outInfo);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate welvavioResult GetHmdStatus(IntPtr hmd, ref welvavioHmdStatus outInfo);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate welvavioResult SetTrackingOriginType(IntPtr hmd, welvavioTrackingOrigin origin);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate welvavioResult GetTrackingOriginType(IntPtr hmd, ref welvavioTrackingOrigin outOrigin);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate welvavioResult RecenterTrackingOrigin(IntPtr hmd);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate welvavioResult GetTrackingState(IntPtr hmd, double absTime, ref welvavioTrackingState outState);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate welvavioResult GetInputState(IntPtr hmd, ref welvavioInputState inputState);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate float GetFloatConfig(IntPtr hmd, String key, float def_val);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate welvavioResult SetFloatConfig(IntPtr hmd, String key, float val);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate int GetIntConfig(IntPtr hmd, String key, int def_val);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate welvavioResult SetIntConfig(IntPtr hmd, String key, int val);
        /// <summary>
        /// A byte array is blittable, so it is pinned during the call and the runtime writes
        /// straight into the caller's buffer; size tells the runtime its length.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate int GetStringConfig(IntPtr hmd, String key, byte[] val, int size);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate welvavioResult SetStringConfig(IntPtr hmd, String key, String val);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate double GetPredictedDisplayTime(IntPtr hmd, long frameIndex);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate welvavioResult GetFovTextureSize(IntPtr hmd, welvavioEyeType eye, welvavioFovPort fov, float pixelsPerDisplayPixel, ref welvavioSizei outSize);
        /// <summary>
        /// right_handed travels as one byte. A bool would marshal as a four-byte value here, so
        /// callers pass 1 or 0.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate void Projection(welvavioFovPort fov, float znear, float zfar, byte right_handed, ref welvavioMatrix4f outMat);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate void OrthoSubProjection(welvavioMatrix4f projection, welvavioVector2f orthoScale, float orthoDistance, float hmdToEyeOffsetX, ref welvavioMatrix4f outMat);
        /// <summary>
        /// outEyePoses is marked [In, Out] so the poses the runtime writes come back into the
        /// caller's array. hmdToEyePose has no Out and is only read. Both arrays hold one pose per
        /// eye.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate void CalcEyePoses(welvavioPosef headPose, welvavioPosef[] hmdToEyePose, [In, Out] welvavioPosef[] outEyePoses);
        /// <summary>
        /// Both poses are passed by reference; the input is left as it is and the result goes to
        /// outPose.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate welvavioResult FlipHandedness(ref welvavioPosef inPose, ref welvavioPosef outPose);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate welvavioDispStateType GetDisplayState(uint edid_vid, uint edid_pid);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate int GetClientCount();
        /// <summary>
        /// The runtime fills at most buf_count entries of pids. The tests expect the return value
        /// to equal getClientCount.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate int GetClientPids(uint[] pids, int buf_count);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate void LogMessage(welvavioLogLevel level, String message);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate int GetTrackerCount(IntPtr hmd);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate welvavioResult GetTrackerDesc(IntPtr hmd, uint idx, ref welvavioTrackerDesc desc);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate welvavioResult GetTrackerPose(IntPtr hmd, uint idx, ref welvavioTrackerPose pose);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate welvavioResult TriggerHapticPulse(IntPtr hmd, welvavioTrackedDeviceType device, float intensity);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate welvavioVector3f GetVector3fConfig(IntPtr hmd, String key, welvavioVector3f def_val);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate welvavioResult SetVector3fConfig(IntPtr hmd, String key, welvavioVector3f val);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate welvavioQuatf GetQuatfConfig(IntPtr hmd, String key, welvavioQuatf def_val);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate welvavioResult SetQuatfConfig(IntPtr hmd, String key, welvavioQuatf val);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate welvavioResult GetConnectedDevices(IntPtr hmd, ref uint pDevices);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate welvavioResult GetTrackedDevicePoseState(IntPtr hmd, welvavioTrackedDeviceType device, double absTime, ref welvavioPoseStatef state);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate float GetTrackedDeviceFloatProperty(IntPtr hmd, welvavioTrackedDeviceType device, welvavioTrackedDeviceProp prop, float def_val);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate int GetTrackedDeviceIntProperty(IntPtr hmd, welvavioTrackedDeviceType device, welvavioTrackedDeviceProp prop, int def_val);
        /// <summary>
        /// Like GetStringConfig, this writes into a caller-owned, pinned byte buffer of the given
        /// size.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate int GetTrackedDeviceStringProperty(IntPtr hmd, welvavioTrackedDeviceType device, welvavioTrackedDeviceProp prop, byte[] val, int size);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate welvavioVector3f GetTrackedDeviceVector3fProperty(IntPtr hmd, welvavioTrackedDeviceType device, welvavioTrackedDeviceProp prop, welvavioVector3f def_val);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] public delegate welvavioQuatf GetTrackedDeviceQuatfProperty(IntPtr hmd, welvavioTrackedDeviceType device, welvavioTrackedDeviceProp prop, welvavioQuatf def_val);

        /// <summary>
        /// These three keep the welvavio_ prefix and so bind through the exact-name lookup. They
        /// are called only from initialise, createHmd and getVersionString.
        /// </summary>
        private Initialise welvavio_initialise;
        private CreateHmd welvavio_createHmd;
        private GetVersionString welvavio_getVersionString;
        /// <summary>
        /// Every public field from here on is null until initialise has bound it.
        /// </summary>
        public DestroyHmd destroyHmd;
        public GetTimeSeconds getTimeSeconds;
        public GetHmdInfo getHmdInfo;
        public GetEyeDisplayInfo getEyeDisplayInfo;
        public GetEyeRenderInfo getEyeRenderInfo;
        public GetHmdStatus getHmdStatus;
        public SetTrackingOriginType setTrackingOriginType;
        public GetTrackingOriginType getTrackingOriginType;
        public RecenterTrackingOrigin recenterTrackingOrigin;
        public GetTrackingState getTrackingState;
        public GetInputState getInputState;
        public GetFloatConfig getFloatConfig;
        public SetFloatConfig setFloatConfig;
        public GetIntConfig getIntConfig;
        public SetIntConfig setIntConfig;
        public GetStringConfig getStringConfig;
        public SetStringConfig setStringConfig;
        public GetPredictedDisplayTime getPredictedDisplayTime;
        public GetFovTextureSize getFovTextureSize;
        /// <summary>
        /// The prefix removal keeps the Matrix4f_ part, which is why this field and
        /// OrthoSubProjection carry it.
        /// </summary>
        public Projection Matrix4f_Projection;
        public OrthoSubProjection Matrix4f_OrthoSubProjection;
        public CalcEyePoses calcEyePoses;
        public FlipHandedness Posef_FlipHandedness;
        public GetDisplayState getDisplayState;
        public GetClientCount getClientCount;
        public GetClientPids getClientPids;
        public LogMessage logMessage;
        public GetTrackerCount getTrackerCount;
        public GetTrackerDesc getTrackerDesc;
        public GetTrackerPose getTrackerPose;
        public TriggerHapticPulse triggerHapticPulse;
        public GetVector3fConfig getVector3fConfig;
        public SetVector3fConfig setVector3fConfig;
        public GetQuatfConfig getQuatfConfig;
        public SetQuatfConfig setQuatfConfig;
        public GetConnectedDevices getConnectedDevices;
        public GetTrackedDevicePoseState getTrackedDevicePoseState;
        public GetTrackedDeviceFloatProperty getTrackedDeviceFloatProperty;
        public GetTrackedDeviceIntProperty getTrackedDeviceIntProperty;
        public GetTrackedDeviceStringProperty getTrackedDeviceStringProperty;
        public GetTrackedDeviceVector3fProperty getTrackedDeviceVector3fProperty;
        public GetTrackedDeviceQuatfProperty getTrackedDeviceQuatfProperty;
    }
}

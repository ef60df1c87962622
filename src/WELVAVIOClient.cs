/*
 * Wraps a native head-mounted-display interface in a disposable client object. A static
 * constructor builds one WELVAVIOInterface shared by every client and calls initialise on it
 * before any instance is used. Each client keeps its own native handle, filled in by init and
 * passed as the first argument of every per-session call, while version, time, display-state,
 * client-list, logging and matrix helpers ignore the handle. Dispose or the finalizer passes the
 * handle to destroyHmd once and then zeroes it.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace WELVAVIO {

    public class WELVAVIOClient : IDisposable
    {
        public WELVAVIOClient()
        {
        }
        /// <summary>
        /// The finalizer passes false so that a client which was never disposed still has its
        /// native handle destroyed when it is collected.
        /// </summary>
        ~WELVAVIOClient() {
            Dispose(false);
        }
        /// <summary>
        /// Static, so all clients share one interface object and its initialise call runs once per
        /// application domain, not once per client.
        /// </summary>
        private static WELVAVIOInterface welvavio_int;

        /// <summary>
        /// Set by the first Dispose call whatever the handle held, so destroyHmd runs at most once
        /// per client.
        /// </summary>
        private bool isDisposed;

        /// <summary>
        /// Stays zero until init succeeds in writing a handle, and is reset to zero by Dispose.
        /// </summary>
        private IntPtr hmdh = IntPtr.Zero;

        /// <summary>
        /// Exposes the raw handle for callers that need it directly; it is zero before init and
        /// after Dispose.
        /// </summary>
        public IntPtr Handle
        {
            get { return hmdh; }
        }

        /// <summary>
        /// Runs before the first client is created or any static member is used, so every wrapper
        /// method below can rely on welvavio_int already being initialised.
        /// </summary>
        static WELVAVIOClient()
        {
            welvavio_int = new WELVAVIOInterface();
            welvavio_int.initialise();
        }

        /// <summary>
        /// This returns true only on welvavio_success. Every per-session call below passes the
        /// handle as it stands, so this should be called first.
        /// </summary>
        public bool init() {
            return welvavio_int.createHmd(ref hmdh) == welvavioResult.welvavio_success;
        }

        /// <summary>
        /// This and getTimeSeconds pass no handle, so they don't depend on init having been called.
        /// </summary>
        public String getVersionString() {
            return welvavio_int.getVersionString();
        }
        public double getTimeSeconds() {
            return welvavio_int.getTimeSeconds();
        }


        
        /// <summary>
        /// From here on, each call forwards the current handle and returns the native result
        /// unchanged; none of them check it, so callers test for welvavio_success themselves.
        /// </summary>
        public welvavioResult getHmdInfo([In, Out] ref welvavioHmdInfo outInfo)
        {
            return welvavio_int.getHmdInfo(hmdh, ref outInfo);
        }
        public welvavioResult getEyeDisplayInfo(welvavioEyeType eye, [In, Out] ref welvavioDisplayInfo outInfo)
        {
            return welvavio_int.getEyeDisplayInfo(hmdh, eye, ref outInfo);
        }
        public welvavioResult getEyeRenderInfo(welvavioEyeType eye, [In, Out] ref welvavioEyeRenderInfo outInfo)
        {
            return welvavio_int.getEyeRenderInfo(hmdh, eye, ref outInfo);
        }
        public welvavioResult getHmdStatus([In, Out] ref welvavioHmdStatus outInfo)
        {
            return welvavio_int.getHmdStatus(hmdh, ref outInfo);
        }
        public welvavioResult getTrackingOriginType([In, Out] ref welvavioTrackingOrigin outOrigin)
        {
            return welvavio_int.getTrackingOriginType(hmdh, ref outOrigin);
        }
        public welvavioResult setTrackingOriginType(welvavioTrackingOrigin origin)
        {
            return welvavio_int.setTrackingOriginType(hmdh, origin);
        }
        public welvavioResult recenterTrackingOrigin()
        {
            return welvavio_int.recenterTrackingOrigin(hmdh);
        }
        public welvavioResult getTrackingState(double absTime, [In, Out] ref welvavioTrackingState outState) {
            return welvavio_int.getTrackingState(hmdh, absTime, ref outState);
        }

        public welvavioResult getInputState(ref welvavioInputState inputState) {
            return welvavio_int.getInputState(hmdh, ref inputState);
        }

        public welvavioResult triggerHapticPulse(welvavioTrackedDeviceType device, float intensity) {
            return welvavio_int.triggerHapticPulse(hmdh, device, intensity);
        }

        /// <summary>
        /// The default value goes to the native side with the key, and whatever value comes back is
        /// returned as is.
        /// </summary>
        public float getFloatConfig(String key, float def_val) {
            return welvavio_int.getFloatConfig(hmdh, key, def_val);
        }

        public welvavioResult setFloatConfig(String key, float val) {
            return welvavio_int.setFloatConfig(hmdh, key, val);
        }

        public int getIntConfig(String key, int def_val) {
            return welvavio_int.getIntConfig(hmdh, key, def_val);
        }

        public welvavioResult setIntConfig(String key, int val) {
            return welvavio_int.setIntConfig(hmdh, key, val);
        }

        public string getStringConfig(String key)
        {
            // The first call passes no buffer and a length of zero, so it only reports how many
            // bytes the value needs.
            int size = welvavio_int.getStringConfig(hmdh, key, null, 0);
            // Zero, negative or a size of 1 (only the terminator) all yield an empty string
            // without a second call.
            if (size <= 1) return "";
            byte[] v = new byte[size];
            // For a size of 6 a 6-byte buffer is filled here and the next line decodes 5 ASCII
            // characters.
            welvavio_int.getStringConfig(hmdh, key, v, size);
            // The size counts the terminating zero, so only the characters before it are decoded.
            return Encoding.ASCII.GetString(v, 0, size - 1);
        }

        public welvavioResult setStringConfig(String key, String val) {
            return welvavio_int.setStringConfig(hmdh, key, val);
        }
        public double getPredictedDisplayTime(long frameIndex)
        {
            return welvavio_int.getPredictedDisplayTime(hmdh, frameIndex);
        }

        public welvavioResult getFovTextureSize(welvavioEyeType eye, welvavioFovPort fov, float pixelsPerDisplayPixel, [In, Out] ref welvavioSizei outSize)
        {
            return welvavio_int.getFovTextureSize(hmdh, eye, fov, pixelsPerDisplayPixel, ref outSize);
        }

        // welvavioMatrix4f
        public void Matrix4f_Projection(welvavioFovPort fov, float znear, float zfar, bool right_handed, [In, Out] ref welvavioMatrix4f outMat)
        {
            // The native call takes the handedness flag as a byte, so true becomes 1 and false
            // becomes 0.
            welvavio_int.Matrix4f_Projection(fov, znear, zfar, right_handed ? (byte)1 : (byte)0, ref outMat);
        }
        public void Matrix4f_OrthoSubProjection([In] welvavioMatrix4f projection, 
                [In] welvavioVector2f orthoScale,
                float orthoDistance, 
                float hmdToEyeOffsetX,
                [In, Out] ref welvavioMatrix4f outMat)
        {
            welvavio_int.Matrix4f_OrthoSubProjection(projection, orthoScale, orthoDistance, hmdToEyeOffsetX, ref outMat);
        }
        
        /// <summary>
        /// Both arrays are declared with a constant size of 2, so callers pass two poses in and
        /// provide room for two out.
        /// </summary>
        public void calcEyePoses(welvavioPosef headPose, [In, MarshalAs(UnmanagedType.LPArray, SizeConst = 2)] welvavioPosef[] hmdToEyePose, [In, Out, MarshalAs(UnmanagedType.LPArray, SizeConst = 2)] welvavioPosef[] outEyePoses)
        {
          welvavio_int.calcEyePoses(headPose, hmdToEyePose, outEyePoses);         
        }
        
        public welvavioResult Posef_FlipHandedness([In] ref welvavioPosef inPose, [In, Out] ref welvavioPosef outPose) 
        {
            return welvavio_int.Posef_FlipHandedness(ref inPose, ref outPose);
        }

        /// <summary>
        /// Display state is looked up by the EDID vendor and product ids alone, with no handle, as
        /// are the client count, client pids and logging below.
        /// </summary>
        public welvavioDispStateType getDisplayState(uint edid_vid, uint edid_pid) {
            return welvavio_int.getDisplayState(edid_vid, edid_pid);
        }

        public int getClientCount() {
            return welvavio_int.getClientCount();
        }

        /// <summary>
        /// buf_count is forwarded as given rather than taken from pids.Length, so the caller must
        /// keep it no larger than the array.
        /// </summary>
        public int getClientPids([In, Out] uint[] pids, int buf_count) {
            return welvavio_int.getClientPids(pids, buf_count);
        }

        public void logMessage(welvavioLogLevel level, String message) {
            welvavio_int.logMessage(level, message);
        }

        public int getTrackerCount() {
            return welvavio_int.getTrackerCount(hmdh);
        }

        public welvavioResult getTrackerDesc(uint idx, [In, Out] ref welvavioTrackerDesc desc) {
            return welvavio_int.getTrackerDesc(hmdh, idx, ref desc);
        }

        public welvavioResult getTrackerPose(uint idx, [In, Out] ref welvavioTrackerPose pose) {
            return welvavio_int.getTrackerPose(hmdh, idx, ref pose);
        }

        public welvavioVector3f getVector3fConfig(String key, welvavioVector3f def_val) {
            return welvavio_int.getVector3fConfig(hmdh, key, def_val);
        }

        public welvavioResult setVector3fConfig(String key, welvavioVector3f val) {
            return welvavio_int.setVector3fConfig(hmdh, key, val);
        }

        public welvavioQuatf getQuatfConfig(String key, welvavioQuatf def_val) {
            return welvavio_int.getQuatfConfig(hmdh, key, def_val);
        }

        public welvavioResult setQuatfConfig(String key, welvavioQuatf val) {
            return welvavio_int.setQuatfConfig(hmdh, key, val);
        }

        public welvavioResult getConnectedDevices([In, Out] ref uint pDevices) {
            return welvavio_int.getConnectedDevices(hmdh, ref pDevices);
        }

        public welvavioResult getTrackedDevicePoseState(welvavioTrackedDeviceType device, double absTime, [In, Out] ref welvavioPoseStatef state) {
            return welvavio_int.getTrackedDevicePoseState(hmdh, device, absTime, ref state);
        }

        public float getTrackedDeviceFloatProperty(welvavioTrackedDeviceType device, welvavioTrackedDeviceProp prop, float def_val) {
            return welvavio_int.getTrackedDeviceFloatProperty(hmdh, device, prop, def_val);
        }

        public int getTrackedDeviceIntProperty(welvavioTrackedDeviceType device, welvavioTrackedDeviceProp prop, int def_val) {
            return welvavio_int.getTrackedDeviceIntProperty(hmdh, device, prop, def_val);
        }

        /// <summary>
        /// Unlike getStringConfig, the caller supplies the buffer and its size and gets back the
        /// native int untouched, so decoding the bytes is left to the caller.
        /// </summary>
        public int getTrackedDeviceStringProperty(welvavioTrackedDeviceType device, welvavioTrackedDeviceProp prop, byte[] val, int size) {
            return welvavio_int.getTrackedDeviceStringProperty(hmdh, device, prop, val, size);
        }

        public welvavioVector3f getTrackedDeviceVector3fProperty(welvavioTrackedDeviceType device, welvavioTrackedDeviceProp prop, welvavioVector3f def_val) {
            return welvavio_int.getTrackedDeviceVector3fProperty(hmdh, device, prop, def_val);
        }

        public welvavioQuatf getTrackedDeviceQuatfProperty(welvavioTrackedDeviceType device, welvavioTrackedDeviceProp prop, welvavioQuatf def_val) {
            return welvavio_int.getTrackedDeviceQuatfProperty(hmdh, device, prop, def_val);
        }


        /// <summary>
        /// Explicit disposal releases the handle now and suppresses the finalizer, so destroyHmd is
        /// not reached a second time from the finalizer thread.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The native handle is released on both the disposing and finalizer paths because it is
        /// unmanaged; when it is still zero, for example if init was never called, destroyHmd is
        /// skipped.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!isDisposed && hmdh != IntPtr.Zero)
            {
                welvavio_int.destroyHmd(hmdh);
                hmdh = IntPtr.Zero;
            }
            isDisposed = true;
        }
    }
}

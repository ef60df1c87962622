/*
 * Drives WELVAVIOClient against a live runtime, checking each call by its effect: values read
 * back, results echoed, counts changing. Most tests open a client through Open and dispose it with
 * using. Several assertions pin exact values the runtime returns, such as seven for the
 * connected-devices value, two trackers and whole projection matrices. The log test redirects file
 * descriptor 2 through libc, so it needs a Unix-like system.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using WELVAVIO;
using Xunit;

// One class, so that the tests run one after another and the runtime's client count stays theirs.
public class ClientTests
{
    /// <summary>
    /// Asserting init here makes a test fail at session setup instead of at a later call on a dead
    /// session.
    /// </summary>
    static WELVAVIOClient Open()
    {
        WELVAVIOClient c = new WELVAVIOClient();
        Assert.True(c.init());
        return c;
    }

    /// <summary>
    /// Builds a symmetric field of view with the same tangent on all four sides.
    /// </summary>
    static welvavioFovPort Fov(float tan) => new welvavioFovPort { UpTan = tan, DownTan = tan, LeftTan = tan, RightTan = tan };

    [Fact]
    public void SessionOpensAndCloses()
    {
        WELVAVIOClient c = new WELVAVIOClient();
        // Read before init, so the count does not yet include this client.
        int before = c.getClientCount();
        Assert.True(c.init());
        Assert.NotEqual(IntPtr.Zero, c.Handle);
        Assert.Equal(before + 1, c.getClientCount());
        c.Dispose();
        // Back to the starting count after Dispose, which shows the runtime's client is released.
        Assert.Equal(before, c.getClientCount());
    }

    [Fact]
    public void VersionAndClock()
    {
        using WELVAVIOClient c = Open();
        Assert.False(string.IsNullOrEmpty(c.getVersionString()));
        // The version text must be stable across calls, not rebuilt differently each time.
        Assert.Equal(c.getVersionString(), c.getVersionString());
        double t = c.getTimeSeconds();
        System.Threading.Thread.Sleep(20);
        // After a 20 ms sleep the clock must have moved at least 0.02; the upper bound of 5 only
        // rejects a runaway or non-second clock.
        Assert.InRange(c.getTimeSeconds() - t, 0.02, 5);
    }

    [Fact]
    public void HmdInfoAndStatus()
    {
        using WELVAVIOClient c = Open();
        welvavioHmdInfo info = new welvavioHmdInfo();
        welvavioHmdStatus status = new welvavioHmdStatus();
        Assert.Equal(welvavioResult.welvavio_success, c.getHmdInfo(ref info));
        Assert.Equal(welvavioResult.welvavio_success, c.getHmdStatus(ref status));
        Assert.False(string.IsNullOrEmpty(info.ProductName));
        Assert.True(info.Resolution.h > 0);
        Assert.Equal(1, status.HmdPresent);
    }

    [Fact]
    public void EyeDisplayAndRenderInfo()
    {
        using WELVAVIOClient c = Open();
        welvavioDisplayInfo left = new welvavioDisplayInfo(), right = new welvavioDisplayInfo();
        welvavioEyeRenderInfo leftRender = new welvavioEyeRenderInfo(), rightRender = new welvavioEyeRenderInfo();
        c.getEyeDisplayInfo(welvavioEyeType.welvavioEye_Left, ref left);
        c.getEyeDisplayInfo(welvavioEyeType.welvavioEye_Right, ref right);
        c.getEyeRenderInfo(welvavioEyeType.welvavioEye_Left, ref leftRender);
        Assert.Equal(welvavioResult.welvavio_success, c.getEyeRenderInfo(welvavioEyeType.welvavioEye_Right, ref rightRender));
        // The two viewports must sit side by side. For example, a left viewport at x 0 with width
        // 960 means the right one starts at x 960.
        Assert.Equal(left.ViewPort.x + left.ViewPort.width, right.ViewPort.x);
        Assert.Equal(right.ViewPort.x, rightRender.DistortedViewport.Pos.x);
        // The left eye sits at negative x from the head and the right eye at positive x.
        Assert.True(leftRender.HmdToEyePose.Position.x < 0 && rightRender.HmdToEyePose.Position.x > 0);
    }

    [Fact]
    public void FovTextureSizeScalesWithFovAndDensity()
    {
        using WELVAVIOClient c = Open();
        welvavioSizei one = new welvavioSizei(), wider = new welvavioSizei(), denser = new welvavioSizei();
        c.getFovTextureSize(welvavioEyeType.welvavioEye_Left, Fov(1), 1, ref one);
        c.getFovTextureSize(welvavioEyeType.welvavioEye_Left, Fov(2), 1, ref wider);
        c.getFovTextureSize(welvavioEyeType.welvavioEye_Left, Fov(1), 0.5f, ref denser);
        Assert.True(one.w > 0 && one.h > 0);
        // Doubling every tangent doubles the width, allowing one pixel of rounding. For example,
        // one.w of 1000 accepts 1999 or 2000.
        Assert.InRange(wider.w, 2 * one.w - 1, 2 * one.w);
        // Half the pixel density halves the height. Integer division sets the bounds: one.h of
        // 1001 accepts 500 or 501.
        Assert.InRange(denser.h, one.h / 2, one.h / 2 + 1);
    }

    static welvavioVector3f Head(WELVAVIOClient c, double t)
    {
        welvavioTrackingState state = new welvavioTrackingState();
        Assert.Equal(welvavioResult.welvavio_success, c.getTrackingState(t, ref state));
        return state.HeadPose.ThePose.Position;
    }

    [Fact]
    public void TrackingOriginSetReadAndRecentered()
    {
        using WELVAVIOClient c = Open();
        // Preset to the Count sentinel, so a getTrackingOriginType that writes nothing fails the
        // equality below.
        welvavioTrackingOrigin origin = welvavioTrackingOrigin.welvavioTrackingOrigin_Count;
        // The fixed time 1 makes the two samples differ only by the origin change.
        float eyeLevel = Head(c, 1).y;
        c.setTrackingOriginType(welvavioTrackingOrigin.welvavioTrackingOrigin_FloorLevel);
        c.getTrackingOriginType(ref origin);
        Assert.Equal(welvavioTrackingOrigin.welvavioTrackingOrigin_FloorLevel, origin);
        Assert.True(Head(c, 1).y > eyeLevel + 1);
        // Before recentering the head must be more than 0.1 off centre in x; after
        // recenterTrackingOrigin it must be within 0.01.
        Assert.True(Math.Abs(Head(c, c.getTimeSeconds()).x) > 0.1);
        Assert.Equal(welvavioResult.welvavio_success, c.recenterTrackingOrigin());
        Assert.InRange(Head(c, c.getTimeSeconds()).x, -0.01, 0.01);
    }

    [Fact]
    public void TrackingAtAGivenTime()
    {
        using WELVAVIOClient c = Open();
        welvavioTrackingState state = new welvavioTrackingState();
        welvavioPoseStatef hmd = new welvavioPoseStatef(), hand = new welvavioPoseStatef();
        uint devices = 0;
        c.getTrackingState(1.5, ref state);
        c.getTrackedDevicePoseState(welvavioTrackedDeviceType.welvavioTrackedDevice_HMD, 1.5, ref hmd);
        c.getTrackedDevicePoseState(welvavioTrackedDeviceType.welvavioTrackedDevice_RightController, 1.5, ref hand);
        // The requested time is echoed back exactly in the head pose.
        Assert.Equal(1.5, state.HeadPose.TimeInSeconds);
        Assert.Equal(state.HeadPose.ThePose.Position, hmd.ThePose.Position);
        // Index 1 of HandPoses must match the right controller's own pose query at the same time.
        Assert.Equal(state.HandPoses[1].ThePose.Position, hand.ThePose.Position);
        Assert.NotEqual(Head(c, 0).x, Head(c, 1).x);
        c.getConnectedDevices(ref devices);
        // The exact connected-devices value this runtime reports.
        Assert.Equal(7u, devices);
    }

    [Fact]
    public void InputStateAndHapticPulse()
    {
        using WELVAVIOClient c = Open();
        welvavioInputState input = new welvavioInputState();
        double before = c.getTimeSeconds();
        Assert.Equal(welvavioResult.welvavio_success, c.getInputState(ref input));
        // The input timestamp must fall between the clock readings taken before and after the
        // call.
        Assert.InRange(input.TimeInSeconds, before, c.getTimeSeconds());
        Assert.Equal(2, input.Trigger.Length);
        Assert.Equal(welvavioResult.welvavio_success, c.triggerHapticPulse(welvavioTrackedDeviceType.welvavioTrackedDevice_LeftController, 0.5f));
        // An intensity of 2 is rejected with welvavio_invalid_param, while 0.5 above succeeds.
        Assert.Equal(welvavioResult.welvavio_invalid_param, c.triggerHapticPulse(welvavioTrackedDeviceType.welvavioTrackedDevice_LeftController, 2));
    }

    [Fact]
    public void ConfigValuesOfEachKindReadBack()
    {
        using WELVAVIOClient c = Open();
        welvavioVector3f v = new welvavioVector3f { x = 1, y = 2, z = 3 };
        welvavioQuatf q = new welvavioQuatf { x = 0.1f, y = 0.2f, z = 0.3f, w = 0.9f };
        // One key per value kind, all set before any are read, so a read that mixed up kinds or
        // keys would show.
        c.setFloatConfig("scale", 1.25f);
        c.setIntConfig("count", 42);
        c.setStringConfig("name", "abc");
        c.setVector3fConfig("offset", v);
        c.setQuatfConfig("turn", q);
        Assert.Equal(1.25f, c.getFloatConfig("scale", 0));
        Assert.Equal(42, c.getIntConfig("count", 0));
        Assert.Equal("abc", c.getStringConfig("name"));
        Assert.Equal(v, c.getVector3fConfig("offset", new welvavioVector3f()));
        Assert.Equal(q, c.getQuatfConfig("turn", new welvavioQuatf()));
    }

    [Fact]
    public void PredictedDisplayTimeAdvancesByFrame()
    {
        using WELVAVIOClient c = Open();
        double first = c.getPredictedDisplayTime(0), second = c.getPredictedDisplayTime(1);
        Assert.True(second > first);
        // The step between consecutive frames must be the same later on, compared to nine decimal
        // places.
        Assert.Equal(second - first, c.getPredictedDisplayTime(11) - c.getPredictedDisplayTime(10), 9);
    }

    [Fact]
    public void ProjectionMatrices()
    {
        using WELVAVIOClient c = Open();
        welvavioMatrix4f projection = new welvavioMatrix4f(), ortho = new welvavioMatrix4f();
        c.Matrix4f_Projection(new welvavioFovPort { UpTan = 1, DownTan = 1, LeftTan = 0.5f, RightTan = 1.5f }, 1, 2, true, ref projection);
        // Row-major. With near 1 and far 2, the expected -2 entries match far/(near-far) and
        // far*near/(near-far). The x scale 1 matches 2/(0.5+1.5), and the 0.5 offset matches
        // (1.5-0.5)/(0.5+1.5).
        Assert.Equal(new float[] { 1, 0, 0.5f, 0, 0, 1, 0, 0, 0, 0, -2, -2, 0, 0, -1, 0 }, projection.M);
        c.Matrix4f_OrthoSubProjection(projection, new welvavioVector2f { x = 0.01f, y = 0.02f }, 2, 0.5f, ref ortho);
        // The exact sub-projection for x and y scales 0.01 and 0.02, distance 2 and eye offset
        // 0.5.
        Assert.Equal(new float[] { 0.01f, 0, 0, -0.75f, 0, 0.02f, 0, 0, 0, 0, 0, 0, 0, 0, 0, 1 }, ortho.M);
    }

    [Fact]
    public void EyePosesAndHandedness()
    {
        using WELVAVIOClient c = Open();
        float s = (float)Math.Sqrt(0.5);
        // The orientation is a 90 degree turn about y, since s = sqrt(0.5) in both y and w.
        welvavioPosef head = new welvavioPosef { Orientation = new welvavioQuatf { y = s, w = s }, Position = new welvavioVector3f { x = 1, y = 2, z = 3 } };
        welvavioPosef toLeft = new welvavioPosef { Orientation = new welvavioQuatf { w = 1 }, Position = new welvavioVector3f { x = -0.5f } };
        welvavioPosef[] eyes = new welvavioPosef[2];
        // Both eyes get the offset (-0.5, 0, 0). Turned 90 degrees about y it becomes (0, 0, 0.5);
        // added to the head at (1, 2, 3), that gives the expected x of 1 and z of 3.5.
        c.calcEyePoses(head, new[] { toLeft, toLeft }, eyes);
        Assert.Equal(1, eyes[0].Position.x, 5);
        Assert.Equal(3.5f, eyes[0].Position.z, 5);
        // With an identity eye rotation, each eye keeps the head's orientation.
        Assert.Equal(s, eyes[1].Orientation.y, 5);
        welvavioPosef flipped = new welvavioPosef();
        Assert.Equal(welvavioResult.welvavio_success, c.Posef_FlipHandedness(ref head, ref flipped));
        // Flipping handedness negates the quaternion's y and the position's z, and leaves w at s.
        Assert.Equal(-s, flipped.Orientation.y);
        Assert.Equal(s, flipped.Orientation.w);
        Assert.Equal(-3, flipped.Position.z);
    }

    [Fact]
    public void DisplayStateAndClients()
    {
        using WELVAVIOClient c = Open();
        welvavioHmdInfo info = new welvavioHmdInfo();
        c.getHmdInfo(ref info);
        // The headset's own vendor and product ids report connected; the vendor id plus one
        // reports disconnected.
        Assert.Equal(welvavioDispStateType.welvavioDispState_Connected, c.getDisplayState((uint)info.VendorId, (uint)info.ProductId));
        Assert.Equal(welvavioDispStateType.welvavioDispState_Disconnected, c.getDisplayState((uint)info.VendorId + 1, (uint)info.ProductId));
        uint[] pids = new uint[4];
        Assert.Equal(c.getClientCount(), c.getClientPids(pids, pids.Length));
        // The first process id listed must be this test process.
        Assert.Equal((uint)Environment.ProcessId, pids[0]);
    }

    /// <summary>
    /// These come from libc, so this group of calls runs only on Unix-like systems.
    /// </summary>
    [DllImport("libc")] static extern int dup(int fd);
    [DllImport("libc")] static extern int dup2(int fd, int fd2);
    [DllImport("libc")] static extern int open(string path, int flags, int mode);
    [DllImport("libc")] static extern int close(int fd);

    [Fact]
    public void LogMessageWritesLevelAndMessageToStandardError()
    {
        // GetTempFileName creates the file, so open only has to open it, and saved keeps a copy of
        // standard error.
        string path = Path.GetTempFileName();
        int file = open(path, 1 | 512, 0), saved = dup(2);
        // Points descriptor 2 at the file so that the runtime's native writes to standard error
        // land there.
        dup2(file, 2);
        // Called on a client that was never initialised.
        new WELVAVIOClient().logMessage(welvavioLogLevel.welvavioWarn, "disk nearly full");
        // Standard error is restored and both descriptors are closed before the file is read.
        dup2(saved, 2);
        close(file);
        close(saved);
        // The level is expected as its number in brackets before the message.
        Assert.Contains("[5] disk nearly full", File.ReadAllText(path));
        File.Delete(path);
    }

    [Fact]
    public void Trackers()
    {
        using WELVAVIOClient c = Open();
        welvavioTrackerDesc desc = new welvavioTrackerDesc();
        welvavioTrackerPose eyeLevel = new welvavioTrackerPose(), floorLevel = new welvavioTrackerPose();
        // Exactly two trackers, so index 1 below is the last valid one.
        Assert.Equal(2, c.getTrackerCount());
        Assert.Equal(welvavioResult.welvavio_success, c.getTrackerDesc(1, ref desc));
        Assert.True(desc.FarZInMeters > desc.NearZInMeters);
        c.getTrackerPose(1, ref eyeLevel);
        c.setTrackingOriginType(welvavioTrackingOrigin.welvavioTrackingOrigin_FloorLevel);
        c.getTrackerPose(1, ref floorLevel);
        // This exact status flags value is expected once the origin is floor level.
        Assert.Equal(3u, floorLevel.StatusFlags);
        // Switching to floor level raises the tracker's y just as it does the head's.
        Assert.True(floorLevel.Pose.Position.y > eyeLevel.Pose.Position.y);
    }

    [Fact]
    public void TrackedDevicePropertiesOfEachKind()
    {
        using WELVAVIOClient c = Open();
        welvavioTrackedDeviceType hmd = welvavioTrackedDeviceType.welvavioTrackedDevice_HMD, left = welvavioTrackedDeviceType.welvavioTrackedDevice_LeftController;
        Assert.True(c.getTrackedDeviceFloatProperty(hmd, welvavioTrackedDeviceProp.welvavioTrackedDeviceCap_PoseRefreshRate_Float, -1) > 0);
        Assert.InRange(c.getTrackedDeviceIntProperty(left, welvavioTrackedDeviceProp.welvavioTrackedDeviceCap_BatteryPercent_int, -1), 0, 100);
        // The None property yields 0 even with an eight-byte buffer supplied.
        Assert.Equal(0, c.getTrackedDeviceStringProperty(left, welvavioTrackedDeviceProp.welvavioTrackedDeviceProp_None, new byte[8], 8));
        Assert.NotEqual(0, c.getTrackedDeviceVector3fProperty(left, welvavioTrackedDeviceProp.welvavioTrackedDeviceCap_RenderModelTranslation_Vector3f, new welvavioVector3f()).z);
        // The default w of 9 must not come back, so the runtime supplied its own rotation.
        Assert.NotEqual(9, c.getTrackedDeviceQuatfProperty(left, welvavioTrackedDeviceProp.welvavioTrackedDeviceCap_RenderModelRotation_Quatf, new welvavioQuatf { w = 9 }).w);
    }

    [Fact]
    public void DisposeTwiceLeavesHandleZeroAndClosesOnce()
    {
        // other stays open throughout, so the count after closing c is the original minus exactly
        // one.
        WELVAVIOClient c = Open(), other = Open();
        int open = c.getClientCount();
        c.Dispose();
        // A second Dispose must not close anything again; the count check below proves it.
        c.Dispose();
        Assert.Equal(IntPtr.Zero, c.Handle);
        Assert.Equal(open - 1, c.getClientCount());
        welvavioHmdStatus status = new welvavioHmdStatus();
        // Once disposed, calls fail with welvavio_invalid_param rather than reaching a session.
        Assert.Equal(welvavioResult.welvavio_invalid_param, c.getHmdStatus(ref status));
        other.Dispose();
    }

    [Fact]
    public void UnsetConfigKeysGiveTheDefault()
    {
        using WELVAVIOClient c = Open();
        Assert.Equal(0.75f, c.getFloatConfig("never", 0.75f));
        Assert.Equal(7, c.getIntConfig("never", 7));
        // An unset string key comes back as an empty string.
        Assert.Equal("", c.getStringConfig("never"));
        Assert.Equal(1, c.getVector3fConfig("never", new welvavioVector3f { x = 1 }).x);
        Assert.Equal(0.5f, c.getQuatfConfig("never", new welvavioQuatf { w = 0.5f }).w);
    }

    [Fact]
    public void HandednessReachesTheRuntime()
    {
        using WELVAVIOClient c = Open();
        welvavioMatrix4f right = new welvavioMatrix4f(), left = new welvavioMatrix4f();
        c.Matrix4f_Projection(Fov(1), 1, 2, true, ref right);
        c.Matrix4f_Projection(Fov(1), 1, 2, false, ref left);
        // Switching handedness flips the sign of the two depth terms, M[10] and M[14].
        Assert.Equal(-right.M[14], left.M[14]);
        Assert.Equal(-right.M[10], left.M[10]);
    }

    [Fact]
    public void TwoClientsHoldSeparateSessions()
    {
        using WELVAVIOClient a = Open(), b = Open();
        Assert.NotEqual(a.Handle, b.Handle);
        a.setIntConfig("count", 1);
        b.setIntConfig("count", 2);
        a.setTrackingOriginType(welvavioTrackingOrigin.welvavioTrackingOrigin_FloorLevel);
        // Preset to FloorLevel, so the assertion below proves b wrote its own EyeLevel rather than
        // leaving the value unchanged.
        welvavioTrackingOrigin origin = welvavioTrackingOrigin.welvavioTrackingOrigin_FloorLevel;
        b.getTrackingOriginType(ref origin);
        // Each handle keeps its own config, so the same key holds 1 in a and 2 in b.
        Assert.Equal(1, a.getIntConfig("count", 0));
        Assert.Equal(2, b.getIntConfig("count", 0));
        Assert.Equal(welvavioTrackingOrigin.welvavioTrackingOrigin_EyeLevel, origin);
    }
}

/*
 * Opens a headset session, prints the runtime version, the headset info, each eye's field of view
 * and offset, a projection matrix, the head position at the current time and a config value read
 * back, then disposes the client. If init fails, it stops at once with exit code 1.
 */
using System;
using WELVAVIO;

class Program
{
    static int Main()
    {
        WELVAVIOClient client = new WELVAVIOClient();
        if (!client.init())
        {
            Console.Error.WriteLine("No headset runtime: init failed.");
            return 1;
        }
        Console.WriteLine("Runtime " + client.getVersionString());

        welvavioHmdInfo info = new welvavioHmdInfo();
        client.getHmdInfo(ref info);
        Console.WriteLine($"Headset {info.ProductName} by {info.Manufacturer}, {info.Resolution.w}x{info.Resolution.h}");

        welvavioEyeRenderInfo eye = new welvavioEyeRenderInfo();
        // Walks every eye value below the Count sentinel. The same eye struct is reused, so after
        // the loop it holds the last eye's data, and the projection below uses that.
        for (welvavioEyeType e = welvavioEyeType.welvavioEye_Left; e < welvavioEyeType.welvavioEye_Count; e++)
        {
            client.getEyeRenderInfo(e, ref eye);
            Console.WriteLine($"{e}: fov up {eye.Fov.UpTan} down {eye.Fov.DownTan} left {eye.Fov.LeftTan} right {eye.Fov.RightTan}, offset {eye.HmdToEyePose.Position.x} m");
        }

        welvavioMatrix4f projection = new welvavioMatrix4f();
        // Near plane 0.1, far plane 100; true asks for a right-handed matrix.
        client.Matrix4f_Projection(eye.Fov, 0.1f, 100f, true, ref projection);
        Console.WriteLine("Right eye projection: " + string.Join(" ", projection.M));

        welvavioTrackingState state = new welvavioTrackingState();
        client.getTrackingState(client.getTimeSeconds(), ref state);
        welvavioVector3f head = state.HeadPose.ThePose.Position;
        Console.WriteLine($"Head at ({head.x}, {head.y}, {head.z}) at {state.HeadPose.TimeInSeconds} s");

        client.setFloatConfig("example.scale", 1.5f);
        Console.WriteLine("Config example.scale = " + client.getFloatConfig("example.scale", 0f));

        client.Dispose();
        return 0;
    }
}

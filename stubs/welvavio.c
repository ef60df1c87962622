/* A stand-in for the headset's native runtime, which can't be had here: one simulated headset
 * with two controllers and two trackers, described by the constants below. It exports what the
 * real library does, welvavio_getInterface, handing out the function table in the order of
 * welvavioInterface in src/Managed-welvavio.cs; the entries WELVAVIOClient doesn't reach are null.
 * Every struct is laid out byte for byte as its managed twin. */
#include <math.h>
#include <stdio.h>
#include <string.h>
#include <time.h>
#include <unistd.h>

#define VERSION "0.1.0 stand-in"
#define VENDOR_ID 0x2B1A
#define PRODUCT_ID 0x0001
#define EYE_W 1080        /* each eye's half of the panel, in pixels */
#define EYE_H 1200
#define REFRESH_HZ 90.0
#define IPD 0.064f
#define HEAD_HEIGHT 1.7f  /* the standing head above the floor, and the eye-level origin */
#define HEAD_X 0.3f       /* where the head stands off the room's centre */
#define HEAD_SWAY 0.1f    /* its side-to-side sway, sin(t) in metres */
#define MAX_SESSIONS 16
#define MAX_CONFIG 32

enum { SUCCESS = 0, FAILED = 1, INVALID_PARAM = 5 };
enum { FLOAT_KIND = 1, INT_KIND, STRING_KIND, VECTOR3F_KIND, QUATF_KIND };

typedef struct { float x, y; } vec2;
typedef struct { float x, y, z; } vec3;
typedef struct { float x, y, z, w; } quat;
typedef struct { quat Orientation; vec3 Position; } posef;
typedef struct { float UpTan, DownTan, LeftTan, RightTan; } fovport;
typedef struct { float M[16]; } mat4;
typedef struct { int x, y, w, h; } recti;
typedef struct {
    posef ThePose;
    vec3 AngularVelocity, LinearVelocity, AngularAcceleration, LinearAcceleration;
    double TimeInSeconds;
    unsigned StatusFlags;
    unsigned char pad[4];
} posestate;
typedef struct {
    char ProductName[64], Manufacturer[64];
    int VendorId, ProductId;
    char SerialNumber[24];
    int FirmwareMajor, FirmwareMinor, ResolutionW, ResolutionH;
} hmdinfo;
typedef struct { unsigned char IsVisible, HmdPresent, HmdMounted, DisplayLost, ServiceReady, ShouldQuit; } hmdstatus;
typedef struct {
    double TimeInSeconds;
    unsigned HandButtons[2], HandTouches[2];
    float Trigger[2], Grip[2];
    vec2 TouchPad[2], JoyStick[2];
} inputstate;
typedef struct { unsigned char Luid[8]; recti ViewPort; int Rotate; } displayinfo;
typedef struct { int Eye; fovport Fov; recti DistortedViewport; posef HmdToEyePose; } eyerenderinfo;
typedef struct { float HFovInRadians, VFovInRadians, NearZInMeters, FarZInMeters; } trackerdesc;
typedef struct { unsigned StatusFlags; posef Pose; } trackerpose;

static const fovport LEFT_EYE_FOV = {1.2f, 1.2f, 1.1f, 0.9f}; /* the right eye mirrors it */

/* The headset and its controllers: type bit, offset from the head, pose refresh rate, battery
 * level and percent (-1: none), render model translation and rotation. */
static const struct device {
    int type; vec3 offset; float refresh; int battery_level, battery_percent; vec3 model_t; quat model_r;
} DEVICES[] = {
    {1, {0, 0, 0}, 1000, -1, -1, {0, 0, 0}, {0, 0, 0, 1}},
    {2, {-0.2f, -0.4f, -0.3f}, 250, 3, 80, {0, -0.01f, 0.05f}, {0.259f, 0, 0, 0.966f}},
    {4, {0.2f, -0.4f, -0.3f}, 250, 2, 55, {0, -0.01f, 0.05f}, {0.259f, 0, 0, 0.966f}},
};
#define DEVICE_COUNT (int)(sizeof DEVICES / sizeof *DEVICES)

/* The trackers, fixed in the room: what each sees, and where it stands above the floor. */
static const struct tracker { trackerdesc desc; vec3 pos; } TRACKERS[] = {
    {{1.92f, 1.57f, 0.1f, 5}, {-1.5f, 2.2f, -1.5f}},
    {{1.92f, 1.57f, 0.1f, 5}, {1.5f, 2.2f, 1.5f}},
};
#define TRACKER_COUNT (int)(sizeof TRACKERS / sizeof *TRACKERS)

typedef struct {
    char key[64];
    int kind;
    union { float f; int i; vec3 v; quat q; char s[256]; } u;
} config;
typedef struct {
    int used, origin;
    unsigned pid;
    double start;
    float center_x, center_z; /* the head's place on the floor at the last recenter */
    config cfg[MAX_CONFIG];
} session;

static session sessions[MAX_SESSIONS];

/* The session behind a handle, or NULL for one that isn't open. */
static session *get(void *h)
{
    for (int i = 0; i < MAX_SESSIONS; i++)
        if (h == &sessions[i] && sessions[i].used) return &sessions[i];
    return NULL;
}
#define SESSION session *s = get(h); if (!s) return INVALID_PARAM

static double now(void)
{
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    return t.tv_sec + t.tv_nsec * 1e-9;
}

static int device_index(int type)
{
    for (int d = 0; d < DEVICE_COUNT; d++)
        if (DEVICES[d].type == type) return d;
    return -1;
}

static int initialise(void) { return SUCCESS; }

static int createHmd(void **out)
{
    for (int i = 0; i < MAX_SESSIONS; i++) {
        if (sessions[i].used) continue;
        memset(&sessions[i], 0, sizeof sessions[i]);
        sessions[i].used = 1;
        sessions[i].pid = getpid();
        sessions[i].start = now();
        *out = &sessions[i];
        return SUCCESS;
    }
    return FAILED;
}

static int destroyHmd(void *h) { SESSION; s->used = 0; return SUCCESS; }
static const char *getVersionString(void) { return VERSION; }
static double getTimeSeconds(void) { return now(); }

static int getHmdInfo(void *h, hmdinfo *out)
{
    SESSION;
    hmdinfo info = {"Simulated headset", "WELVAVIO stand-in", VENDOR_ID, PRODUCT_ID, "SIM-0001", 1, 0, 2 * EYE_W, EYE_H};
    *out = info;
    return SUCCESS;
}

static recti eye_viewport(int eye) { recti r = {eye * EYE_W, 0, EYE_W, EYE_H}; return r; }

static int getEyeDisplayInfo(void *h, int eye, displayinfo *out)
{
    SESSION;
    if (eye < 0 || eye > 1) return INVALID_PARAM;
    memset(out, 0, sizeof *out);
    out->ViewPort = eye_viewport(eye);
    return SUCCESS;
}

static int getEyeRenderInfo(void *h, int eye, eyerenderinfo *out)
{
    SESSION;
    if (eye < 0 || eye > 1) return INVALID_PARAM;
    memset(out, 0, sizeof *out);
    out->Eye = eye;
    out->Fov = LEFT_EYE_FOV;
    if (eye) { out->Fov.LeftTan = LEFT_EYE_FOV.RightTan; out->Fov.RightTan = LEFT_EYE_FOV.LeftTan; }
    out->DistortedViewport = eye_viewport(eye);
    out->HmdToEyePose.Orientation.w = 1;
    out->HmdToEyePose.Position.x = (eye ? 0.5f : -0.5f) * IPD;
    return SUCCESS;
}

static int getHmdStatus(void *h, hmdstatus *out)
{
    SESSION;
    hmdstatus status = {1, 1, 1, 0, 1, 0};
    *out = status;
    return SUCCESS;
}

static int setTrackingOriginType(void *h, int origin)
{
    SESSION;
    if (origin < 0 || origin > 1) return INVALID_PARAM;
    s->origin = origin;
    return SUCCESS;
}

static int getTrackingOriginType(void *h, int *out) { SESSION; *out = s->origin; return SUCCESS; }

static vec3 head_at(double t) { vec3 p = {HEAD_X + HEAD_SWAY * (float)sin(t), HEAD_HEIGHT, 0}; return p; }

static int recenterTrackingOrigin(void *h)
{
    SESSION;
    vec3 head = head_at(now());
    s->center_x = head.x;
    s->center_z = head.z;
    return SUCCESS;
}

/* A pose at a place in the room, as seen from the session's tracking origin. */
static posef from_origin(session *s, vec3 p)
{
    posef pose = {{0, 0, 0, 1}, {p.x - s->center_x, s->origin ? p.y : p.y - HEAD_HEIGHT, p.z - s->center_z}};
    return pose;
}

static posestate device_state(session *s, int d, double t)
{
    posestate state;
    vec3 head = head_at(t), offset = DEVICES[d].offset;
    memset(&state, 0, sizeof state);
    state.ThePose = from_origin(s, (vec3){head.x + offset.x, head.y + offset.y, head.z + offset.z});
    state.LinearVelocity.x = HEAD_SWAY * (float)cos(t);
    state.TimeInSeconds = t;
    state.StatusFlags = 3;
    return state;
}

static int getTrackingState(void *h, double t, posestate out[3])
{
    SESSION;
    for (int d = 0; d < 3; d++) out[d] = device_state(s, d, t);
    return SUCCESS;
}

/* The controllers rest untouched. */
static int getInputState(void *h, inputstate *out)
{
    SESSION;
    memset(out, 0, sizeof *out);
    out->TimeInSeconds = now();
    return SUCCESS;
}

static config *find(session *s, const char *key, int kind, int create)
{
    config *empty = NULL;
    for (int i = 0; i < MAX_CONFIG; i++) {
        if (s->cfg[i].kind == kind && !strcmp(s->cfg[i].key, key)) return &s->cfg[i];
        if (!s->cfg[i].kind && !empty) empty = &s->cfg[i];
    }
    if (!create || !empty || strlen(key) >= sizeof empty->key) return NULL;
    strcpy(empty->key, key);
    empty->kind = kind;
    return empty;
}

/* A value the session holds under key and kind, or NULL. */
static config *lookup(void *h, const char *key, int kind)
{
    session *s = get(h);
    return s ? find(s, key, kind, 0) : NULL;
}
#define SET(kind) SESSION; config *c = find(s, key, kind, 1); if (!c) return FAILED

static float getFloatConfig(void *h, const char *key, float def) { config *c = lookup(h, key, FLOAT_KIND); return c ? c->u.f : def; }
static int setFloatConfig(void *h, const char *key, float v) { SET(FLOAT_KIND); c->u.f = v; return SUCCESS; }
static int getIntConfig(void *h, const char *key, int def) { config *c = lookup(h, key, INT_KIND); return c ? c->u.i : def; }
static int setIntConfig(void *h, const char *key, int v) { SET(INT_KIND); c->u.i = v; return SUCCESS; }
static vec3 getVector3fConfig(void *h, const char *key, vec3 def) { config *c = lookup(h, key, VECTOR3F_KIND); return c ? c->u.v : def; }
static int setVector3fConfig(void *h, const char *key, vec3 v) { SET(VECTOR3F_KIND); c->u.v = v; return SUCCESS; }
static quat getQuatfConfig(void *h, const char *key, quat def) { config *c = lookup(h, key, QUATF_KIND); return c ? c->u.q : def; }
static int setQuatfConfig(void *h, const char *key, quat v) { SET(QUATF_KIND); c->u.q = v; return SUCCESS; }

/* Returns the size the value needs, its terminating zero counted, and copies what fits. */
static int getStringConfig(void *h, const char *key, char *buf, int size)
{
    config *c = lookup(h, key, STRING_KIND);
    if (!c) return 0;
    if (buf && size > 0) snprintf(buf, size, "%s", c->u.s);
    return (int)strlen(c->u.s) + 1;
}

static int setStringConfig(void *h, const char *key, const char *v)
{
    if (strlen(v) >= sizeof ((config *)0)->u.s) return INVALID_PARAM;
    SET(STRING_KIND);
    strcpy(c->u.s, v);
    return SUCCESS;
}

static double getPredictedDisplayTime(void *h, long long frame)
{
    session *s = get(h);
    return s ? s->start + frame / REFRESH_HZ : 0;
}

/* The pixels a texture needs to cover fov at the panel's density at the centre. */
static int getFovTextureSize(void *h, int eye, fovport fov, float density, int out[2])
{
    SESSION;
    if (eye < 0 || eye > 1) return INVALID_PARAM;
    out[0] = (int)ceilf((fov.LeftTan + fov.RightTan) * EYE_W / (LEFT_EYE_FOV.LeftTan + LEFT_EYE_FOV.RightTan) * density);
    out[1] = (int)ceilf((fov.UpTan + fov.DownTan) * EYE_H / (LEFT_EYE_FOV.UpTan + LEFT_EYE_FOV.DownTan) * density);
    return SUCCESS;
}

/* Row-major, for column vectors; depth runs from 0 at znear to 1 at zfar, and a right-handed
 * view looks down -z. */
static void Matrix4f_Projection(fovport fov, float n, float f, unsigned char right_handed, mat4 *out)
{
    float hand = right_handed ? -1 : 1, sx = 2 / (fov.LeftTan + fov.RightTan), sy = 2 / (fov.UpTan + fov.DownTan);
    memset(out, 0, sizeof *out);
    out->M[0] = sx;
    out->M[2] = -hand * sx * (fov.RightTan - fov.LeftTan) / 2;
    out->M[5] = sy;
    out->M[6] = -hand * sy * (fov.UpTan - fov.DownTan) / 2;
    out->M[10] = hand * f / (f - n);
    out->M[11] = -f * n / (f - n);
    out->M[14] = hand;
}

/* Maps 2D units, scaled to tangents by scale, on a plane distance in front of the head to the
 * same clip space as projection, for the eye that sits eye_x beside the head. */
static void Matrix4f_OrthoSubProjection(mat4 p, vec2 scale, float distance, float eye_x, mat4 *out)
{
    memset(out, 0, sizeof *out);
    out->M[0] = p.M[0] * scale.x;
    out->M[3] = p.M[2] * p.M[14] - p.M[0] * eye_x / distance;
    out->M[5] = p.M[5] * scale.y;
    out->M[7] = p.M[6] * p.M[14];
    out->M[15] = 1;
}

static vec3 cross(vec3 a, vec3 b) { vec3 r = {a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x}; return r; }

static void calcEyePoses(posef head, const posef to_eye[2], posef out[2])
{
    quat a = head.Orientation;
    vec3 u = {a.x, a.y, a.z};
    for (int i = 0; i < 2; i++) {
        quat b = to_eye[i].Orientation;
        vec3 v = to_eye[i].Position, t = cross(u, v);
        t.x *= 2; t.y *= 2; t.z *= 2;
        vec3 ut = cross(u, t);
        out[i].Orientation = (quat){a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
                                    a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
                                    a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
                                    a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z};
        out[i].Position = (vec3){head.Position.x + v.x + a.w * t.x + ut.x,
                                 head.Position.y + v.y + a.w * t.y + ut.y,
                                 head.Position.z + v.z + a.w * t.z + ut.z};
    }
}

/* Mirrors the pose in z, between right- and left-handed axes. */
static int Posef_FlipHandedness(const posef *in, posef *out)
{
    posef p = *in;
    p.Orientation.x = -p.Orientation.x;
    p.Orientation.y = -p.Orientation.y;
    p.Position.z = -p.Position.z;
    *out = p;
    return SUCCESS;
}

static int getDisplayState(unsigned vid, unsigned pid) { return vid == VENDOR_ID && pid == PRODUCT_ID; }

static int getClientCount(void)
{
    int n = 0;
    for (int i = 0; i < MAX_SESSIONS; i++) n += sessions[i].used;
    return n;
}

static int getClientPids(unsigned *pids, int count)
{
    int n = 0;
    for (int i = 0; i < MAX_SESSIONS && n < count; i++)
        if (sessions[i].used) pids[n++] = sessions[i].pid;
    return n;
}

static void logMessage(int level, const char *message) { fprintf(stderr, "[%d] %s\n", level, message); }

static int getTrackerCount(void *h) { return get(h) ? TRACKER_COUNT : 0; }

static int getTrackerDesc(void *h, unsigned idx, trackerdesc *out)
{
    SESSION;
    if (idx >= TRACKER_COUNT) return INVALID_PARAM;
    *out = TRACKERS[idx].desc;
    return SUCCESS;
}

static int getTrackerPose(void *h, unsigned idx, trackerpose *out)
{
    SESSION;
    if (idx >= TRACKER_COUNT) return INVALID_PARAM;
    out->StatusFlags = 3;
    out->Pose = from_origin(s, TRACKERS[idx].pos);
    return SUCCESS;
}

/* Only the controllers vibrate. */
static int triggerHapticPulse(void *h, int device, float intensity)
{
    SESSION;
    if (device_index(device) < 1 || intensity < 0 || intensity > 1) return INVALID_PARAM;
    return SUCCESS;
}

static int getConnectedDevices(void *h, unsigned *out)
{
    SESSION;
    *out = 0;
    for (int d = 0; d < DEVICE_COUNT; d++) *out |= DEVICES[d].type;
    return SUCCESS;
}

static int getTrackedDevicePoseState(void *h, int device, double t, posestate *out)
{
    SESSION;
    int d = device_index(device);
    if (d < 0) return INVALID_PARAM;
    *out = device_state(s, d, t);
    return SUCCESS;
}

/* The device's properties, NULL where it has none. */
static const struct device *property_of(void *h, int device)
{
    int d = device_index(device);
    return get(h) && d >= 0 ? &DEVICES[d] : NULL;
}

static float getTrackedDeviceFloatProperty(void *h, int device, int prop, float def)
{
    const struct device *d = property_of(h, device);
    return d && prop == 5 ? d->refresh : def;
}

static int getTrackedDeviceIntProperty(void *h, int device, int prop, int def)
{
    const struct device *d = property_of(h, device);
    int v = !d ? -1 : prop == 3 ? d->battery_level : prop == 4 ? d->battery_percent : -1;
    return v < 0 ? def : v;
}

/* No property is a string, so nothing is written. */
static int getTrackedDeviceStringProperty(void *h, int device, int prop, char *buf, int size) { return 0; }

static vec3 getTrackedDeviceVector3fProperty(void *h, int device, int prop, vec3 def)
{
    const struct device *d = property_of(h, device);
    return d && prop == 1 ? d->model_t : def;
}

static quat getTrackedDeviceQuatfProperty(void *h, int device, int prop, quat def)
{
    const struct device *d = property_of(h, device);
    return d && prop == 2 ? d->model_r : def;
}

static void *const TABLE[] = {
    initialise, NULL, createHmd, destroyHmd, getVersionString, getTimeSeconds, getHmdInfo,
    getEyeDisplayInfo, getEyeRenderInfo, getHmdStatus, setTrackingOriginType, getTrackingOriginType,
    recenterTrackingOrigin, getTrackingState, NULL, getInputState, getFloatConfig, setFloatConfig,
    getIntConfig, setIntConfig, getStringConfig, setStringConfig, getPredictedDisplayTime,
    getFovTextureSize, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL,
    Matrix4f_Projection, Matrix4f_OrthoSubProjection, calcEyePoses, Posef_FlipHandedness,
    getDisplayState, getClientCount, getClientPids, logMessage, getTrackerCount, getTrackerDesc,
    getTrackerPose, triggerHapticPulse, getVector3fConfig, setVector3fConfig, getQuatfConfig,
    setQuatfConfig, getConnectedDevices, getTrackedDevicePoseState, getTrackedDeviceFloatProperty,
    getTrackedDeviceIntProperty, getTrackedDeviceStringProperty, getTrackedDeviceVector3fProperty,
    getTrackedDeviceQuatfProperty,
};

const void *welvavio_getInterface(void) { return TABLE; }
_Static_assert(sizeof TABLE / sizeof *TABLE == 56, "welvavioInterface has 56 entries");

/* Stand-in for AudioPluginOculusSpatializer, Oculus' audio spatializer plug-in (OSPInit calls it at start-up):
 * nothing is spatialized here; it reports its own version (0.0.0: no Oculus plug-in) and accepts the global
 * voice limit. Build: see build.sh. */
#define EXPORT __attribute__((visibility("default")))
#define ovrSuccess 0

EXPORT void ONSP_GetVersion(int *major, int *minor, int *patch) {
    if (major) *major = 0;
    if (minor) *minor = 0;
    if (patch) *patch = 0;
}

EXPORT int OSP_SetGlobalVoiceLimit(int voiceLimit) {
    (void)voiceLimit;
    return ovrSuccess;
}

/* Stand-in for WildNative, the project's macOS helper library (MacUpdate: the Sparkle updater; setBadge): there
 * is no update feed here, so a check always answers that there is no update, and updating does nothing. The
 * feed address and the badge are kept and written to standard error. Build: see build.sh. */
#include <stdio.h>
#include <string.h>

#define EXPORT __attribute__((visibility("default")))

typedef void (*async_cb)(const char *result);

static char g_feed[1024];
static char g_badge[256];

EXPORT void initUpdate(const char *url) {
    snprintf(g_feed, sizeof g_feed, "%s", url ? url : "");
    fprintf(stderr, "WildNative: update feed %s\n", g_feed);
}

EXPORT void checkForUpdate(async_cb callback) {
    fprintf(stderr, "WildNative: no update feed reachable from %s\n", g_feed);
    if (callback) callback("noupdate");
}

EXPORT void updateForReal(void) {
    fprintf(stderr, "WildNative: nothing to update\n");
}

EXPORT void setBadge(const char *badge) {
    snprintf(g_badge, sizeof g_badge, "%s", badge ? badge : "");
    fprintf(stderr, "WildNative: badge %s\n", g_badge);
}

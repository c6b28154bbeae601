/* Stand-in for the native motion core "jalnera_motion" (see core.c): the IMU sensor plane and the
 * licence bridge.
 * IMU: no sensor can be had on this machine, so connecting fails, the status says not connected,
 * there is no IMU telemetry and the guided calibration reports that it is not ready.
 * Licence: the stand-in answers as a machine without a licence, in every build: tier FREE, source
 * none, no features, release build kind. SetToken refuses every token and changes nothing; nothing
 * here grants a tier, a trial or a testing-build window. */
#include "jm.h"
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

static char fingerprint[128];
static int build_testing;
static long long build_epoch;
static int calib_mode;
static double imu_mount[9] = { 1, 0, 0, 0, 1, 0, 0, 0, 1 };

/* Fixed-text getters: the text does not depend on the call, so no snapshot is needed. */
static int answer(const char *s, char *buf, int size) { return jm_copy_out(s, buf, size); }

JM_EXPORT int JALNERA_Motion_Imu_Connect(void)
{
    pthread_mutex_lock(&jm_lock);
    jm_log("IMU: no sensor on this machine, not connected.");
    pthread_mutex_unlock(&jm_lock);
    return 0;
}

JM_EXPORT void JALNERA_Motion_Imu_Disconnect(void) {}

JM_EXPORT int JALNERA_Motion_Imu_GetStatus(char *buf, int size)
{
    return answer("{\"connected\":false,\"calibrated\":false,\"error\":\"no IMU sensor on this machine\","
                  "\"sensor\":\"\",\"port\":\"\",\"rateHz\":0,\"ageMs\":0,\"dropped\":0,\"seqGaps\":0,"
                  "\"crcErrors\":0,\"queue\":0}", buf, size);
}

/* A calibration needs the sensor it was made for; with none connected nothing can take it. */
JM_EXPORT int JALNERA_Motion_Imu_SetCalibration(const char *json) { (void)json; return 0; }

JM_EXPORT int JALNERA_Motion_GetImuTelemetrySince(uint64_t since, uint64_t *newest, double *time, int max,
                                                  double *imu, int stride, unsigned char *valid)
{
    (void)time; (void)max; (void)imu; (void)stride; (void)valid;
    *newest = since;
    return 0;
}

JM_EXPORT void JALNERA_Motion_Imu_Calib_Begin(int mode)
{
    pthread_mutex_lock(&jm_lock);
    calib_mode = mode;
    jm_log("IMU calibration (mode %d): no sensor connected, nothing to capture.", mode);
    pthread_mutex_unlock(&jm_lock);
}

JM_EXPORT void JALNERA_Motion_Imu_Calib_Cancel(void) { pthread_mutex_lock(&jm_lock); calib_mode = 0; pthread_mutex_unlock(&jm_lock); }
JM_EXPORT void JALNERA_Motion_Imu_Calib_Undo(void) {}

JM_EXPORT int JALNERA_Motion_Imu_Calib_Poll(char *buf, int size)
{
    return answer("{\"still\":false,\"ready\":false,\"poses\":0,\"coverage\":0,\"coverageMax\":14,"
                  "\"residualPct\":-1,\"gyroStdErrDps\":-1,\"gyroBiasDps\":0,\"gyroMagDps\":0,\"accelSd\":0,"
                  "\"bins\":[false,false,false,false,false,false,false,false,false,false,false,false,false,false]}",
                  buf, size);
}

JM_EXPORT int JALNERA_Motion_Imu_Calib_Result(char *buf, int size)
{
    return answer("{\"sphereResidualPct\":-1,\"gyroBias\":[],\"mountValid\":false}", buf, size);
}

JM_EXPORT int JALNERA_Motion_Imu_Calib_Apply(char *buf, int size) { return answer("", buf, size); }

JM_EXPORT void JALNERA_Motion_Imu_SetMount(const double *m9)
{
    pthread_mutex_lock(&jm_lock);
    if (m9) memcpy(imu_mount, m9, sizeof imu_mount);
    pthread_mutex_unlock(&jm_lock);
}

/* ---------------------------------------------------------------- licence */

static const char *unlicensed =
    "{\"tier\":\"FREE\",\"source\":\"none\",\"kid\":0,\"expiresAt\":0,\"leaseUntil\":0,\"demoSecondsLeft\":0,"
    "\"buildExpiresAt\":0,\"buildExpired\":false,\"feat\":[],\"sub\":\"\",\"buildKind\":\"RELEASE\"}";

JM_EXPORT void JALNERA_License_SetMachineFingerprint(const char *fp)
{
    pthread_mutex_lock(&jm_lock);
    snprintf(fingerprint, sizeof fingerprint, "%s", fp ? fp : "");
    pthread_mutex_unlock(&jm_lock);
}

JM_EXPORT void JALNERA_License_SetBuild(int is_testing, long long epoch)
{
    pthread_mutex_lock(&jm_lock);
    build_testing = is_testing;
    build_epoch = epoch;
    pthread_mutex_unlock(&jm_lock);
}

JM_EXPORT int JALNERA_License_SetToken(const char *token, char *buf, int size)
{
    if (!buf || size <= 0) {
        pthread_mutex_lock(&jm_lock);
        if (token && *token) jm_log("Licence: token refused, this core has no licence service; tier stays FREE.");
        pthread_mutex_unlock(&jm_lock);
    }
    return answer(unlicensed, buf, size);
}

JM_EXPORT void JALNERA_License_ClearToken(void) {}

JM_EXPORT int JALNERA_License_GetStatus(char *buf, int size) { return answer(unlicensed, buf, size); }

/*
 * Stand-in for ViBoxHardware.dll, the gimbal board's driver. It is no driver: it drives no board and
 * only keeps the state it is given, refusing what the board could not do. Entry points are those
 * that ViBoxHardwareDll in ViBoxHardwareServer/src/Server.cs declares.
 */
#include <stdbool.h>
#include <stdint.h>
#include <string.h>

#define AXES 3          /* directions 0..AXES-1 */
#define LAMPS 8         /* lamp indicators 0..LAMPS-1 */
#define SYSTEM_TYPE 1   /* reported once the hardware is initialised */
#define SCAN_SENSOR 100 /* sensor reporting a running path scan */

typedef void (*SensorCallback)(int value, bool state);

static bool hardware, motors, scanning;
static bool lamps[LAMPS];
static double position[AXES], speed[AXES];
static SensorCallback callbacks[4];
static uint32_t callbackCount;

static void report(int value, bool state)
{
    for (uint32_t i = 0; i < callbackCount; i++)
        callbacks[i](value, state);
}

static bool axesValid(const int *directions, int count)
{
    if (!motors || directions == NULL || count < 1)
        return false;
    for (int i = 0; i < count; i++)
        if (directions[i] < 0 || directions[i] >= AXES)
            return false;
    return true;
}

bool InitHardware(const char *path)
{
    hardware = path != NULL && path[0] != '\0';
    return hardware;
}

bool InitMotors(void)
{
    motors = hardware;
    return motors;
}

/* wait arrives as a four-byte BOOL; the stand-in moves at once, so there is nothing to wait for. */
bool SetPosition(const int *directions, const double *values, int count, int wait)
{
    (void)wait;
    if (!axesValid(directions, count))
        return false;
    for (int i = 0; i < count; i++)
        position[directions[i]] = values[i];
    return true;
}

bool SetSpeed(const int *directions, const double *values, int count)
{
    if (!axesValid(directions, count))
        return false;
    for (int i = 0; i < count; i++)
        speed[directions[i]] = values[i];
    return true;
}

uint32_t GetSystemType(void)
{
    return hardware ? SYSTEM_TYPE : 0;
}

/* Returns the number of subscribers, 0 when none more can be taken. */
uint32_t SubscribeToSensorUpdate(SensorCallback callback)
{
    if (callback == NULL || callbackCount == sizeof callbacks / sizeof callbacks[0])
        return 0;
    callbacks[callbackCount++] = callback;
    return callbackCount;
}

bool SetLampState(int indicator, bool state)
{
    if (!hardware || indicator < 0 || indicator >= LAMPS)
        return false;
    if (lamps[indicator] != state)
    {
        lamps[indicator] = state;
        report(indicator, state);
    }
    return true;
}

bool GetLampState(int indicator)
{
    return indicator >= 0 && indicator < LAMPS && lamps[indicator];
}

/* points holds pointsCount groups of dirsCount values; the gimbal ends at the last group. */
bool MovePath(const int *directions, const double *points, int dirsCount, int pointsCount)
{
    if (!axesValid(directions, dirsCount) || points == NULL || pointsCount < 1)
        return false;
    for (int i = 0; i < dirsCount; i++)
        position[directions[i]] = points[(pointsCount - 1) * dirsCount + i];
    scanning = true;
    report(SCAN_SENSOR, true);
    return true;
}

void StopScan(void)
{
    if (scanning)
    {
        scanning = false;
        report(SCAN_SENSOR, false);
    }
}

bool IsDvBoxBoard(void)
{
    return hardware;
}

void Release(void)
{
    hardware = motors = scanning = false;
    memset(lamps, 0, sizeof lamps);
    memset(position, 0, sizeof position);
    memset(speed, 0, sizeof speed);
    callbackCount = 0;
}

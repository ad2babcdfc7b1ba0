/*
 * STAND-IN for the CAN driver library (RavenCan.dll), built as libRavenCan.so beside
 * installmfctng. There is no CAN hardware here: each channel's status is a setting,
 * RAVENCAN_STATUS_CH<n> (the CAN_STS_* flags as a number); a channel without one is absent.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>

int RavenCan_GetStatus(uint8_t channel, uint16_t *status)
{
    char var[32];
    const char *value;
    snprintf(var, sizeof var, "RAVENCAN_STATUS_CH%u", channel);
    value = getenv(var);
    if (!value)
        return -1;
    *status = (uint16_t)strtoul(value, NULL, 0);
    return 0;
}

/*
 * Stand-in for the vendor HPFI module: one library with the firmware calls FirmwareC resolves and
 * the device calls DeviceC resolves. The device's state lives in the key=value text file that the
 * environment variable HPFI_STUB_STATE names; every call reads it, answers from it and writes back
 * what it changes:
 *   connected=1                      0 or absent: every call answers DEVICE_NOT_CONNECTED
 *   firmware.name=Dock Firmware      the native firmware: name, packaged, installed and staged
 *   firmware.packaged=1.2.0.0        versions; an empty installed version is VERSION_UNAVAILABLE,
 *   firmware.installed=1.0.0.0       an empty packaged one PACKAGED_FIRMWARE_MISSING
 *   firmware.date=2026-10-01         the packaged firmware's date
 *   package_version=1.0.0.0          capacity=0.0.0.0 (success.errnumber.reserve1.reserve2)
 *   serial=CN12345678                mac=00:12:34:56:78:9A
 *   chassis_type=10                  power_sensitivity=2
 * Staged firmware (any NAME.staged) becomes NAME.installed at the next initialize or reset.
 */
#include <stddef.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

enum { SUCCESS, SUCCESS_REBOOT, VERSION_UNAVAILABLE, DEVICE_NOT_CONNECTED, DEVICE_DRIVER_MISSING,
       DEVICE_DRIVER_OUT_OF_DATE, PREREQUISITE_NEEDED, PACKAGED_FIRMWARE_MISSING, FAILED, TIMEOUT };

typedef struct { int major, minor, build, revision; } hpfi_version;
typedef struct { int year, month, day; } hpfi_date;
typedef struct {
    size_t size;
    uint16_t name[256];
    int result;
    hpfi_version version;
    hpfi_date date;
    uint16_t errMsg[256];
    int bForce;
} hpfi_firmware_info;
typedef struct { size_t size; int vid, pid; uint16_t uid[256]; } hpfi_deviceid;
typedef struct { size_t size; uint32_t SN_H, SN_M, SN_L; } hpfi_serial_number;
typedef struct { size_t size; int major, minor, build, revision; } hpfi_package_version;
typedef struct { size_t size; int success, errnumber, reserve1, reserve2; } hpfi_update_capacity;
typedef struct { size_t size; int value; } hpfi_int_value;

#define MAX_KEYS 64
typedef struct { int count; char key[MAX_KEYS][64]; char value[MAX_KEYS][256]; } state;

static void load(state *s)
{
    char line[512];
    const char *path = getenv("HPFI_STUB_STATE");
    FILE *f = path ? fopen(path, "r") : NULL;
    s->count = 0;
    while (f && s->count < MAX_KEYS && fgets(line, sizeof line, f)) {
        char *eq = strchr(line, '=');
        if (!eq || line[0] == '#')
            continue;
        *eq = 0;
        line[strcspn(line, "\r\n")] = 0;
        eq[1 + strcspn(eq + 1, "\r\n")] = 0;
        snprintf(s->key[s->count], 64, "%.63s", line);
        snprintf(s->value[s->count], 256, "%.255s", eq + 1);
        s->count++;
    }
    if (f)
        fclose(f);
}

static void save(const state *s)
{
    const char *path = getenv("HPFI_STUB_STATE");
    FILE *f = path ? fopen(path, "w") : NULL;
    for (int i = 0; f && i < s->count; i++)
        fprintf(f, "%s=%s\n", s->key[i], s->value[i]);
    if (f)
        fclose(f);
}

static const char *get(const state *s, const char *key)
{
    for (int i = 0; i < s->count; i++)
        if (strcmp(s->key[i], key) == 0)
            return s->value[i];
    return "";
}

static void set(state *s, const char *key, const char *value)
{
    int i = 0;
    while (i < s->count && strcmp(s->key[i], key) != 0)
        i++;
    if (i == MAX_KEYS)
        return;
    if (i == s->count) {
        snprintf(s->key[i], 64, "%s", key);
        s->count++;
    }
    snprintf(s->value[i], 256, "%s", value);
}

static int connected(const state *s)
{
    return strcmp(get(s, "connected"), "1") == 0;
}

/* Moves every NAME.staged version to NAME.installed, as the device does when it restarts. */
static void apply_staged(state *s)
{
    char key[64];
    for (int i = 0; i < s->count; i++) {
        size_t n = strlen(s->key[i]);
        if (n > 7 && strcmp(s->key[i] + n - 7, ".staged") == 0 && s->value[i][0]) {
            snprintf(key, sizeof key, "%.*s.installed", (int)(n - 7), s->key[i]);
            char version[256];
            snprintf(version, sizeof version, "%s", s->value[i]);
            s->value[i][0] = 0;
            set(s, key, version);
        }
    }
    save(s);
}

static void wide(uint16_t *to, const char *from)
{
    int i = 0;
    for (; from[i] && i < 255; i++)
        to[i] = (unsigned char)from[i];
    to[i] = 0;
}

static int parse_version(const char *text, int *part)
{
    part[0] = part[1] = part[2] = part[3] = 0;
    return text[0] && sscanf(text, "%d.%d.%d.%d", &part[0], &part[1], &part[2], &part[3]) >= 1;
}

/* Fills name, result, version and date; the version is the one under firmware.<which>. */
static int answer(hpfi_firmware_info *info, const state *s, const char *which, int result, const char *errMsg)
{
    char key[64];
    int part[4] = { 0, 0, 0, 0 };
    snprintf(key, sizeof key, "firmware.%s", which);
    if (result == SUCCESS)
        parse_version(get(s, key), part);
    wide(info->name, get(s, "firmware.name"));
    info->result = result;
    info->version.major = part[0];
    info->version.minor = part[1];
    info->version.build = part[2];
    info->version.revision = part[3];
    sscanf(get(s, "firmware.date"), "%d-%d-%d", &info->date.year, &info->date.month, &info->date.day);
    wide(info->errMsg, errMsg);
    return result;
}

/* ---- firmware calls ---- */

int HPFI_InterfaceVersion(void)
{
    return 2;
}

int HPFI_Initialize(void **handle)
{
    state s;
    load(&s);
    apply_staged(&s);
    *handle = (void *)1;
    return 0;
}

void HPFI_Finalize(void *handle)
{
}

int HPFI_GetPackagedFirmwareInfo(hpfi_firmware_info *info)
{
    state s;
    load(&s);
    if (!get(&s, "firmware.packaged")[0])
        return answer(info, &s, "packaged", PACKAGED_FIRMWARE_MISSING, "no packaged firmware");
    return answer(info, &s, "packaged", SUCCESS, "");
}

int HPFI_GetInstalledFirmwareInfo(hpfi_firmware_info *info)
{
    state s;
    load(&s);
    if (!connected(&s))
        return answer(info, &s, "installed", DEVICE_NOT_CONNECTED, "device not connected");
    if (!get(&s, "firmware.installed")[0])
        return answer(info, &s, "installed", VERSION_UNAVAILABLE, "");
    return answer(info, &s, "installed", SUCCESS, "");
}

/* Installs (or, with stage set, stages) the packaged firmware, forced or not. */
static int put_firmware(hpfi_firmware_info *info, int stage)
{
    state s;
    load(&s);
    if (!connected(&s))
        return answer(info, &s, "packaged", DEVICE_NOT_CONNECTED, "device not connected");
    if (!get(&s, "firmware.packaged")[0])
        return answer(info, &s, "packaged", PACKAGED_FIRMWARE_MISSING, "no packaged firmware");
    set(&s, stage ? "firmware.staged" : "firmware.installed", get(&s, "firmware.packaged"));
    save(&s);
    return answer(info, &s, "packaged", SUCCESS, "");
}

int HPFI_Install(hpfi_firmware_info *info)
{
    return put_firmware(info, 0);
}

int HPFI_Stage(hpfi_firmware_info *info)
{
    return put_firmware(info, 1);
}

/* ---- device calls: 0 on success, a result code otherwise ---- */

int HPFI_DeviceReset(void)
{
    state s;
    load(&s);
    if (!connected(&s))
        return DEVICE_NOT_CONNECTED;
    apply_staged(&s);
    return 0;
}

int HPFI_GetPackageVersion(hpfi_package_version *v)
{
    state s;
    int part[4];
    load(&s);
    if (!connected(&s))
        return DEVICE_NOT_CONNECTED;
    if (!parse_version(get(&s, "package_version"), part))
        return VERSION_UNAVAILABLE;
    v->major = part[0];
    v->minor = part[1];
    v->build = part[2];
    v->revision = part[3];
    return 0;
}

int HPFI_SetPackageVersion(hpfi_package_version *v)
{
    state s;
    char text[64];
    load(&s);
    if (!connected(&s))
        return DEVICE_NOT_CONNECTED;
    snprintf(text, sizeof text, "%d.%d.%d.%d", v->major, v->minor, v->build, v->revision);
    set(&s, "package_version", text);
    save(&s);
    return 0;
}

int HPFI_CheckUpdateCapacity(hpfi_update_capacity *c)
{
    state s;
    int part[4];
    load(&s);
    if (!connected(&s))
        return DEVICE_NOT_CONNECTED;
    parse_version(get(&s, "capacity"), part);
    c->success = part[0];
    c->errnumber = part[1];
    c->reserve1 = part[2];
    c->reserve2 = part[3];
    return 0;
}

int HPFI_SetDeviceID(hpfi_deviceid *id)
{
    state s;
    load(&s);
    return connected(&s) ? 0 : DEVICE_NOT_CONNECTED;
}

/* Packs the ten serial characters one a byte: two in SN_H, four in SN_M, four in SN_L. */
int HPFI_GetSerialNumber(hpfi_serial_number *sn)
{
    state s;
    unsigned char c[10] = { 0 };
    load(&s);
    if (!connected(&s))
        return DEVICE_NOT_CONNECTED;
    strncpy((char *)c, get(&s, "serial"), sizeof c);
    sn->SN_H = (uint32_t)c[0] << 8 | c[1];
    sn->SN_M = (uint32_t)c[2] << 24 | (uint32_t)c[3] << 16 | (uint32_t)c[4] << 8 | c[5];
    sn->SN_L = (uint32_t)c[6] << 24 | (uint32_t)c[7] << 16 | (uint32_t)c[8] << 8 | c[9];
    return 0;
}

/* Packs the six MAC bytes: two in SN_H, four in SN_M. */
int HPFI_GetMACAddress(hpfi_serial_number *sn)
{
    state s;
    unsigned int b[6];
    load(&s);
    if (!connected(&s))
        return DEVICE_NOT_CONNECTED;
    if (sscanf(get(&s, "mac"), "%x:%x:%x:%x:%x:%x", &b[0], &b[1], &b[2], &b[3], &b[4], &b[5]) != 6)
        return FAILED;
    sn->SN_H = b[0] << 8 | b[1];
    sn->SN_M = b[2] << 24 | b[3] << 16 | b[4] << 8 | b[5];
    sn->SN_L = 0;
    return 0;
}

static int set_int(const char *key, int value)
{
    state s;
    char text[16];
    load(&s);
    if (!connected(&s))
        return DEVICE_NOT_CONNECTED;
    snprintf(text, sizeof text, "%d", value);
    set(&s, key, text);
    save(&s);
    return 0;
}

int HPFI_SetPowerSensitivity(hpfi_int_value *v)
{
    return set_int("power_sensitivity", v->value);
}

int HPFI_SetChassisType(hpfi_int_value *v)
{
    return set_int("chassis_type", v->value);
}

int HPFI_GetChassisType(hpfi_int_value *v)
{
    state s;
    load(&s);
    if (!connected(&s))
        return DEVICE_NOT_CONNECTED;
    v->value = atoi(get(&s, "chassis_type"));
    return 0;
}

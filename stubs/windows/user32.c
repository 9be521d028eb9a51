/* Stand-in for user32's display mode calls on Linux, not part of the product: one display
 * with a few modes; the refresh rate in force is kept in <stand-in folder>/display.
 * DEVMODEW offsets: dmBitsPerPel 168, dmPelsWidth 172, dmPelsHeight 176, dmDisplayFrequency 184. */
#include <string.h>
#include "stubstate.h"

#define ENUM_CURRENT_SETTINGS -1
#define DISP_CHANGE_SUCCESSFUL 0
#define DISP_CHANGE_BADMODE -2

static const unsigned MODES[][3] = { {1920, 1080, 60}, {1920, 1080, 120}, {1920, 1080, 144}, {1280, 720, 165} };
#define MODE_COUNT (int)(sizeof MODES / sizeof MODES[0])

static unsigned current_hz(void)
{
    char path[4096];
    unsigned hz = 60;
    FILE *f = fopen(stub_path(path, sizeof path, "display"), "r");
    if (f) { if (fscanf(f, "%u", &hz) != 1) hz = 60; fclose(f); }
    return hz;
}

static void fill(unsigned char *dm, unsigned width, unsigned height, unsigned hz)
{
    unsigned bpp = 32;
    memcpy(dm + 168, &bpp, 4);
    memcpy(dm + 172, &width, 4);
    memcpy(dm + 176, &height, 4);
    memcpy(dm + 184, &hz, 4);
}

int EnumDisplaySettings(const unsigned short *device, int mode, unsigned char *dm)
{
    if (mode == ENUM_CURRENT_SETTINGS) { fill(dm, 1920, 1080, current_hz()); return 1; }
    if (mode < 0 || mode >= MODE_COUNT) return 0;
    fill(dm, MODES[mode][0], MODES[mode][1], MODES[mode][2]);
    return 1;
}

int ChangeDisplaySettingsEx(const unsigned short *device, unsigned char *dm, void *hwnd, unsigned flags, void *param)
{
    unsigned width, height, hz;
    memcpy(&width, dm + 172, 4);
    memcpy(&height, dm + 176, 4);
    memcpy(&hz, dm + 184, 4);
    for (int i = 0; i < MODE_COUNT; i++) {
        if (MODES[i][0] != width || MODES[i][1] != height || MODES[i][2] != hz) continue;
        char path[4096];
        FILE *f = fopen(stub_path(path, sizeof path, "display"), "w");
        if (!f) return -1; /* DISP_CHANGE_FAILED */
        fprintf(f, "%u\n", hz);
        fclose(f);
        return DISP_CHANGE_SUCCESSFUL;
    }
    return DISP_CHANGE_BADMODE;
}

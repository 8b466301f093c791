/*
 * Stand-in for the palm-vein sensor's native library (PvAPI). The sensor is a device and is not
 * rebuilt: this plain replacement has the six calls that PalmSecureIf makes, so that the wrapper
 * and its callers run without it. ApAuthenticate accepts any non-empty key; Sense hands one blank
 * frame and its progress to the GUI callbacks. Built into libPvAPI.so by PvAPI.targets.
 */
#include <stddef.h>
#include <stdint.h>

/* The code that refuses a missing or empty key. */
#define PVAPI_KEY_REFUSED 0x0101u

/* Sense's GUI state, and its messages while it captures and once it is done. */
#define GUI_STATE_SAMPLE 1u
#define MESSAGE_CAPTURING 1u
#define MESSAGE_DONE 2u

#define FRAME_WIDTH 4u
#define FRAME_HEIGHT 3u

/* BioAPI_DATA and BioAPI_GUI_BITMAP */
typedef struct { uint32_t Length; uint8_t *Data; } Data;
typedef struct { uint32_t Width; uint32_t Height; Data *Bitmap; } GuiBitmap;

typedef uint32_t (*StreamingCallback)(void *ctx, const GuiBitmap *bitmap);
typedef uint32_t (*StateCallback)(void *ctx, uint32_t state, uint8_t *response, uint32_t message,
                                  uint8_t progress, const GuiBitmap *sample);

static StreamingCallback streaming;
static void *streamingCtx;
static StateCallback state;
static void *stateCtx;
static uint64_t profileFlag;
static uint64_t profileValue;

uint32_t PvAPI_ApAuthenticate(const char *key)
{
    return (key != NULL && key[0] != '\0') ? 0 : PVAPI_KEY_REFUSED;
}

uint32_t BioAPI_SetGUICallbacks(uint32_t module, StreamingCallback streamingCallback, void *streamingContext,
                                StateCallback stateCallback, void *stateContext)
{
    (void)module;
    streaming = streamingCallback;
    streamingCtx = streamingContext;
    state = stateCallback;
    stateCtx = stateContext;
    return 0;
}

/* One export serves both forms: the value is a number or a pointer to text, kept as given. */
uint32_t PvAPI_SetProfile(uint32_t module, uint64_t flag, uint64_t value)
{
    (void)module;
    profileFlag = flag;
    profileValue = value;
    return 0;
}

uint32_t PvAPI_Sense(uint32_t module, uint32_t timeout, uint32_t interval, uint32_t retryInterval,
                     uint32_t retryCount)
{
    static uint8_t pixels[FRAME_WIDTH * FRAME_HEIGHT];
    Data data = { sizeof pixels, pixels };
    GuiBitmap frame = { FRAME_WIDTH, FRAME_HEIGHT, &data };
    uint8_t response = 0;
    uint32_t ret;
    uint8_t progress;
    (void)module; (void)timeout; (void)interval; (void)retryInterval; (void)retryCount;

    for (progress = 0; progress <= 100; progress += 50) {
        if (state != NULL && (ret = state(stateCtx, GUI_STATE_SAMPLE, &response,
                                           progress == 100 ? MESSAGE_DONE : MESSAGE_CAPTURING, progress, NULL)) != 0) {
            return ret;
        }
        if (progress == 50 && streaming != NULL && (ret = streaming(streamingCtx, &frame)) != 0) {
            return ret;
        }
    }
    return 0;
}

uint32_t BioAPI_FreeBIRHandle(uint32_t module, int32_t bir)
{
    (void)module; (void)bir;
    return 0;
}

uint32_t BioAPI_ModuleDetach(uint32_t module)
{
    return BioAPI_SetGUICallbacks(module, NULL, NULL, NULL, NULL);
}

/*
 * Stand-in for the fingerprint scanner and its native core library Morfin_Auth_Core.dll, which
 * can't be had here. It exports the functions of src/Dll.cs that the wrapper calls (all but
 * GetFPS) and simulates the scanners with the folder named by the environment variable
 * SCANNER_STUB_DIR: each file MODEL.pgm there whose MODEL is supported is a connected scanner,
 * and its content, a binary 8-bit PGM (empty: nothing on the platen), is what lies on the platen,
 * read afresh at every frame. Templates come from the stand-in engine iengine_ansi_iso.dll.
 * No hardware, no network. Error codes and texts are the stand-in's own.
 */
#include <ctype.h>
#include <math.h>
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <unistd.h>

#define VERSION "FS-STUB 1.0.0"
#define BLOCK 16
#define TAG_LEN 4

int iengine_create_template(const unsigned char *image, int width, int height, unsigned char *tmpl, int *tmplLen);
int iengine_match(const unsigned char *a, int aLen, const unsigned char *b, int bLen, int *score);

enum
{
    OK = 0,
    E_INVALID_PARAM = -2001,
    E_UNSUPPORTED_MODEL = -2002,
    E_NOT_CONNECTED = -2003,
    E_ALREADY_INIT = -2004,
    E_NOT_INIT = -2005,
    E_BUSY = -2006,
    E_NOT_CAPTURING = -2007,
    E_TIMEOUT = -2008,
    E_STOPPED = -2009,
    E_DISCONNECTED = -2010,
    E_NO_IMAGE = -2011,
    E_FORMAT_NOT_SUPPORTED = -2012,
    E_BAD_TEMPLATE = -2013,
    E_FORMAT_MISMATCH = -2014,
    E_LOG_FILE = -2015
};

static const struct
{
    int Code;
    const char *Text;
} Errors[] =
{
    { OK, "Success" },
    { E_INVALID_PARAM, "Invalid parameter" },
    { E_UNSUPPORTED_MODEL, "Device model not supported" },
    { E_NOT_CONNECTED, "Device not connected" },
    { E_ALREADY_INIT, "A device is already initialized" },
    { E_NOT_INIT, "Device not initialized" },
    { E_BUSY, "A capture is already running" },
    { E_NOT_CAPTURING, "No capture is running" },
    { E_TIMEOUT, "Capture timed out" },
    { E_STOPPED, "Capture stopped" },
    { E_DISCONNECTED, "Device disconnected" },
    { E_NO_IMAGE, "No image captured" },
    { E_FORMAT_NOT_SUPPORTED, "Format not supported" },
    { E_BAD_TEMPLATE, "Invalid template" },
    { E_FORMAT_MISMATCH, "Template format mismatch" },
    { E_LOG_FILE, "Log file cannot be opened" }
};

/* Layouts as MorFinAuthNative.cs marshals them. */
typedef struct
{
    char SerialNo[13];
    char Firmware[13];
    char Make[7];
    char Model[12];
    int Width;
    int Height;
    int DPI;
    char PCBSerialNo[20];
} FINGER_DEVICE_INFO;

typedef struct
{
    char Model[12];
} DEVICE_LIST;

typedef void (*PREVIEW_CALLBACK)(int ErrorCode, int Quality, unsigned char *PreviewImage, int PreviewImageLen);
typedef void (*CAPTURE_COMPLETE_CALLBACK)(int ErrorCode, int Quality, int NFIQ);
typedef void (*DEVICE_DETECTION)(const char *DeviceName, int dvcStatus);
typedef void (*FINGER_POSITION_DETECTION)(int ErrorCode, int FingerPos);

enum { POSITION_OK, POSITION_LEFT, POSITION_RIGHT, POSITION_TOP, POSITION_NOT_IN_BOTTOM, POSITION_NOT_OK, PLACE_FINGER };
enum { EVENT_DISCONNECTED, EVENT_CONNECTED };
enum { IMAGE_BMP = 0, IMAGE_RAW = 3 };
enum { LOG_LEVEL_OFF, LOG_LEVEL_ERROR };

static const struct
{
    const char *Model;
    int Width, Height, DPI;
} Models[] =
{
    { "MARC30", 256, 360, 500 },
    { "MARC31", 256, 360, 500 },
    { "FS256", 256, 360, 500 },
    { "FS320", 320, 480, 500 }
};
#define MODEL_COUNT ((int)(sizeof Models / sizeof Models[0]))

/* One mutex guards the shared state below; the log file has its own. */
static pthread_mutex_t Lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t CaptureEnded = PTHREAD_COND_INITIALIZER;
static int OpenModel = -1;
static int Capturing, StopRequested;
static pthread_t CaptureThread;
static unsigned char *LastImage;
static int LastWidth, LastHeight;
static DEVICE_DETECTION DetectionCallback;
static FINGER_POSITION_DETECTION PositionCallback;
static int WatcherStarted, ReportAll;
static pthread_mutex_t LogLock = PTHREAD_MUTEX_INITIALIZER;
static FILE *LogFile;

const char *Finger_Auth_GetErrDescription(int errorNo)
{
    for (size_t i = 0; i < sizeof Errors / sizeof Errors[0]; i++)
    {
        if (Errors[i].Code == errorNo)
        {
            return Errors[i].Text;
        }
    }
    return "Unknown error code";
}

/* Every error returned goes through here, so that it is logged when logs are on. */
static int Fail(const char *function, int code)
{
    pthread_mutex_lock(&LogLock);
    if (LogFile != NULL)
    {
        char stamp[32];
        time_t now = time(NULL);
        struct tm local;
        localtime_r(&now, &local);
        strftime(stamp, sizeof stamp, "%Y-%m-%d %H:%M:%S", &local);
        fprintf(LogFile, "%s\t%s\t%d\t%s\n", stamp, function, code, Finger_Auth_GetErrDescription(code));
        fflush(LogFile);
    }
    pthread_mutex_unlock(&LogLock);
    return code;
}

static int FindModel(const char *name, int nameLen)
{
    char model[12] = { 0 };
    if (name == NULL || nameLen <= 0)
    {
        return -1;
    }
    memcpy(model, name, nameLen < (int)sizeof model - 1 ? nameLen : (int)sizeof model - 1);
    for (int i = 0; i < MODEL_COUNT; i++)
    {
        if (strcmp(model, Models[i].Model) == 0)
        {
            return i;
        }
    }
    return -1;
}

static FILE *OpenPlaten(int model)
{
    char path[4096];
    const char *dir = getenv("SCANNER_STUB_DIR");
    if (dir == NULL || *dir == '\0')
    {
        return NULL;
    }
    snprintf(path, sizeof path, "%s/%s.pgm", dir, Models[model].Model);
    return fopen(path, "rb");
}

static int IsPresent(int model)
{
    FILE *f = OpenPlaten(model);
    if (f == NULL)
    {
        return 0;
    }
    fclose(f);
    return 1;
}

static int ReadNumber(FILE *f)
{
    int c = fgetc(f), n = 0;
    while (c == '#' || isspace(c))
    {
        if (c == '#')
        {
            while (c != '\n' && c != EOF)
            {
                c = fgetc(f);
            }
        }
        c = fgetc(f);
    }
    if (!isdigit(c))
    {
        return -1;
    }
    while (isdigit(c) && n < 100000)
    {
        n = n * 10 + c - '0';
        c = fgetc(f);
    }
    return n;
}

/*
 * Reads what lies on the model's platen into frame (the sensor's width x height), centred,
 * cropped or padded with white. An empty or unreadable file leaves the platen white.
 * Returns -1 when the file is gone.
 */
static int ReadPlaten(int model, unsigned char *frame)
{
    int width = Models[model].Width, height = Models[model].Height;
    FILE *f = OpenPlaten(model);
    if (f == NULL)
    {
        return -1;
    }
    memset(frame, 255, (size_t)width * height);
    int w, h, maxval;
    if (fgetc(f) == 'P' && fgetc(f) == '5' && (w = ReadNumber(f)) > 0 && (h = ReadNumber(f)) > 0
        && (maxval = ReadNumber(f)) > 0 && maxval < 256)
    {
        unsigned char *row = malloc(w);
        int left = (width - w) / 2, top = (height - h) / 2;
        for (int y = 0; row != NULL && y < h && fread(row, 1, w, f) == (size_t)w; y++)
        {
            for (int x = 0; x < w && y + top >= 0 && y + top < height; x++)
            {
                if (x + left >= 0 && x + left < width)
                {
                    frame[(y + top) * width + x + left] = (unsigned char)(row[x] * 255 / maxval);
                }
            }
        }
        free(row);
    }
    fclose(f);
    return 0;
}

/*
 * Quality from the pixels: blocks whose grey values vary hold ridges; quality grows with the
 * share of the sensor they cover (full at half of it) and with their contrast. The position
 * is that of their centre against the sensor's.
 */
static void Analyse(const unsigned char *frame, int width, int height, int *quality, int *position)
{
    int blocks = 0, ridged = 0;
    double contrast = 0, sumX = 0, sumY = 0;
    for (int by = 0; by + BLOCK <= height; by += BLOCK)
    {
        for (int bx = 0; bx + BLOCK <= width; bx += BLOCK)
        {
            double sum = 0, squares = 0;
            for (int y = by; y < by + BLOCK; y++)
            {
                for (int x = bx; x < bx + BLOCK; x++)
                {
                    sum += frame[y * width + x];
                    squares += (double)frame[y * width + x] * frame[y * width + x];
                }
            }
            double mean = sum / (BLOCK * BLOCK);
            double deviation = sqrt(fmax(0, squares / (BLOCK * BLOCK) - mean * mean));
            blocks++;
            if (deviation > 5)
            {
                ridged++;
                contrast += deviation;
                sumX += bx + BLOCK / 2;
                sumY += by + BLOCK / 2;
            }
        }
    }
    if (ridged == 0)
    {
        *quality = 0;
        *position = PLACE_FINGER;
        return;
    }
    double coverage = fmin(1, 2.0 * ridged / blocks);
    *quality = (int)(100 * coverage * fmin(1, contrast / ridged / 64) + 0.5);
    double dx = (sumX / ridged - width / 2.0) / width, dy = (sumY / ridged - height / 2.0) / height;
    if (fabs(dx) <= 0.2 && fabs(dy) <= 0.2)
    {
        *position = POSITION_OK;
    }
    else if (fabs(dx) >= fabs(dy))
    {
        *position = dx < 0 ? POSITION_LEFT : POSITION_RIGHT;
    }
    else
    {
        *position = dy < 0 ? POSITION_TOP : POSITION_NOT_IN_BOTTOM;
    }
}

static int BmpSize(int width, int height)
{
    return 54 + 1024 + ((width + 3) & ~3) * height;
}

static void PutLE(unsigned char *p, unsigned int value, int bytes)
{
    for (int i = 0; i < bytes; i++)
    {
        p[i] = (unsigned char)(value >> (8 * i));
    }
}

/* An 8-bit grey BMP file: headers, a grey palette, then the rows bottom-up, each padded to 4. */
static void MakeBmp(const unsigned char *image, int width, int height, unsigned char *bmp)
{
    int stride = (width + 3) & ~3;
    memset(bmp, 0, BmpSize(width, height));
    bmp[0] = 'B';
    bmp[1] = 'M';
    PutLE(bmp + 2, BmpSize(width, height), 4);
    PutLE(bmp + 10, 54 + 1024, 4);
    PutLE(bmp + 14, 40, 4);
    PutLE(bmp + 18, width, 4);
    PutLE(bmp + 22, height, 4);
    PutLE(bmp + 26, 1, 2);
    PutLE(bmp + 28, 8, 2);
    PutLE(bmp + 34, stride * height, 4);
    PutLE(bmp + 46, 256, 4);
    for (int i = 0; i < 256; i++)
    {
        bmp[54 + 4 * i] = bmp[55 + 4 * i] = bmp[56 + 4 * i] = (unsigned char)i;
    }
    for (int y = 0; y < height; y++)
    {
        memcpy(bmp + 54 + 1024 + (height - 1 - y) * stride, image + y * width, width);
    }
}

static int Nfiq(int quality)
{
    return quality >= 80 ? 1 : quality >= 60 ? 2 : quality >= 40 ? 3 : quality >= 20 ? 4 : 5;
}

static long ElapsedMs(const struct timespec *start)
{
    struct timespec now;
    clock_gettime(CLOCK_MONOTONIC, &now);
    return (now.tv_sec - start->tv_sec) * 1000L + (now.tv_nsec - start->tv_nsec) / 1000000L;
}

/* Takes the capture slot and gives the open model, or says why not. Called with Lock held. */
static int BeginCapture(int *model)
{
    *model = OpenModel;
    if (OpenModel < 0)
    {
        return E_NOT_INIT;
    }
    if (Capturing)
    {
        return E_BUSY;
    }
    Capturing = 1;
    StopRequested = 0;
    return OK;
}

static void EndCapture(void)
{
    pthread_mutex_lock(&Lock);
    Capturing = 0;
    StopRequested = 0;
    pthread_cond_broadcast(&CaptureEnded);
    pthread_mutex_unlock(&Lock);
}

/* The frame loop that both captures run. */
static int CaptureLoop(const char *function, int model, int minQuality, int timeOut, PREVIEW_CALLBACK preview, int *quality, int *nfiq)
{
    int width = Models[model].Width, height = Models[model].Height;
    unsigned char *frame = malloc((size_t)width * height), *bmp = malloc(BmpSize(width, height));
    struct timespec start;
    clock_gettime(CLOCK_MONOTONIC, &start);
    int result = E_INVALID_PARAM;
    *quality = 0;
    *nfiq = 0;
    while (frame != NULL && bmp != NULL)
    {
        pthread_mutex_lock(&Lock);
        int stopped = StopRequested, open = OpenModel == model;
        FINGER_POSITION_DETECTION positionCallback = PositionCallback;
        pthread_mutex_unlock(&Lock);
        if (stopped)
        {
            result = E_STOPPED;
            break;
        }
        if (!open)
        {
            result = E_NOT_INIT;
            break;
        }
        if (ReadPlaten(model, frame) != 0)
        {
            result = E_DISCONNECTED;
            break;
        }
        int frameQuality, position;
        Analyse(frame, width, height, &frameQuality, &position);
        if (preview != NULL)
        {
            MakeBmp(frame, width, height, bmp);
            preview(OK, frameQuality, bmp, BmpSize(width, height));
        }
        if (positionCallback != NULL)
        {
            positionCallback(OK, position);
        }
        if (position == POSITION_OK && frameQuality >= minQuality)
        {
            pthread_mutex_lock(&Lock);
            free(LastImage);
            LastImage = frame;
            LastWidth = width;
            LastHeight = height;
            pthread_mutex_unlock(&Lock);
            frame = NULL;
            *quality = frameQuality;
            *nfiq = Nfiq(frameQuality);
            result = OK;
            break;
        }
        if (ElapsedMs(&start) >= timeOut)
        {
            result = E_TIMEOUT;
            break;
        }
        usleep(60000);
    }
    free(frame);
    free(bmp);
    return result == OK ? OK : Fail(function, result);
}

int Finger_Auth_GetVersion(char *ver)
{
    if (ver == NULL)
    {
        return Fail(__func__, E_INVALID_PARAM);
    }
    strcpy(ver, VERSION);
    return OK;
}

int Finger_Auth_GetSupportedDeviceList(DEVICE_LIST *deviceList, int *deviceCnt)
{
    if (deviceCnt == NULL)
    {
        return Fail(__func__, E_INVALID_PARAM);
    }
    *deviceCnt = MODEL_COUNT;
    for (int i = 0; deviceList != NULL && i < MODEL_COUNT; i++)
    {
        snprintf(deviceList[i].Model, sizeof deviceList[i].Model, "%s", Models[i].Model);
    }
    return OK;
}

int Finger_Auth_GetDeviceList(DEVICE_LIST *deviceList, int *deviceCnt)
{
    if (deviceCnt == NULL)
    {
        return Fail(__func__, E_INVALID_PARAM);
    }
    *deviceCnt = 0;
    for (int i = 0; i < MODEL_COUNT; i++)
    {
        if (IsPresent(i))
        {
            if (deviceList != NULL)
            {
                snprintf(deviceList[*deviceCnt].Model, sizeof deviceList[0].Model, "%s", Models[i].Model);
            }
            (*deviceCnt)++;
        }
    }
    return OK;
}

int Finger_Auth_IsDeviceConnected(int fd, const char *pcProductName, int ProductNameLen)
{
    int model = FindModel(pcProductName, ProductNameLen);
    if (model < 0)
    {
        return Fail(__func__, E_UNSUPPORTED_MODEL);
    }
    return IsPresent(model) ? OK : Fail(__func__, E_NOT_CONNECTED);
}

int Finger_Auth_InitDevice(int fd, const char *pcProductName, int ProductNameLen, FINGER_DEVICE_INFO *StDeviceInfo, const char *pcClientKey)
{
    int model = FindModel(pcProductName, ProductNameLen);
    if (model < 0)
    {
        return Fail(__func__, E_UNSUPPORTED_MODEL);
    }
    if (StDeviceInfo == NULL)
    {
        return Fail(__func__, E_INVALID_PARAM);
    }
    if (!IsPresent(model))
    {
        return Fail(__func__, E_NOT_CONNECTED);
    }
    pthread_mutex_lock(&Lock);
    int busy = OpenModel >= 0;
    if (!busy)
    {
        OpenModel = model;
    }
    pthread_mutex_unlock(&Lock);
    if (busy)
    {
        return Fail(__func__, E_ALREADY_INIT);
    }
    unsigned int hash = 5381;
    for (const char *c = Models[model].Model; *c != '\0'; c++)
    {
        hash = hash * 33 + (unsigned char)*c;
    }
    memset(StDeviceInfo, 0, sizeof *StDeviceInfo);
    snprintf(StDeviceInfo->SerialNo, sizeof StDeviceInfo->SerialNo, "S%010u", hash);
    snprintf(StDeviceInfo->Firmware, sizeof StDeviceInfo->Firmware, "1.0.0");
    snprintf(StDeviceInfo->Make, sizeof StDeviceInfo->Make, "STUB");
    snprintf(StDeviceInfo->Model, sizeof StDeviceInfo->Model, "%s", Models[model].Model);
    StDeviceInfo->Width = Models[model].Width;
    StDeviceInfo->Height = Models[model].Height;
    StDeviceInfo->DPI = Models[model].DPI;
    return OK;
}

/* Closes the scanner and frees what it captured. */
int Finger_Auth_UninitDevice(void)
{
    pthread_mutex_lock(&Lock);
    int open = OpenModel >= 0;
    OpenModel = -1;
    free(LastImage);
    LastImage = NULL;
    pthread_mutex_unlock(&Lock);
    return open ? OK : Fail(__func__, E_NOT_INIT);
}

int Finger_Auth_AutoCapture(int minQuality, int TimeOut, int *Quality, int *NFIQ, PREVIEW_CALLBACK preview)
{
    if (Quality == NULL || NFIQ == NULL)
    {
        return Fail(__func__, E_INVALID_PARAM);
    }
    *Quality = 0;
    *NFIQ = 0;
    int model;
    pthread_mutex_lock(&Lock);
    int result = BeginCapture(&model);
    if (result == OK)
    {
        CaptureThread = pthread_self();
    }
    pthread_mutex_unlock(&Lock);
    if (result != OK)
    {
        return Fail(__func__, result);
    }
    result = CaptureLoop(__func__, model, minQuality, TimeOut, preview, Quality, NFIQ);
    EndCapture();
    return result;
}

typedef struct
{
    int Model, MinQuality, TimeOut;
    PREVIEW_CALLBACK Preview;
    CAPTURE_COMPLETE_CALLBACK Complete;
} CaptureArgs;

static void *CaptureThreadMain(void *argument)
{
    CaptureArgs args = *(CaptureArgs *)argument;
    int quality, nfiq;
    free(argument);
    int result = CaptureLoop("Finger_Auth_StartCapture", args.Model, args.MinQuality, args.TimeOut, args.Preview, &quality, &nfiq);
    if (args.Complete != NULL)
    {
        args.Complete(result, quality, nfiq);
    }
    EndCapture();
    return NULL;
}

int Finger_Auth_StartCapture(int Quality, int TimeOut, PREVIEW_CALLBACK preview, CAPTURE_COMPLETE_CALLBACK complete)
{
    CaptureArgs *args = malloc(sizeof *args);
    if (args == NULL)
    {
        return Fail(__func__, E_INVALID_PARAM);
    }
    *args = (CaptureArgs) { 0, Quality, TimeOut, preview, complete };
    pthread_mutex_lock(&Lock);
    int result = BeginCapture(&args->Model);
    pthread_attr_t attr;
    pthread_attr_init(&attr);
    pthread_attr_setdetachstate(&attr, PTHREAD_CREATE_DETACHED);
    if (result == OK && pthread_create(&CaptureThread, &attr, CaptureThreadMain, args) != 0)
    {
        Capturing = 0;
        result = E_INVALID_PARAM;
    }
    pthread_attr_destroy(&attr);
    pthread_mutex_unlock(&Lock);
    if (result != OK)
    {
        free(args);
        return Fail(__func__, result);
    }
    return OK;
}

/* Ends the running capture; from another thread than the capture's, waits until it has ended. */
int Finger_Auth_StopCapture(void)
{
    pthread_mutex_lock(&Lock);
    int running = Capturing;
    if (running)
    {
        StopRequested = 1;
        while (Capturing && !pthread_equal(CaptureThread, pthread_self()))
        {
            pthread_cond_wait(&CaptureEnded, &Lock);
        }
    }
    pthread_mutex_unlock(&Lock);
    return running ? OK : Fail(__func__, E_NOT_CAPTURING);
}

static void PutTag(unsigned char *tag, int format)
{
    tag[0] = 'F';
    tag[1] = 'T';
    tag[2] = 'P';
    tag[3] = (unsigned char)('0' + format);
}

int Finger_Auth_GetTemplate(unsigned char *out_pTemplate, int *TemplateLen, int Format, int CompressionRatio)
{
    if (out_pTemplate == NULL || TemplateLen == NULL || Format < 0 || Format > 2)
    {
        return Fail(__func__, E_INVALID_PARAM);
    }
    *TemplateLen = 0;
    pthread_mutex_lock(&Lock);
    int result = E_NO_IMAGE, length;
    if (LastImage != NULL && iengine_create_template(LastImage, LastWidth, LastHeight, out_pTemplate + TAG_LEN, &length) == 0)
    {
        PutTag(out_pTemplate, Format);
        *TemplateLen = TAG_LEN + length;
        result = OK;
    }
    pthread_mutex_unlock(&Lock);
    return result == OK ? OK : Fail(__func__, result);
}

int Finger_Auth_MatchTemplate(const unsigned char *probTemplate, int probTemplateLen, const unsigned char *galleryTemplate, int galleryTemplateLen, int *MatchScore, int Format)
{
    unsigned char tag[TAG_LEN];
    if (MatchScore == NULL || Format < 0 || Format > 2)
    {
        return Fail(__func__, E_INVALID_PARAM);
    }
    *MatchScore = 0;
    PutTag(tag, Format);
    if (probTemplate == NULL || galleryTemplate == NULL || probTemplateLen < 2 * TAG_LEN || galleryTemplateLen < 2 * TAG_LEN
        || memcmp(probTemplate, tag, TAG_LEN - 1) != 0 || memcmp(galleryTemplate, tag, TAG_LEN - 1) != 0)
    {
        return Fail(__func__, E_BAD_TEMPLATE);
    }
    if (probTemplate[TAG_LEN - 1] != tag[TAG_LEN - 1] || galleryTemplate[TAG_LEN - 1] != tag[TAG_LEN - 1])
    {
        return Fail(__func__, E_FORMAT_MISMATCH);
    }
    if (iengine_match(probTemplate + TAG_LEN, probTemplateLen - TAG_LEN, galleryTemplate + TAG_LEN, galleryTemplateLen - TAG_LEN, MatchScore) != 0)
    {
        return Fail(__func__, E_BAD_TEMPLATE);
    }
    return OK;
}

int Finger_Auth_GetImage(unsigned char *out_pImage, int *ImageLen, int Format, int CompressionRatio)
{
    if (out_pImage == NULL || ImageLen == NULL)
    {
        return Fail(__func__, E_INVALID_PARAM);
    }
    *ImageLen = 0;
    if (Format != IMAGE_BMP && Format != IMAGE_RAW)
    {
        return Fail(__func__, E_FORMAT_NOT_SUPPORTED);
    }
    pthread_mutex_lock(&Lock);
    int result = LastImage != NULL ? OK : E_NO_IMAGE;
    if (result == OK && Format == IMAGE_BMP)
    {
        MakeBmp(LastImage, LastWidth, LastHeight, out_pImage);
        *ImageLen = BmpSize(LastWidth, LastHeight);
    }
    else if (result == OK)
    {
        memcpy(out_pImage, LastImage, (size_t)LastWidth * LastHeight);
        *ImageLen = LastWidth * LastHeight;
    }
    pthread_mutex_unlock(&Lock);
    return result == OK ? OK : Fail(__func__, result);
}

int Finger_Auth_EnableLogs(int eLogLevel, const char *pFilePath)
{
    if (eLogLevel != LOG_LEVEL_OFF && eLogLevel != LOG_LEVEL_ERROR)
    {
        return Fail(__func__, E_INVALID_PARAM);
    }
    pthread_mutex_lock(&LogLock);
    if (LogFile != NULL)
    {
        fclose(LogFile);
        LogFile = NULL;
    }
    int opened = eLogLevel == LOG_LEVEL_OFF || (pFilePath != NULL && (LogFile = fopen(pFilePath, "a")) != NULL);
    pthread_mutex_unlock(&LogLock);
    return opened ? OK : Fail(__func__, E_LOG_FILE);
}

typedef struct
{
    DEVICE_DETECTION Callback;
    int Count;
    int Model[MODEL_COUNT];
    int Event[MODEL_COUNT];
} Report;

static void *ReportMain(void *argument)
{
    Report *report = argument;
    for (int i = 0; i < report->Count; i++)
    {
        report->Callback(Models[report->Model[i]].Model, report->Event[i]);
    }
    return NULL;
}

/*
 * Looks at the folder every 100 ms and reports each plug and unplug. The reports run on a
 * short-lived thread, so that the watcher itself never runs managed code: a runtime attaches a
 * thread that calls into it (Mono then waits for it at exit) until that thread ends.
 */
static void *WatcherMain(void *argument)
{
    int known[MODEL_COUNT] = { 0 };
    for (;;)
    {
        Report report = { 0 };
        pthread_mutex_lock(&Lock);
        int reportAll = ReportAll;
        report.Callback = DetectionCallback;
        ReportAll = 0;
        pthread_mutex_unlock(&Lock);
        for (int i = 0; i < MODEL_COUNT; i++)
        {
            int present = IsPresent(i);
            if (present != known[i] || (reportAll && present))
            {
                report.Model[report.Count] = i;
                report.Event[report.Count++] = present ? EVENT_CONNECTED : EVENT_DISCONNECTED;
            }
            known[i] = present;
        }
        pthread_t reporter;
        if (report.Callback != NULL && report.Count > 0 && pthread_create(&reporter, NULL, ReportMain, &report) == 0)
        {
            pthread_join(reporter, NULL);
        }
        usleep(100000);
    }
    return NULL;
}

int Finger_Auth_RegisterDetectionCallback(DEVICE_DETECTION callback)
{
    pthread_t watcher;
    pthread_mutex_lock(&Lock);
    DetectionCallback = callback;
    ReportAll = 1;
    if (!WatcherStarted && pthread_create(&watcher, NULL, WatcherMain, NULL) == 0)
    {
        pthread_detach(watcher);
        WatcherStarted = 1;
    }
    pthread_mutex_unlock(&Lock);
    return OK;
}

int Finger_Auth_RegisterFingerPostionDetectionCallback(FINGER_POSITION_DETECTION callback)
{
    pthread_mutex_lock(&Lock);
    PositionCallback = callback;
    pthread_mutex_unlock(&Lock);
    return OK;
}

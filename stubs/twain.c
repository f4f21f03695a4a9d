/* Stand-in for the TWAIN source manager (TWAIN_32.dll) with one scanner behind it, a device that
   is not rebuilt. DSM_Entry answers the triplets that TWAINBridge sends, in TWAIN's order. The page
   on the glass is the BMP file named by TWAIN_PAGE. What the user or the device does otherwise is
   read at each call: TWAIN_CANCEL=STEP cancels at that step (USERSELECT, ENABLEDS, GET), and
   TWAIN_FAIL=STEP fails it (OPENDSM, USERSELECT, OPENDS, SET, ENABLEDS). */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#pragma pack(push, 1)
typedef struct
{
    char s[34];
} TW_STR32;

typedef struct
{
    int Id;
    short MajorNum, MinorNum, Language, Country;
    TW_STR32 Info;
    short ProtocolMajor, ProtocolMinor;
    int SupportedGroups;
    TW_STR32 Manufacturer, ProductFamily, ProductName;
} TW_IDENTITY;

typedef struct
{
    short Cap, ConType;
    void *hContainer;
} TW_CAPABILITY;

typedef struct
{
    short ShowUI, ModalUI;
    void *hParent;
} TW_USERINTERFACE;

typedef struct
{
    void *pEvent;
    short TWMessage;
} TW_EVENT;

typedef struct
{
    short Count;
    int EOJ;
} TW_PENDINGXFERS;
#pragma pack(pop)

typedef struct
{
    void *hwnd;
    unsigned message;
    unsigned wParam;
    int lParam;
} MSG;

void *GlobalAlloc(unsigned flags, size_t bytes);
void *GlobalLock(void *hMem);
int GlobalUnlock(void *hMem);
void *GlobalFree(void *hMem);
int PostMessage(void *hWnd, unsigned message, unsigned wParam, int lParam);

enum
{
    TWRC_SUCCESS = 0, TWRC_FAILURE = 1, TWRC_CANCEL = 3, TWRC_DSEVENT = 4, TWRC_NOTDSEVENT = 5, TWRC_XFERDONE = 6
};

enum
{
    MSG_NULL = 0, MSG_GET = 1, MSG_SET = 6, MSG_RESET = 7, MSG_XFERREADY = 0x101, MSG_CLOSEDSREQ = 0x102,
    MSG_OPENDSM = 0x301, MSG_CLOSEDSM = 0x302, MSG_OPENDS = 0x401, MSG_CLOSEDS = 0x402, MSG_USERSELECT = 0x403,
    MSG_DISABLEDS = 0x501, MSG_ENABLEDS = 0x502, MSG_PROCESSEVENT = 0x601, MSG_ENDXFER = 0x701
};

#define CAP_XFERCOUNT 1
#define SCANNER_ID 1
#define GHND 0x42
/* The window message that the scanner posts to its parent: wParam is the session it belongs to,
   lParam the TWAIN message. */
#define WM_SOURCE 0x8000

/* TWAIN's states: 2 the manager is loaded, 3 open, 4 the source is open, 5 enabled, 6 a transfer
   is ready, 7 it is under way. The session counts the sources opened, so that a message an ended
   session left in the queue is not taken for one of the next. */
static int state = 2;
static unsigned session;
static void *parent;

static int asked(const char *variable, const char *step)
{
    const char *value = getenv(variable);
    return value && strcmp(value, step) == 0;
}

/* Copies the DIB of the page, everything after the BMP file header, into global memory. */
static void *page(void)
{
    const char *name = getenv("TWAIN_PAGE");
    FILE *file = name ? fopen(name, "rb") : NULL;
    char header[14];
    void *dib = NULL;
    if (!file)
        return NULL;
    fseek(file, 0, SEEK_END);
    long size = ftell(file) - 14;
    rewind(file);
    if (size > 40 && fread(header, 1, 14, file) == 14 && header[0] == 'B' && header[1] == 'M' && (dib = GlobalAlloc(GHND, size)))
    {
        if (fread(GlobalLock(dib), 1, size, file) != (size_t)size)
            dib = GlobalFree(dib);
        else
            GlobalUnlock(dib);
    }
    fclose(file);
    return dib;
}

short DSM_Entry(TW_IDENTITY *pOrigin, TW_IDENTITY *pDest, int dg, short dat, short msg, void *pData)
{
    switch ((unsigned short)msg)
    {
    case MSG_OPENDSM:
        if (state != 2 || asked("TWAIN_FAIL", "OPENDSM"))
            return TWRC_FAILURE;
        state = 3;
        return TWRC_SUCCESS;
    case MSG_USERSELECT:
        if (state != 3 || asked("TWAIN_FAIL", "USERSELECT"))
            return TWRC_FAILURE;
        if (asked("TWAIN_CANCEL", "USERSELECT"))
            return TWRC_CANCEL;
        TW_IDENTITY *scanner = pData;
        memset(scanner, 0, sizeof *scanner);
        scanner->Id = SCANNER_ID;
        scanner->MajorNum = 1;
        scanner->ProtocolMajor = 1;
        scanner->ProtocolMinor = 8;
        scanner->SupportedGroups = 3;
        strcpy(scanner->Manufacturer.s, "Stand-in");
        strcpy(scanner->ProductFamily.s, "Flatbed");
        strcpy(scanner->ProductName.s, "Stand-in Flatbed Scanner");
        return TWRC_SUCCESS;
    case MSG_OPENDS:
        if (state != 3 || ((TW_IDENTITY *)pData)->Id != SCANNER_ID || asked("TWAIN_FAIL", "OPENDS"))
            return TWRC_FAILURE;
        session++;
        state = 4;
        return TWRC_SUCCESS;
    case MSG_SET:
        if (state != 4 || ((TW_CAPABILITY *)pData)->Cap != CAP_XFERCOUNT || asked("TWAIN_FAIL", "SET"))
            return TWRC_FAILURE;
        return TWRC_SUCCESS;
    case MSG_ENABLEDS:
        if (state != 4 || asked("TWAIN_FAIL", "ENABLEDS"))
            return TWRC_FAILURE;
        if (asked("TWAIN_CANCEL", "ENABLEDS"))
            return TWRC_CANCEL;
        parent = ((TW_USERINTERFACE *)pData)->hParent;
        state = 5;
        PostMessage(parent, WM_SOURCE, session, MSG_XFERREADY);
        return TWRC_SUCCESS;
    case MSG_PROCESSEVENT:
    {
        TW_EVENT *event = pData;
        const MSG *message = event->pEvent;
        event->TWMessage = MSG_NULL;
        if (state < 5 || message->message != WM_SOURCE || message->wParam != session)
            return TWRC_NOTDSEVENT;
        event->TWMessage = message->lParam;
        if (message->lParam == MSG_XFERREADY)
            state = 6;
        return TWRC_DSEVENT;
    }
    case MSG_GET:
        if (state != 6)
            return TWRC_FAILURE;
        if (asked("TWAIN_CANCEL", "GET"))
        {
            state = 7;
            return TWRC_CANCEL;
        }
        if (!(*(void **)pData = page()))
            return TWRC_FAILURE;
        state = 7;
        return TWRC_XFERDONE;
    case MSG_ENDXFER:
    case MSG_RESET:
        if (state < 5)
            return TWRC_FAILURE;
        /* Once the transfer has been ended the user closes the scanner's dialog. */
        if ((unsigned short)msg == MSG_ENDXFER && state > 5)
            PostMessage(parent, WM_SOURCE, session, MSG_CLOSEDSREQ);
        ((TW_PENDINGXFERS *)pData)->Count = 0;
        state = 5;
        return TWRC_SUCCESS;
    case MSG_DISABLEDS:
        if (state != 5)
            return TWRC_FAILURE;
        state = 4;
        return TWRC_SUCCESS;
    case MSG_CLOSEDS:
        if (state != 4)
            return TWRC_FAILURE;
        state = 3;
        return TWRC_SUCCESS;
    case MSG_CLOSEDSM:
        if (state != 3)
            return TWRC_FAILURE;
        state = 2;
        return TWRC_SUCCESS;
    }
    return TWRC_FAILURE;
}

/* Stand-in for the two calls NoahDll makes into Windows' User32.dll, FindWindow and SendMessage.
   Off Windows it is built as User32.dll.so beside NoahDll.dll. It keeps a table of open windows
   by title; each window keeps the last WM_COPYDATA message sent to it. OpenWindow and
   GetLastMessage are the host side, which only tests and the example call. Not Windows. */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

#define WM_COPYDATA 0x004A
#define MAX_WINDOWS 64

typedef struct
{
    intptr_t dwData;
    int cbData;
    const char *lpData;
} COPYDATASTRUCT;

typedef struct
{
    char *title;
    intptr_t dwData;
    int cbData;
    char *data;
} Window;

/* A window's handle is its place in this table, counted from 1. */
static Window windows[MAX_WINDOWS];
static int windowCount;

/* Opens a window with the title and returns its handle, or 0 when the table is full. */
int OpenWindow(const char *title)
{
    if (windowCount == MAX_WINDOWS)
    {
        return 0;
    }
    windows[windowCount].title = strdup(title);
    windowCount++;
    return windowCount;
}

/* Returns the handle of the open window with the title, else 0; the class name is not read. */
int FindWindow(const char *className, const char *windowName)
{
    for (int i = 0; i < windowCount; i++)
    {
        if (strcmp(windows[i].title, windowName) == 0)
        {
            return i + 1;
        }
    }
    return 0;
}

/* Keeps a WM_COPYDATA message to an open window as its last message; returns 1 when kept. */
int SendMessage(int hwnd, int msg, int wParam, const COPYDATASTRUCT *lParam)
{
    if (hwnd < 1 || hwnd > windowCount || msg != WM_COPYDATA)
    {
        return 0;
    }
    Window *window = &windows[hwnd - 1];
    free(window->data);
    window->data = malloc(lParam->cbData);
    memcpy(window->data, lParam->lpData, lParam->cbData);
    window->cbData = lParam->cbData;
    window->dwData = lParam->dwData;
    return 1;
}

/* Copies up to size bytes of the window's last message into buffer and gives its dwData;
   returns the message's length in bytes, or -1 for no such window. */
int GetLastMessage(int hwnd, intptr_t *dwData, char *buffer, int size)
{
    if (hwnd < 1 || hwnd > windowCount)
    {
        return -1;
    }
    Window *window = &windows[hwnd - 1];
    *dwData = window->dwData;
    memcpy(buffer, window->data, window->cbData < size ? window->cbData : size);
    return window->cbData;
}

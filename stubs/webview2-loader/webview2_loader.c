/*
 * Stand-in for the WebView2 runtime's native loader (WebView2Loader.dll), for Linux and Mono only.
 * There is no WebView2 runtime on Linux, so this answers the version question with the version of
 * the Chromium installed on the machine (`chromium --version`) and fails when there is none, and it
 * refuses to create an environment, so the console's windows show their failure text.
 * It also stands in for user32's BeginPaint/EndPaint, which the WinForms WebView2 control calls on
 * every paint and Mono does not have; without them the first paint of an output window ends the
 * process. They paint and validate nothing, so Mono would keep asking that control to paint; the
 * console hides the control once its failure text is shown.
 * Built by ScreenConsole.csproj into libWebView2Loader.so beside the exe, where Mono finds it, and
 * Microsoft.Web.WebView2.WinForms.dll.config maps user32.dll to it.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef int32_t HRESULT;
typedef uint16_t WCHAR;

/* HRESULT_FROM_WIN32(ERROR_FILE_NOT_FOUND): what the loader answers when no runtime is found. */
#define RUNTIME_NOT_FOUND ((HRESULT)0x80070002)

static HRESULT chromium_version(WCHAR **versionInfo)
{
    char line[256] = "";
    const char *start;
    size_t length, index;
    FILE *pipe;
    if (versionInfo == NULL) return (HRESULT)0x80070057;
    *versionInfo = NULL;
    pipe = popen("chromium --version 2>/dev/null", "r");
    if (pipe == NULL) return RUNTIME_NOT_FOUND;
    if (fgets(line, sizeof line, pipe) == NULL) line[0] = '\0';
    pclose(pipe);
    /* "Chromium 156.0.8078.129 built on Debian ..." -> the first word that starts with a digit. */
    for (start = line; *start != '\0' && !(*start >= '0' && *start <= '9' && (start == line || start[-1] == ' ')); start++) {}
    length = strcspn(start, " \r\n");
    if (length == 0) return RUNTIME_NOT_FOUND;
    /* Mono frees an out LPWStr with free(), so the UTF-16 copy comes from malloc. */
    *versionInfo = malloc((length + 1) * sizeof(WCHAR));
    if (*versionInfo == NULL) return (HRESULT)0x8007000E;
    for (index = 0; index < length; index++) (*versionInfo)[index] = (WCHAR)(unsigned char)start[index];
    (*versionInfo)[length] = 0;
    return 0;
}

HRESULT GetAvailableCoreWebView2BrowserVersionString(const WCHAR *browserExecutableFolder, WCHAR **versionInfo)
{
    (void)browserExecutableFolder;
    return chromium_version(versionInfo);
}

HRESULT GetAvailableCoreWebView2BrowserVersionStringWithOptions(const WCHAR *browserExecutableFolder, void *options, WCHAR **versionInfo)
{
    (void)browserExecutableFolder;
    (void)options;
    return chromium_version(versionInfo);
}

HRESULT CreateCoreWebView2EnvironmentWithOptions(const WCHAR *browserExecutableFolder, const WCHAR *userDataFolder, void *options, void *handler)
{
    (void)browserExecutableFolder;
    (void)userDataFolder;
    (void)options;
    (void)handler;
    return RUNTIME_NOT_FOUND;
}

/* Paints nothing: the control is covered by the window's failure text anyway. */
void *BeginPaint(void *window, void *paint)
{
    (void)window;
    (void)paint;
    return NULL;
}

int EndPaint(void *window, const void *paint)
{
    (void)window;
    (void)paint;
    return 1;
}

/* Stand-in for Windows' wininet.dll (InternetGetConnectedState) and user32.dll (MessageBoxW),
   reached from RalroTia.dll through the <dllmap>s in RalroTia.dll.config. */
#include <ifaddrs.h>
#include <net/if.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>

#define INTERNET_CONNECTION_LAN 0x02
#define MB_TYPEMASK 0x0F
#define MB_YESNO 0x04
#define IDOK 1
#define IDYES 6

/* TRUE when an interface that is not loopback is up. */
int InternetGetConnectedState(int *connectionDescription, int reserved)
{
    struct ifaddrs *list, *entry;
    int connected = 0;

    (void)reserved;
    if (getifaddrs(&list) == 0)
    {
        for (entry = list; entry != NULL; entry = entry->ifa_next)
        {
            if ((entry->ifa_flags & IFF_UP) && !(entry->ifa_flags & IFF_LOOPBACK))
            {
                connected = 1;
                break;
            }
        }
        freeifaddrs(list);
    }
    if (connectionDescription != NULL)
    {
        *connectionDescription = connected ? INTERNET_CONNECTION_LAN : 0;
    }
    return connected;
}

/* UTF-16 (the marshalled Unicode string) to a new UTF-8 string. */
static char *Utf16ToUtf8(const uint16_t *text)
{
    size_t length = 0, out = 0, i;
    char *result;

    while (text != NULL && text[length] != 0)
    {
        length++;
    }
    result = malloc(length * 3 + 1);
    if (result == NULL)
    {
        return NULL;
    }
    for (i = 0; i < length; i++)
    {
        uint32_t code = text[i];
        if (code >= 0xD800 && code < 0xDC00 && i + 1 < length && text[i + 1] >= 0xDC00 && text[i + 1] < 0xE000)
        {
            code = 0x10000 + ((code - 0xD800) << 10) + (text[++i] - 0xDC00);
        }
        if (code < 0x80)
        {
            result[out++] = (char)code;
        }
        else if (code < 0x800)
        {
            result[out++] = (char)(0xC0 | (code >> 6));
            result[out++] = (char)(0x80 | (code & 0x3F));
        }
        else if (code < 0x10000)
        {
            result[out++] = (char)(0xE0 | (code >> 12));
            result[out++] = (char)(0x80 | ((code >> 6) & 0x3F));
            result[out++] = (char)(0x80 | (code & 0x3F));
        }
        else
        {
            result[out++] = (char)(0xF0 | (code >> 18));
            result[out++] = (char)(0x80 | ((code >> 12) & 0x3F));
            result[out++] = (char)(0x80 | ((code >> 6) & 0x3F));
            result[out++] = (char)(0x80 | (code & 0x3F));
        }
    }
    result[out] = '\0';
    return result;
}

/* No one to click here: shows the box on standard error and answers its default button. */
int MessageBoxW(void *window, const uint16_t *text, const uint16_t *caption, unsigned int options)
{
    char *captionUtf8 = Utf16ToUtf8(caption);
    char *textUtf8 = Utf16ToUtf8(text);
    int answer = (options & MB_TYPEMASK) == MB_YESNO ? IDYES : IDOK;

    (void)window;
    fprintf(stderr, "MessageBox stand-in [%s]: %s -> %s\n", captionUtf8 ? captionUtf8 : "",
        textUtf8 ? textUtf8 : "", answer == IDYES ? "Yes" : "OK");
    fflush(stderr);
    free(captionUtf8);
    free(textUtf8);
    return answer;
}

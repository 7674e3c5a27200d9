/* Stand-in for the phone's native MSGUtil.dll. The SMS inbox is inbox.txt in the working folder (a message
   a line: sender, tab, date received in UTC as YYYY-MM-DD HH:MM:SS, tab, 1 if read else 0, tab, text),
   the Sent folder is sent.txt (recipient, tab, name, tab, text). */
#include <iconv.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef struct
{
    char *sender;   /* UTF-16 */
    char *subject;  /* UTF-16 */
    short date[8];  /* SYSTEMTIME */
    int read;
} SMSMessage;

static char *utf16(char *text)
{
    size_t inLeft = strlen(text), outLeft = inLeft * 2;
    char *result = calloc(inLeft + 1, 2), *out = result;
    iconv_t cd = iconv_open("UTF-16LE", "UTF-8");
    iconv(cd, &text, &inLeft, &out, &outLeft);
    iconv_close(cd);
    return result;
}

int readMessages(SMSMessage ***messages, int startIndex, int maxmessages, int *countmessages, int *totalRows)
{
    FILE *f = fopen("inbox.txt", "r");
    char *line = NULL, *rest, *sender, *date, *read;
    size_t size = 0;
    *messages = calloc(maxmessages + 1, sizeof(SMSMessage *));
    *countmessages = *totalRows = 0;
    while (f != NULL && getline(&line, &size, f) > 0)
    {
        rest = line;
        sender = strsep(&rest, "\t");
        date = strsep(&rest, "\t");
        read = strsep(&rest, "\t");
        if (rest == NULL || (*totalRows)++ < startIndex || *countmessages >= maxmessages)
        {
            continue;
        }
        rest[strcspn(rest, "\r\n")] = 0;
        SMSMessage *m = calloc(1, sizeof(SMSMessage));
        m->sender = utf16(sender);
        m->subject = utf16(rest);
        sscanf(date, "%hd-%hd-%hd %hd:%hd:%hd", &m->date[0], &m->date[1], &m->date[3], &m->date[4], &m->date[5], &m->date[6]);
        m->read = atoi(read);
        (*messages)[(*countmessages)++] = m;
    }
    free(line);
    if (f != NULL)
    {
        fclose(f);
    }
    return 1;
}

int saveSentSMS(const char *messageBody, const char *dest, const char *destName)
{
    FILE *f = fopen("sent.txt", "a");
    fprintf(f, "%s\t%s\t%s\n", dest, destName, messageBody);
    fclose(f);
    return 1;
}

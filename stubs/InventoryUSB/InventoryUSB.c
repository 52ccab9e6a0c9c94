/*
 * Stand-in for InventoryUSB.dll, the printer vendor's native USB access layer (a device layer no
 * registry serves). A "device" is a text file at devicePath holding what a printer would answer,
 * in sections:
 *   [DEVICEID]        its IEEE 1284 device ID (MFG:...;MDL:...;SN:...;FWVER:...;)
 *   [QUEUE]           its queue name
 *   [INFO PAGECOUNT]  its answer to @PJL INFO PAGECOUNT (the count on the last line)
 *   [INFO CONFIG]     its answer to @PJL INFO CONFIG
 *   [SUPPLIES]        a line a supply: Type;ColorType;ModelName;PartNumber;SerialNumber;MaxCapacity;StatusPercent
 * Strings handed back are malloc'd, which the .NET marshaller frees.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <time.h>

static char last_exception[512];

static char *read_device(const char *path)
{
    FILE *f = path ? fopen(path, "rb") : NULL;
    if (!f) {
        snprintf(last_exception, sizeof last_exception, "Device not found: %s", path ? path : "(null)");
        return NULL;
    }
    fseek(f, 0, SEEK_END);
    long size = ftell(f);
    rewind(f);
    char *text = malloc(size + 1);
    text[fread(text, 1, size, f)] = '\0';
    fclose(f);
    return text;
}

/* the text of a section, without its trailing line ends; NULL when the device has none */
static char *section(const char *device, const char *name)
{
    char header[64];
    snprintf(header, sizeof header, "[%s]", name);
    const char *p = device;
    while ((p = strstr(p, header)) && p != device && p[-1] != '\n')
        p++;
    if (!p)
        return NULL;
    p += strlen(header);
    p += strspn(p, "\r\n");
    const char *end = p;
    while (*end && !(*end == '[' && (end == device || end[-1] == '\n')))
        end++;
    while (end > p && (end[-1] == '\n' || end[-1] == '\r'))
        end--;
    char *text = malloc(end - p + 1);
    memcpy(text, p, end - p);
    text[end - p] = '\0';
    return text;
}

/* a field of the device ID, looked up by its short or long key */
static char *device_id_field(const char *device, const char *key, const char *long_key)
{
    char *id = section(device, "DEVICEID");
    char *value = NULL;
    for (char *field = id ? strtok(id, ";\r\n") : NULL; field && !value; field = strtok(NULL, ";\r\n")) {
        char *colon = strchr(field, ':');
        if (!colon)
            continue;
        *colon = '\0';
        while (*field == ' ')
            field++;
        if (!strcmp(field, key) || !strcmp(field, long_key))
            value = strdup(colon + 1);
    }
    free(id);
    return value;
}

static int answer(const char *devicePath, char **output, char *(*get)(const char *, const char *, const char *),
                  const char *a, const char *b)
{
    char *device = read_device(devicePath);
    char *value = device ? get(device, a, b) : NULL;
    free(device);
    if (!value)
        return 0;
    free(*output);
    *output = value;
    return 1;
}

static char *section_of(const char *device, const char *name, const char *unused)
{
    (void)unused;
    return section(device, name);
}

static char *first_line_of(const char *device, const char *name, const char *unused)
{
    char *text = section_of(device, name, unused);
    if (text)
        text[strcspn(text, "\r\n")] = '\0';
    return text;
}

int NDDUSB_GetManufacturer(const char *devicePath, char **output) { return answer(devicePath, output, device_id_field, "MFG", "MANUFACTURER"); }
int NDDUSB_GetModel(const char *devicePath, char **output) { return answer(devicePath, output, device_id_field, "MDL", "MODEL"); }
int NDDUSB_GetQueueName(const char *devicePath, char **output) { return answer(devicePath, output, first_line_of, "QUEUE", NULL); }
int NDDUSB_InfoPageCount(const char *devicePath, char **output) { return answer(devicePath, output, section_of, "INFO PAGECOUNT", NULL); }
int NDDUSB_InfoConfig(const char *devicePath, char **output) { return answer(devicePath, output, section_of, "INFO CONFIG", NULL); }

typedef struct { char *text; size_t length; } buffer;

static void append(buffer *b, const char *s)
{
    size_t n = strlen(s);
    b->text = realloc(b->text, b->length + n + 1);
    memcpy(b->text + b->length, s, n + 1);
    b->length += n;
}

static void append_string(buffer *b, const char *name, const char *value)
{
    char escaped[8];
    append(b, "\"");
    append(b, name);
    append(b, "\":");
    if (!value) {
        append(b, "null,");
        return;
    }
    append(b, "\"");
    for (const unsigned char *c = (const unsigned char *)value; *c; c++) {
        if (*c == '"' || *c == '\\')
            snprintf(escaped, sizeof escaped, "\\%c", *c);
        else if (*c < 0x20)
            snprintf(escaped, sizeof escaped, "\\u%04x", *c);
        else
            snprintf(escaped, sizeof escaped, "%c", *c);
        append(b, escaped);
    }
    append(b, "\",");
}

static void append_bool(buffer *b, const char *name, int value)
{
    append(b, "\"");
    append(b, name);
    append(b, value ? "\":true," : "\":false,");
}

static void close_object(buffer *b, char bracket)
{
    if (b->text[b->length - 1] == ',')
        b->text[--b->length] = '\0';
    char close[2] = { bracket, '\0' };
    append(b, close);
}

/* the last non-empty line of the PJL answer: PAGECOUNT=N or N */
static char *page_count(const char *device)
{
    char *answer_text = section(device, "INFO PAGECOUNT");
    if (!answer_text)
        return NULL;
    char *line = strrchr(answer_text, '\n');
    line = line ? line + 1 : answer_text;
    char *equals = strchr(line, '=');
    char *count = strdup(equals ? equals + 1 : line);
    count[strcspn(count, "\r")] = '\0';
    free(answer_text);
    return count;
}

char *NDDUSB_GetPrivateInformationJson(const char *manufacturerName, const char *modelName, const char *devicePath)
{
    char *device = read_device(devicePath);
    if (!device)
        return strdup("null");

    char now[32];
    time_t t = time(NULL);
    strftime(now, sizeof now, "%Y-%m-%dT%H:%M:%S", localtime(&t));
    char *serial = device_id_field(device, "SN", "SERIALNUMBER");
    char *firmware = device_id_field(device, "FWVER", "FIRMWARE");
    char *queue = first_line_of(device, "QUEUE", NULL);
    char *config = section(device, "INFO CONFIG");
    char *count = page_count(device);
    char *supplies = section(device, "SUPPLIES");
    int color = 0;

    buffer json = { NULL, 0 };
    append(&json, "{\"Supplies\":[");
    for (char *line = supplies ? strtok(supplies, "\r\n") : NULL; line; line = strtok(NULL, "\r\n")) {
        const char *names[] = { "Type", "ColorType", "ModelName", "PartNumber", "SerialNumber", "MaxCapacity", "StatusPercent" };
        append(&json, "{");
        append_string(&json, "DateTimeRead", now);
        for (int i = 0; i < 7; i++) {
            char *end = strchr(line, ';');
            if (end)
                *end = '\0';
            append_string(&json, names[i], line);
            if (i == 1 && strcasecmp(line, "Black") && *line)
                color = 1;
            line = end ? end + 1 : line + strlen(line);
        }
        close_object(&json, '}');
        append(&json, ",");
    }
    close_object(&json, ']');
    append(&json, ",\"Counters\":[");
    if (count) {
        append(&json, "{");
        append_string(&json, "DateTimeRead", now);
        append_string(&json, "Type", "Total");
        append_string(&json, "Number", count);
        close_object(&json, '}');
    }
    append(&json, "],");
    append_bool(&json, "IsColor", color);
    append_bool(&json, "IsDuplex", config && strstr(config, "DUPLEX") != NULL);
    append_string(&json, "Firmware", firmware);
    append_string(&json, "Manufacturer", manufacturerName);
    append_string(&json, "Model", modelName);
    append_string(&json, "PortName", devicePath);
    append_string(&json, "QueueName", queue);
    append_string(&json, "SerialNumber", serial);
    close_object(&json, '}');

    free(device); free(serial); free(firmware); free(queue); free(config); free(count); free(supplies);
    return json.text;
}

int NDDUSB_FreePrinterData(void *safeUsbPrinterDataNative)
{
    free(safeUsbPrinterDataNative);
    return 1;
}

char *NDDUSB_LastException(void)
{
    return strdup(last_exception);
}

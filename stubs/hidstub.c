/*
 * A plain stand-in for Windows' HID stack and its devices (the README says what it does), so that
 * HidNet runs on Linux: the entry points that Native declares, which HidNet.dll.config maps here.
 * A signature leaves out the trailing parameters that the stand-in does not use.
 */
#include <dirent.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef uint32_t DWORD;
typedef unsigned char BOOLEAN;

typedef struct { uintptr_t internal, internalhigh; DWORD offset, offsethigh; void *event; } overlapped;
typedef struct { unsigned ids[5]; char strings[3][128]; } device;
typedef struct { int count; struct dirent **names; } devset;

/* An open device file with its line, or an event, which is also the handle of its wait. */
typedef struct handle {
	struct handle *next;
	char path[1024];
	device dev;
	overlapped *ovlp;
	void *buffer;
	DWORD length;
	void (*callback)(void *, BOOLEAN);
	void *context;
} handle;

static handle *files;

static int visible(const struct dirent *entry) {
	return entry->d_name[0] != '.';
}

static void widen(uint16_t *to, const char *from, size_t chars) {
	size_t index = 0;
	for(; index + 1 < chars && from[index]; index++) {
		to[index] = (uint8_t)from[index];
	}
	to[index] = 0;
}

static BOOLEAN getstring(handle *file, int which, uint16_t *buffer, DWORD length) {
	if(!file) {
		return 0;
	}
	widen(buffer, file->dev.strings[which], length / 2);
	return 1;
}

/* Opens a device file that exists and holds at least the ids and report lengths. */
void *CreateFileW(const uint16_t *name) {
	handle *file = calloc(1, sizeof *file);
	device *dev = &file->dev;
	for(size_t index = 0; index + 1 < sizeof file->path && name[index]; index++) {
		file->path[index] = (char)name[index];
	}
	FILE *stream = fopen(file->path, "r");
	int count = stream ? fscanf(stream, "%x %x %x %u %u %127[^|]|%127[^|]|%127[^\n]", &dev->ids[0], &dev->ids[1], &dev->ids[2], &dev->ids[3], &dev->ids[4], dev->strings[0], dev->strings[1], dev->strings[2]) : 0;
	if(stream) {
		fclose(stream);
	}
	if(count < 5) {
		free(file);
		return (void *)-1;
	}
	file->next = files;
	files = file;
	return file;
}

int CloseHandle(handle *object) {
	for(handle **link = &files; *link; link = &(*link)->next) {
		if(*link == object) {
			*link = object->next;
			break;
		}
	}
	free(object);
	return 1;
}

int ReadFile(handle *file, void *buffer, DWORD count, DWORD *read, overlapped *ovlp) {
	ovlp->internal = 0x103;
	file->ovlp = ovlp;
	file->buffer = buffer;
	file->length = count;
	return 0;
}

/* Completes each pending read on the device; the reader's wait is called back at once. */
int WriteFile(handle *file, const void *buffer, DWORD count, DWORD *written) {
	if(count == 0) {
		return 0;
	}
	for(handle *reader = files, *next; reader; reader = next) {
		next = reader->next;
		overlapped *pending = reader->ovlp;
		if(pending && strcmp(reader->path, file->path) == 0) {
			handle *event = pending->event;
			reader->ovlp = NULL;
			pending->internalhigh = count < reader->length ? count : reader->length;
			pending->internal = 0;
			memcpy(reader->buffer, buffer, pending->internalhigh);
			if(event->callback) {
				event->callback(event->context, 0);
			}
		}
	}
	*written = count;
	return 1;
}

int GetOverlappedResult(handle *file, overlapped *ovlp, DWORD *count) {
	*count = (DWORD)ovlp->internalhigh;
	return ovlp->internal == 0;
}

void *CreateEventW(void) {
	return calloc(1, sizeof(handle));
}

int RegisterWaitForSingleObject(void **wait, handle *event, void (*callback)(void *, BOOLEAN), void *context) {
	event->callback = callback;
	event->context = context;
	*wait = event;
	return 1;
}

int UnregisterWait(handle *event) {
	event->callback = NULL;
	return 1;
}

void *RegisterDeviceNotificationW(void) {
	static int token;
	return &token;
}

int UnregisterDeviceNotification(void) {
	return 1;
}

void HidD_GetHidGuid(void *guid) {
	memset(guid, 0, 16);
}

BOOLEAN HidD_GetAttributes(handle *file, uint16_t *attributes) {
	if(!file) {
		return 0;
	}
	attributes[2] = file->dev.ids[0];
	attributes[3] = file->dev.ids[1];
	attributes[4] = file->dev.ids[2];
	return 1;
}

BOOLEAN HidD_GetManufacturerString(handle *file, uint16_t *buffer, DWORD length) {
	return getstring(file, 0, buffer, length);
}

BOOLEAN HidD_GetProductString(handle *file, uint16_t *buffer, DWORD length) {
	return getstring(file, 1, buffer, length);
}

BOOLEAN HidD_GetSerialNumberString(handle *file, uint16_t *buffer, DWORD length) {
	return getstring(file, 2, buffer, length);
}

/* The preparsed data is the handle's own copy of the line. */
BOOLEAN HidD_GetPreparsedData(handle *file, device **preparsed) {
	if(!file) {
		return 0;
	}
	*preparsed = &file->dev;
	return 1;
}

BOOLEAN HidD_FreePreparsedData(void) {
	return 1;
}

int HidP_GetCaps(device *preparsed, uint16_t *caps) {
	memset(caps, 0, 64);
	caps[2] = preparsed->ids[3];
	caps[3] = preparsed->ids[4];
	return 0x110000;
}

void *SetupDiGetClassDevsW(void) {
	devset *set = calloc(1, sizeof *set);
	const char *folder = getenv("HIDNET_DEVICES");
	set->count = folder ? scandir(folder, &set->names, visible, alphasort) : 0;
	return set;
}

/* Keeps the index of the device file in the interface data's Reserved, at offset 24. */
int SetupDiEnumDeviceInterfaces(devset *set, void *info, void *guid, DWORD index, uint8_t *data) {
	*(uintptr_t *)(data + 24) = index;
	return (int)index < set->count;
}

int SetupDiGetDeviceInterfaceDetailW(devset *set, uint8_t *data, uint8_t *detail, DWORD size, DWORD *required) {
	char path[1024];
	DWORD needed = 4 + 2 * (snprintf(path, sizeof path, "%s/%s", getenv("HIDNET_DEVICES"), set->names[*(uintptr_t *)(data + 24)]->d_name) + 1);
	if(required) {
		*required = needed;
	}
	if(!detail || size < needed) {
		return 0;
	}
	widen((uint16_t *)(detail + 4), path, sizeof path);
	return 1;
}

int SetupDiDestroyDeviceInfoList(devset *set) {
	while(set->count > 0) {
		free(set->names[--set->count]);
	}
	free(set->names);
	free(set);
	return 1;
}

/* Stand-in for the Windows API (kernel32, setupapi, cfgmgr32) that UsbEject.Native declares,
 * built off Windows only (see README.md). It works on the stand-in machine in the working
 * directory: attached-disks.txt lists the USB disks ("drive<TAB>PNP id<TAB>model[<TAB>busy]",
 * the line's position is the disk's number) and X:.raw is the raw volume \\.\X:.
 * Each disk n is a small device tree under the root (devinst 1): its USB device (4n, the only
 * node that reports Removable), the disk (4n+1, disk interface) and its volume (4n+2, volume
 * interface). Errors are Windows codes left in errno. */
#include <ctype.h>
#include <errno.h>
#include <fcntl.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <unistd.h>

typedef uint16_t WCHAR;
typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; } GUID;
typedef struct { uint32_t cbSize; GUID ClassGuid; uint32_t DevInst; uintptr_t Reserved; } SP_DEVINFO_DATA;
typedef struct { uint32_t cbSize; GUID InterfaceClassGuid; uint32_t Flags; uintptr_t Reserved; } SP_DEVICE_INTERFACE_DATA;

#define ERROR_FILE_NOT_FOUND 2
#define ERROR_INVALID_HANDLE 6
#define ERROR_INVALID_DATA 13
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_INVALID_NAME 123
#define ERROR_NO_MORE_ITEMS 259
#define ERROR_INVALID_USER_BUFFER 1784
#define ERROR_NO_SUCH_DEVINST 0xE000020B
#define CR_SUCCESS 0
#define CR_INVALID_DEVNODE 0x05
#define CR_NO_SUCH_DEVNODE 0x0D
#define CR_REMOVE_VETOED 0x17
#define CR_BUFFER_SMALL 0x1A
#define PNP_VetoOutstandingOpen 6
#define MAX_DISKS 26
#define MAX_SETS 16

static const GUID DiskInterface = {0x53f56307, 0xb6bf, 0x11d0, {0x94, 0xf2, 0x00, 0xa0, 0xc9, 0x1e, 0xfb, 0x8b}};
static const GUID VolumeInterface = {0x53f5630d, 0xb6bf, 0x11d0, {0x94, 0xf2, 0x00, 0xa0, 0xc9, 0x1e, 0xfb, 0x8b}};

typedef struct { char drive[8]; char pnp[256]; char model[128]; int busy; } Disk;

/* ---- the table ---- */

static char Lines[MAX_DISKS][512];

static int ReadTable(Disk *disks)
{
	FILE *f = fopen("attached-disks.txt", "r");
	int n = 0;
	if (!f)
		return 0;
	while (n < MAX_DISKS && fgets(Lines[n], sizeof Lines[n], f)) {
		char copy[512], *field[4] = {0}, *save = NULL;
		int k = 0;
		strcpy(copy, Lines[n]);
		copy[strcspn(copy, "\r\n")] = 0;
		for (char *t = strtok_r(copy, "\t", &save); t && k < 4; t = strtok_r(NULL, "\t", &save))
			field[k++] = t;
		if (k < 3)
			continue;
		memset(&disks[n], 0, sizeof disks[n]);
		snprintf(disks[n].drive, sizeof disks[n].drive, "%s", field[0]);
		snprintf(disks[n].pnp, sizeof disks[n].pnp, "%s", field[1]);
		snprintf(disks[n].model, sizeof disks[n].model, "%s", field[2]);
		disks[n].busy = field[3] && strcmp(field[3], "busy") == 0;
		n++;
	}
	fclose(f);
	return n;
}

static void RemoveLine(int count, int index)
{
	FILE *f = fopen("attached-disks.txt.new", "w");
	if (!f)
		return;
	for (int i = 0; i < count; i++)
		if (i != index)
			fputs(Lines[i], f);
	fclose(f);
	rename("attached-disks.txt.new", "attached-disks.txt");
}

static void ToWide(const char *s, WCHAR *w)
{
	while ((*w++ = (unsigned char)*s++))
		;
}

static void FromWide(const WCHAR *w, char *s, size_t size)
{
	size_t i = 0;
	for (; w && w[i] && i + 1 < size; i++)
		s[i] = (char)w[i];
	s[i] = 0;
}

/* The last part of the PNP id, such as 3E1900061AA4&0. */
static const char *Serial(const Disk *d)
{
	const char *s = strrchr(d->pnp, '\\');
	return s ? s + 1 : d->pnp;
}

static void Lower(char *s)
{
	for (; *s; s++)
		*s = (char)tolower((unsigned char)*s);
}

/* ---- the device tree ---- */

static void InstanceId(const Disk *d, int node, char *out, size_t size)
{
	if (node == 0)
		snprintf(out, size, "USB\\VID_0000&PID_0000\\%s", Serial(d));
	else if (node == 1)
		snprintf(out, size, "%s", d->pnp);
	else
		snprintf(out, size, "STORAGE\\REMOVABLEMEDIA\\%s&RM", Serial(d));
}

static void InterfacePath(const Disk *d, int node, char *out, size_t size)
{
	char id[300];
	if (node == 1) {
		snprintf(id, sizeof id, "%s", d->pnp);
		for (char *p = id; *p; p++)
			if (*p == '\\')
				*p = '#';
		snprintf(out, size, "\\\\?\\%s#{53f56307-b6bf-11d0-94f2-00a0c91efb8b}", id);
	} else
		snprintf(out, size, "\\\\?\\storage#removablemedia#%s&rm#{53f5630d-b6bf-11d0-94f2-00a0c91efb8b}", Serial(d));
	Lower(out);
}

static void VolumeName(const Disk *d, char *out, size_t size)
{
	uint32_t hash = 2166136261u;
	for (const char *p = d->pnp; *p; p++)
		hash = (hash ^ (unsigned char)toupper((unsigned char)*p)) * 16777619u;
	snprintf(out, size, "\\\\?\\Volume{%08x-0000-0000-0000-00000000%04x}\\", hash, hash & 0xffff);
}

/* Finds the disk of a device instance handle; node 0 USB device, 1 disk, 2 volume. */
static int FindNode(uint32_t devinst, Disk *disks, int *node)
{
	int count = ReadTable(disks);
	int index = (int)(devinst / 4) - 1;
	*node = (int)(devinst % 4);
	if (index < 0 || index >= count || *node > 2)
		return -1;
	return index;
}

static int FillDevInfo(SP_DEVINFO_DATA *data, uint32_t devinst)
{
	if (!data)
		return 1;
	if (data->cbSize != sizeof(SP_DEVINFO_DATA)) {
		errno = ERROR_INVALID_USER_BUFFER;
		return 0;
	}
	memset(&data->ClassGuid, 0, sizeof data->ClassGuid);
	data->DevInst = devinst;
	return 1;
}

/* ---- kernel32 ---- */

static uint32_t ErrorMode;

uint32_t SetErrorMode(uint32_t mode)
{
	uint32_t previous = ErrorMode;
	ErrorMode = mode;
	return previous;
}

intptr_t CreateFileW(const WCHAR *name, uint32_t access, uint32_t share, void *security, uint32_t disposition, uint32_t flags, void *template_file)
{
	char path[512], raw[16];
	int fd;
	FromWide(name, path, sizeof path);
	if (strncmp(path, "\\\\.\\", 4) != 0 || strlen(path) != 6 || path[5] != ':') {
		errno = ERROR_FILE_NOT_FOUND;
		return -1;
	}
	snprintf(raw, sizeof raw, "%c:.raw", path[4]);
	fd = open(raw, O_RDONLY);
	if (fd < 0) {
		errno = ERROR_FILE_NOT_FOUND;
		return -1;
	}
	return fd;
}

uint32_t SetFilePointer(intptr_t file, int32_t low, int32_t *high, uint32_t method)
{
	int64_t distance = high ? (((int64_t)*high) << 32) | (uint32_t)low : low;
	off_t result = lseek((int)file, distance, method == 0 ? SEEK_SET : method == 1 ? SEEK_CUR : SEEK_END);
	if (result < 0) {
		errno = ERROR_INVALID_HANDLE;
		return 0xFFFFFFFFu;
	}
	if (high)
		*high = (int32_t)(result >> 32);
	return (uint32_t)result;
}

int ReadFile(intptr_t file, void *buffer, uint32_t count, uint32_t *read_count, void *overlapped)
{
	ssize_t n = read((int)file, buffer, count);
	if (n < 0) {
		errno = ERROR_INVALID_HANDLE;
		return 0;
	}
	if (read_count)
		*read_count = (uint32_t)n;
	return 1;
}

int CloseHandle(intptr_t handle)
{
	if (close((int)handle) != 0) {
		errno = ERROR_INVALID_HANDLE;
		return 0;
	}
	return 1;
}

/* "E:\" or a volume interface path with a trailing backslash gives the disk's volume name. */
int GetVolumeNameForVolumeMountPointW(const WCHAR *mount_point, WCHAR *volume_name, uint32_t length)
{
	Disk disks[MAX_DISKS];
	char mount[512], candidate[512], name[64];
	int count = ReadTable(disks);
	FromWide(mount_point, mount, sizeof mount);
	for (int i = 0; i < count; i++) {
		snprintf(candidate, sizeof candidate, "%.7s\\", disks[i].drive);
		int match = strcasecmp(candidate, mount) == 0;
		InterfacePath(&disks[i], 2, candidate, sizeof candidate);
		strcat(candidate, "\\");
		if (match || strcasecmp(candidate, mount) == 0) {
			VolumeName(&disks[i], name, sizeof name);
			if (length < strlen(name) + 1) {
				errno = ERROR_INSUFFICIENT_BUFFER;
				return 0;
			}
			ToWide(name, volume_name);
			return 1;
		}
	}
	errno = ERROR_INVALID_NAME;
	return 0;
}

/* ---- setupapi ---- */

/* An information set holds the class it was made for and the disks present at that moment. */
static struct { int used; int volumes; int count; char pnp[MAX_DISKS][256]; } Sets[MAX_SETS];

intptr_t SetupDiGetClassDevs(const GUID *class_guid, int32_t enumerator, void *parent, int32_t flags)
{
	Disk disks[MAX_DISKS];
	for (int s = 0; s < MAX_SETS; s++) {
		if (Sets[s].used)
			continue;
		Sets[s].used = 1;
		Sets[s].volumes = memcmp(class_guid, &VolumeInterface, sizeof(GUID)) == 0;
		Sets[s].count = memcmp(class_guid, &DiskInterface, sizeof(GUID)) == 0 || Sets[s].volumes ? ReadTable(disks) : 0;
		for (int i = 0; i < Sets[s].count; i++)
			strcpy(Sets[s].pnp[i], disks[i].pnp);
		return s + 16;
	}
	errno = ERROR_INVALID_HANDLE;
	return -1;
}

static int SetIndex(intptr_t set)
{
	int s = (int)set - 16;
	if (s < 0 || s >= MAX_SETS || !Sets[s].used) {
		errno = ERROR_INVALID_HANDLE;
		return -1;
	}
	return s;
}

int SetupDiDestroyDeviceInfoList(intptr_t set)
{
	int s = SetIndex(set);
	if (s < 0)
		return 0;
	Sets[s].used = 0;
	return 1;
}

int SetupDiEnumDeviceInterfaces(intptr_t set, void *devinfo, const GUID *interface_guid, uint32_t index, SP_DEVICE_INTERFACE_DATA *data)
{
	int s = SetIndex(set);
	if (s < 0)
		return 0;
	if (data->cbSize != sizeof(SP_DEVICE_INTERFACE_DATA)) {
		errno = ERROR_INVALID_USER_BUFFER;
		return 0;
	}
	if (index >= (uint32_t)Sets[s].count) {
		errno = ERROR_NO_MORE_ITEMS;
		return 0;
	}
	data->InterfaceClassGuid = *interface_guid;
	data->Flags = 1; /* SPINT_ACTIVE */
	data->Reserved = index + 1;
	return 1;
}

int SetupDiGetDeviceInterfaceDetailW(intptr_t set, SP_DEVICE_INTERFACE_DATA *data, void *detail, uint32_t size, uint32_t *required, SP_DEVINFO_DATA *devinfo)
{
	Disk disks[MAX_DISKS];
	char path[512];
	int s = SetIndex(set), count, index = -1;
	uint32_t needed;
	if (s < 0)
		return 0;
	count = ReadTable(disks);
	for (int i = 0; data->Reserved >= 1 && data->Reserved <= (uintptr_t)Sets[s].count && i < count; i++)
		if (strcmp(disks[i].pnp, Sets[s].pnp[data->Reserved - 1]) == 0)
			index = i;
	if (index < 0) {
		errno = ERROR_NO_SUCH_DEVINST;
		return 0;
	}
	InterfacePath(&disks[index], Sets[s].volumes ? 2 : 1, path, sizeof path);
	needed = 4 + 2 * (uint32_t)(strlen(path) + 1);
	if (required)
		*required = needed;
	if (!FillDevInfo(devinfo, 4 * (index + 1) + (Sets[s].volumes ? 2 : 1)))
		return 0;
	if (!detail || size < needed) {
		errno = (!detail && size) ? ERROR_INVALID_USER_BUFFER : ERROR_INSUFFICIENT_BUFFER;
		return 0;
	}
	if (*(uint32_t *)detail != (sizeof(void *) == 8 ? 8u : 6u)) {
		errno = ERROR_INVALID_USER_BUFFER;
		return 0;
	}
	ToWide(path, (WCHAR *)((char *)detail + 4));
	return 1;
}

int SetupDiOpenDeviceInfoW(intptr_t set, const WCHAR *instance_id, void *parent, int32_t flags, SP_DEVINFO_DATA *data)
{
	Disk disks[MAX_DISKS];
	char wanted[300], id[300];
	int count;
	if (SetIndex(set) < 0)
		return 0;
	FromWide(instance_id, wanted, sizeof wanted);
	count = ReadTable(disks);
	for (int i = 0; i < count; i++)
		for (int node = 0; node < 3; node++) {
			InstanceId(&disks[i], node, id, sizeof id);
			if (strcasecmp(id, wanted) == 0)
				return FillDevInfo(data, 4 * (i + 1) + node);
		}
	if (strcasecmp(wanted, "HTREE\\ROOT\\0") == 0)
		return FillDevInfo(data, 1);
	errno = ERROR_NO_SUCH_DEVINST;
	return 0;
}

int SetupDiGetDeviceRegistryPropertyW(intptr_t set, SP_DEVINFO_DATA *data, uint32_t property, uint32_t *type, uint8_t *buffer, uint32_t size, uint32_t *required)
{
	static const char *Classes[] = {"USB", "DiskDrive", "Volume"};
	static const char *ClassGuids[] = {"{36fc9e60-c465-11cf-8056-444553540000}", "{4d36e967-e325-11ce-bfc1-08002be10318}", "{71a27cdd-812a-11d0-bec7-00a0c91efb8b}"};
	static const char *Descriptions[] = {"USB Mass Storage Device", "Disk drive", "Generic volume"};
	Disk disks[MAX_DISKS];
	const char *text = NULL;
	int node, index;
	if (SetIndex(set) < 0)
		return 0;
	if (!data || data->cbSize != sizeof(SP_DEVINFO_DATA)) {
		errno = ERROR_INVALID_USER_BUFFER;
		return 0;
	}
	index = FindNode(data->DevInst, disks, &node);
	if (index < 0) {
		errno = data->DevInst == 1 ? ERROR_INVALID_DATA : ERROR_NO_SUCH_DEVINST;
		return 0;
	}
	if (property == 0x0F) { /* SPDRP_CAPABILITIES: the USB device alone is removable */
		if (type)
			*type = 4;
		if (required)
			*required = 4;
		if (size < 4) {
			errno = ERROR_INSUFFICIENT_BUFFER;
			return 0;
		}
		*(uint32_t *)buffer = node == 0 ? 0x4 : 0;
		return 1;
	}
	if (property == 0x00)
		text = Descriptions[node];
	else if (property == 0x07)
		text = Classes[node];
	else if (property == 0x08)
		text = ClassGuids[node];
	else if (property == 0x0C && node == 1)
		text = disks[index].model;
	if (!text) {
		errno = ERROR_INVALID_DATA;
		return 0;
	}
	if (type)
		*type = 1;
	if (required)
		*required = 2 * (uint32_t)(strlen(text) + 1);
	if (size < 2 * (strlen(text) + 1)) {
		errno = ERROR_INSUFFICIENT_BUFFER;
		return 0;
	}
	ToWide(text, (WCHAR *)buffer);
	return 1;
}

/* ---- cfgmgr32 ---- */

int CM_Get_Parent(uint32_t *parent, uint32_t devinst, uint32_t flags)
{
	Disk disks[MAX_DISKS];
	int node;
	if (devinst == 1)
		return CR_NO_SUCH_DEVNODE;
	if (FindNode(devinst, disks, &node) < 0)
		return CR_INVALID_DEVNODE;
	*parent = node == 0 ? 1 : devinst - 1;
	return CR_SUCCESS;
}

int CM_Get_Device_IDW(uint32_t devinst, WCHAR *buffer, uint32_t length, uint32_t flags)
{
	Disk disks[MAX_DISKS];
	char id[300] = "HTREE\\ROOT\\0";
	int node, index = FindNode(devinst, disks, &node);
	if (index >= 0)
		InstanceId(&disks[index], node, id, sizeof id);
	else if (devinst != 1)
		return CR_INVALID_DEVNODE;
	if (length < strlen(id) + 1)
		return CR_BUFFER_SMALL;
	ToWide(id, buffer);
	return CR_SUCCESS;
}

/* Ejecting any node of a disk removes the disk's line, unless the line says busy. */
int CM_Request_Device_EjectW(uint32_t devinst, int32_t *veto_type, WCHAR *veto_name, uint32_t name_length, uint32_t flags)
{
	Disk disks[MAX_DISKS];
	char id[300];
	int node, index = FindNode(devinst, disks, &node);
	if (index < 0)
		return CR_INVALID_DEVNODE;
	if (disks[index].busy) {
		InstanceId(&disks[index], 2, id, sizeof id);
		if (veto_type)
			*veto_type = PNP_VetoOutstandingOpen;
		if (veto_name && name_length > strlen(id))
			ToWide(id, veto_name);
		return CR_REMOVE_VETOED;
	}
	if (veto_type)
		*veto_type = 0;
	RemoveLine(ReadTable(disks), index);
	return CR_SUCCESS;
}

/*
 * Stand-in for kernel32.dll and ntdll.dll, and for the SCSI disk behind them, on Linux.
 * It exports only the entry points that EvveVex.Executive.Base declares (the Win32 class and
 * NonCachingDateTime); EvveVex.Executive.Base.dll.config maps both DLL names here for Mono.
 *
 * - The NT object namespace is the folder named by the EVVEVEX_WIN32_ROOT environment variable:
 *   folders are object directories, symlinks are symbolic links (a target under the root names
 *   the object at that path; a target starting with '\' is taken as an NT path), other files
 *   are devices, or type objects in \ObjectTypes. Names are matched ignoring case.
 * - A device file is a stand-in disk: the file holds its data (sparse), and "<name>.inquiry"
 *   beside it its identity, one "key=value" a line: vendor, product, revision, serial, host,
 *   token, id=<type> <association> <hex bytes> (one line per designator) and busy=<n> [status]
 *   (the first n commands on each handle answer BUSY, or the status given in decimal). Hidden
 *   files and *.inquiry are not objects.
 * - CreateFile takes "\\.\X" or "\\?\X" as \GLOBAL??\X, and any other name as a Linux path.
 * - Named file mappings live in /dev/shm as "evvevex.<name>" (a file, or a symlink to the
 *   mapped file), so another process opening the same name maps the same bytes. The name goes
 *   when the handle that created it is closed.
 * - Mono releases a SafeFileHandle through its own handle table and never calls CloseHandle
 *   here, so device and object handles keep no descriptor open, only a small block.
 */
#define _GNU_SOURCE
#include <dirent.h>
#include <errno.h>
#include <fcntl.h>
#include <limits.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/mman.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

#define EXPORT __attribute__((visibility("default")))

/* Win32 error codes and NT status values used here. */
#define ERROR_INVALID_FUNCTION 1
#define ERROR_FILE_NOT_FOUND 2
#define ERROR_PATH_NOT_FOUND 3
#define ERROR_ACCESS_DENIED 5
#define ERROR_INVALID_HANDLE 6
#define ERROR_NOT_ENOUGH_MEMORY 8
#define ERROR_FILE_EXISTS 80
#define ERROR_INVALID_PARAMETER 87
#define ERROR_ALREADY_EXISTS 183
#define ERROR_INVALID_ADDRESS 487
#define ERROR_FILE_INVALID 1006
#define ERROR_MAPPED_ALIGNMENT 1132
#define STATUS_NO_MORE_ENTRIES 0x8000001A
#define STATUS_INVALID_HANDLE 0xC0000008
#define STATUS_BUFFER_TOO_SMALL 0xC0000023
#define STATUS_OBJECT_TYPE_MISMATCH 0xC0000024
#define STATUS_OBJECT_NAME_INVALID 0xC0000033
#define STATUS_OBJECT_NAME_NOT_FOUND 0xC0000034
#define STATUS_OBJECT_PATH_NOT_FOUND 0xC000003A

#define IOCTL_SCSI_PASS_THROUGH 0x4D004
#define SHM_DIR "/dev/shm/evvevex."
#define MAGIC 0x57696e33

typedef struct { uint16_t Length, MaximumLength; uint16_t *Buffer; } UNICODE_STRING;
typedef struct { uint32_t Length; void *RootDirectory; UNICODE_STRING *ObjectName; uint32_t Attributes; void *SecurityDescriptor, *SecurityQualityOfService; } OBJECT_ATTRIBUTES;
typedef struct { UNICODE_STRING Name, TypeName; } OBJECT_DIRECTORY_INFORMATION;
typedef struct {
	uint16_t Length; uint8_t ScsiStatus, PathId, TargetId, Lun, CdbLength, SenseInfoLength, DataIn;
	uint32_t DataTransferLength, TimeOutValue; uintptr_t DataBufferOffset; uint32_t SenseInfoOffset; uint8_t Cdb[16];
} SCSI_PASS_THROUGH;
typedef struct { uint16_t wYear, wMonth, wDayOfWeek, wDay, wHour, wMinute, wSecond, wMilliseconds; } SYSTEMTIME;
typedef struct {
	uint16_t wProcessorArchitecture, wReserved; uint32_t dwPageSize; void *lpMinimumApplicationAddress, *lpMaximumApplicationAddress;
	uintptr_t dwActiveProcessorMask; uint32_t dwNumberOfProcessors, dwProcessorType, dwAllocationGranularity; uint16_t wProcessorLevel, wProcessorRevision;
} SYSTEM_INFO;
typedef struct { void *BaseAddress, *AllocationBase; uint32_t AllocationProtect; size_t RegionSize; uint32_t State, Protect, Type; } MEMORY_BASIC_INFORMATION;

enum kind { DEVICE = 1, DIRECTORY, LINK, MAPPING };
struct handle { uint32_t magic; enum kind kind; int fd, commands, types; uint64_t size; char *name; char path[]; };
struct view { char *addr; size_t len; uint32_t protect; struct view *next; };

static __thread uint32_t last_error;
static struct view *views;
static pthread_mutex_t views_lock = PTHREAD_MUTEX_INITIALIZER;

/* Mono reads errno for SetLastError=true imports; GetLastError reads the same code. */
static void set_error(uint32_t e) { last_error = e; errno = (int)e; }

static uint32_t win_error(int e)
{
	switch (e) {
	case ENOENT: return ERROR_FILE_NOT_FOUND;
	case ENOTDIR: return ERROR_PATH_NOT_FOUND;
	case EACCES: case EPERM: case EROFS: return ERROR_ACCESS_DENIED;
	case EEXIST: return ERROR_FILE_EXISTS;
	case EBADF: return ERROR_INVALID_HANDLE;
	case ENOMEM: return ERROR_NOT_ENOUGH_MEMORY;
	default: return ERROR_INVALID_PARAMETER;
	}
}

static struct handle *new_handle(enum kind kind, const char *path, int fd)
{
	struct handle *h = calloc(1, sizeof *h + strlen(path) + 1);
	h->magic = MAGIC; h->kind = kind; h->fd = fd;
	strcpy(h->path, path);
	return h;
}

static struct handle *get_handle(void *p, enum kind kind)
{
	struct handle *h = p;
	if (!h || p == (void *)-1 || h->magic != MAGIC || (kind && h->kind != kind))
		return NULL;
	return h;
}

/* UTF-16 (n units) to a new UTF-8 string. */
static char *utf8(const uint16_t *s, size_t n)
{
	char *out = malloc(n * 3 + 1), *o = out;
	for (size_t i = 0; i < n; i++) {
		uint32_t c = s[i];
		if (c >= 0xD800 && c < 0xDC00 && i + 1 < n)
			c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
		if (c < 0x80) *o++ = c;
		else if (c < 0x800) { *o++ = 0xC0 | c >> 6; *o++ = 0x80 | (c & 0x3F); }
		else if (c < 0x10000) { *o++ = 0xE0 | c >> 12; *o++ = 0x80 | (c >> 6 & 0x3F); *o++ = 0x80 | (c & 0x3F); }
		else { *o++ = 0xF0 | c >> 18; *o++ = 0x80 | (c >> 12 & 0x3F); *o++ = 0x80 | (c >> 6 & 0x3F); *o++ = 0x80 | (c & 0x3F); }
	}
	*o = 0;
	return out;
}

static size_t wlen(const uint16_t *s) { size_t n = 0; while (s[n]) n++; return n; }

/* UTF-8 to UTF-16 in out (when not NULL); returns the number of units. */
static size_t utf16(const char *s, uint16_t *out)
{
	size_t n = 0;
	const unsigned char *p = (const unsigned char *)s;
	while (*p) {
		uint32_t c = *p++;
		int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
		c &= more ? 0x3F >> more : 0x7F;
		while (more-- && (*p & 0xC0) == 0x80) c = c << 6 | (*p++ & 0x3F);
		if (c >= 0x10000) {
			if (out) { out[n] = 0xD800 + ((c - 0x10000) >> 10); out[n + 1] = 0xDC00 + (c & 0x3FF); }
			n += 2;
		} else {
			if (out) out[n] = c;
			n++;
		}
	}
	return n;
}

static int hidden(const char *name)
{
	size_t n = strlen(name);
	return name[0] == '.' || (n > 8 && strcmp(name + n - 8, ".inquiry") == 0);
}

static int visible(const struct dirent *d) { return !hidden(d->d_name); }

/* The namespace root as an absolute path, or NULL when it is not set. */
static int root_path(char *out)
{
	const char *root = getenv("EVVEVEX_WIN32_ROOT");
	return root && *root && realpath(root, out) ? 0 : -1;
}

/* Lexically resolves "." and ".." in an absolute path, in place. */
static void normalize(char *path)
{
	char *out = path, *p = path;
	while (*p) {
		while (*p == '/') p++;
		char *end = strchrnul(p, '/');
		size_t n = end - p;
		if (n == 2 && p[0] == '.' && p[1] == '.') {
			while (out > path && *--out != '/');
		} else if (n && !(n == 1 && p[0] == '.')) {
			*out++ = '/';
			memmove(out, p, n);
			out += n;
		}
		p = end;
	}
	if (out == path) *out++ = '/';
	*out = 0;
}

/* The NT path a symlink in the namespace names. */
static int link_target(const char *link, char *nt)
{
	char root[PATH_MAX], text[PATH_MAX], full[PATH_MAX * 2];
	ssize_t n = readlink(link, text, sizeof text - 1);
	if (n < 0 || root_path(root))
		return -1;
	text[n] = 0;
	if (text[0] == '\\') {
		strcpy(nt, text);
		return 0;
	}
	if (text[0] == '/')
		strcpy(full, text);
	else
		snprintf(full, sizeof full, "%.*s/%s", (int)(strrchr(link, '/') - link), link, text);
	normalize(full);
	size_t r = strlen(root);
	const char *rest = strncmp(full, root, r) == 0 && (full[r] == '/' || !full[r]) ? full + r : full;
	snprintf(nt, PATH_MAX, "%s", *rest ? rest : "/");
	for (char *c = nt; *c; c++)
		if (*c == '/') *c = '\\';
	return 0;
}

/* Finds the folder entry for an NT path, following symbolic links (the last one only when
   asked). Returns 0 or an NT status. */
static uint32_t nt_lookup(const char *ntpath, int follow_last, char *out)
{
	char rest[PATH_MAX * 2], target[PATH_MAX];
	if (strlen(ntpath) >= PATH_MAX)
		return STATUS_OBJECT_NAME_INVALID;
	strcpy(rest, ntpath);
	for (int hops = 0; hops < 32; hops++) {
		if (root_path(out) || rest[0] != '\\')
			return STATUS_OBJECT_PATH_NOT_FOUND;
		char *p = rest;
		int relinked = 0;
		while (*p && !relinked) {
			while (*p == '\\') p++;
			char *end = strchrnul(p, '\\');
			char name[NAME_MAX + 1];
			snprintf(name, sizeof name, "%.*s", (int)(end - p), p);
			p = end;
			while (*p == '\\') p++;
			if (!*name)
				break;
			size_t n = strlen(out);
			struct stat st;
			snprintf(out + n, PATH_MAX - n, "/%s", name);
			if (lstat(out, &st)) {
				out[n] = 0;
				DIR *dir = opendir(out);
				struct dirent *d;
				while (dir && (d = readdir(dir)) && strcasecmp(d->d_name, name));
				if (!dir || !d) {
					if (dir) closedir(dir);
					return *p ? STATUS_OBJECT_PATH_NOT_FOUND : STATUS_OBJECT_NAME_NOT_FOUND;
				}
				snprintf(out + n, PATH_MAX - n, "/%s", d->d_name);
				closedir(dir);
				lstat(out, &st);
			}
			if (S_ISLNK(st.st_mode) && (*p || follow_last)) {
				if (link_target(out, target))
					return STATUS_OBJECT_NAME_NOT_FOUND;
				char tail[PATH_MAX];
				snprintf(tail, sizeof tail, "%s", p);
				snprintf(rest, sizeof rest, "%s\\%s", target, tail);
				relinked = 1;
			}
		}
		if (!relinked)
			return 0;
	}
	return STATUS_OBJECT_NAME_INVALID;
}

static char *object_name(OBJECT_ATTRIBUTES *attr)
{
	if (!attr || !attr->ObjectName || !attr->ObjectName->Buffer)
		return NULL;
	return utf8(attr->ObjectName->Buffer, attr->ObjectName->Length / 2);
}

/* ---------------------------------------------------------------- files and devices */

EXPORT void *CreateFileW(const uint16_t *name, uint32_t access, uint32_t share, void *security,
                         uint32_t disposition, uint32_t flags, void *tmpl)
{
	static const int modes[] = { -1, O_CREAT | O_EXCL, O_CREAT | O_TRUNC, 0, O_CREAT, O_TRUNC };
	char *path = utf8(name, wlen(name)), resolved[PATH_MAX];
	const char *file = path;
	if (!strncmp(path, "\\\\.\\", 4) || !strncmp(path, "\\\\?\\", 4)) {
		char nt[PATH_MAX];
		snprintf(nt, sizeof nt, "\\GLOBAL??\\%s", path + 4);
		uint32_t status = nt_lookup(nt, 1, resolved);
		if (status) {
			free(path);
			set_error(status == STATUS_OBJECT_NAME_NOT_FOUND ? ERROR_FILE_NOT_FOUND : ERROR_PATH_NOT_FOUND);
			return (void *)-1;
		}
		file = resolved;
	}
	int read = access & 0x90000001, write = access & 0x50000002;
	int fd = disposition < 1 || disposition > 5 ? (errno = EINVAL, -1)
		: open(file, modes[disposition] | (write ? (read ? O_RDWR : O_WRONLY) : O_RDONLY), 0644);
	if (fd < 0) {
		set_error(win_error(errno));
		free(path);
		return (void *)-1;
	}
	close(fd);
	struct handle *h = new_handle(DEVICE, file, -1);
	free(path);
	set_error(0);
	return h;
}

EXPORT int CloseHandle(void *p)
{
	struct handle *h = get_handle(p, 0);
	if (!h) {
		set_error(ERROR_INVALID_HANDLE);
		return 0;
	}
	if (h->fd >= 0) close(h->fd);
	if (h->name) { unlink(h->name); free(h->name); }
	h->magic = 0;
	free(h);
	return 1;
}

EXPORT uint32_t GetLastError(void) { return last_error; }

struct disk {
	char vendor[9], product[17], revision[5], serial[256], host[17], token[256];
	struct { int type, association, length; uint8_t value[255]; } ids[16];
	int count, busy, status;
};

static void read_disk(const char *path, struct disk *d)
{
	char name[PATH_MAX + 16], line[1024];
	memset(d, 0, sizeof *d);
	snprintf(name, sizeof name, "%s.inquiry", path);
	FILE *f = fopen(name, "r");
	while (f && fgets(line, sizeof line, f)) {
		line[strcspn(line, "\r\n")] = 0;
		char *v = strchr(line, '=');
		if (!v) continue;
		*v++ = 0;
#define FIELD(k) if (!strcmp(line, #k)) snprintf(d->k, sizeof d->k, "%s", v);
		FIELD(vendor) FIELD(product) FIELD(revision) FIELD(serial) FIELD(host) FIELD(token)
		if (!strcmp(line, "busy") && sscanf(v, "%d %d", &d->busy, &d->status) < 2) d->status = 8;
		int at = 0;
		if (!strcmp(line, "id") && d->count < 16 &&
		    sscanf(v, "%d %d %n", &d->ids[d->count].type, &d->ids[d->count].association, &at) == 2) {
			unsigned byte;
			int n = 0;
			for (v += at; n < 255 && sscanf(v, "%2x", &byte) == 1; v += 2)
				d->ids[d->count].value[n++] = byte;
			d->ids[d->count++].length = n;
		}
	}
	if (f) fclose(f);
}

static void pad(uint8_t *to, const char *s, size_t n, char fill)
{
	size_t l = strlen(s);
	memset(to, fill, n);
	memcpy(to, s, l < n ? l : n);
}

static int check_condition(uint8_t *sense, uint32_t length, uint8_t key, uint8_t asc)
{
	uint8_t fixed[18] = { 0x70, 0, key, 0, 0, 0, 0, 10, 0, 0, 0, 0, asc, 0 };
	memcpy(sense, fixed, length < sizeof fixed ? length : sizeof fixed);
	return 2;
}

/* Runs one CDB against the disk; returns the SCSI status and the bytes transferred in *n. */
static int scsi(struct handle *h, const uint8_t *cdb, uint8_t *data, uint32_t length, uint8_t *sense, uint32_t senseLength, uint32_t *n)
{
	struct disk d;
	uint8_t page[1024] = { 0 };
	uint32_t size = 0, allocation;
	read_disk(h->path, &d);
	*n = 0;
	if (h->commands++ < d.busy)
		return d.status;
	if (cdb[0] == 0x12) {
		allocation = cdb[3] << 8 | cdb[4];
		if (!(cdb[1] & 1) && cdb[2] == 0) {
			page[2] = 6;
			page[3] = 2;
			page[4] = 128 - 5;
			pad(page + 8, d.vendor, 8, ' ');
			pad(page + 16, d.product, 16, ' ');
			pad(page + 32, d.revision, 4, ' ');
			pad(page + 112, d.host, 16, 0);
			size = 128;
		} else if ((cdb[1] & 1) && cdb[2] == 0x80) {
			page[3] = strlen(d.serial);
			memcpy(page + 4, d.serial, page[3]);
			size = 4 + page[3];
		} else if ((cdb[1] & 1) && cdb[2] == 0x83) {
			size = 4;
			for (int i = 0; i < d.count && size + 4 + d.ids[i].length <= sizeof page; i++) {
				page[size] = d.ids[i].type == 1 ? 2 : 1;
				page[size + 1] = (d.ids[i].association & 3) << 4 | (d.ids[i].type & 0xF);
				page[size + 3] = d.ids[i].length;
				memcpy(page + size + 4, d.ids[i].value, d.ids[i].length);
				size += 4 + d.ids[i].length;
			}
			page[2] = (size - 4) >> 8;
			page[3] = (size - 4) & 0xFF;
		} else if ((cdb[1] & 1) && cdb[2] == 0xDD) {
			uint32_t l = strlen(d.token);
			page[2] = l >> 8;
			page[3] = l & 0xFF;
			memcpy(page + 4, d.token, l);
			size = 4 + l;
		} else
			return check_condition(sense, senseLength, 5, 0x24);
		page[1] = cdb[1] & 1 ? cdb[2] : 0;
	} else if (cdb[0] == 0xDC && cdb[1] == 0xC9 && cdb[4] == 0xCB) {
		/* Vendor "next block mapped": the first allocated 512-byte block at or after the
		   offset, as a little-endian 64-bit offset and a byte set when none follows. */
		allocation = cdb[5] << 16 | cdb[6] << 8 | cdb[7];
		uint64_t offset = 0;
		for (int i = 0; i < 8; i++)
			offset = offset << 8 | cdb[i < 4 ? 12 + i : 4 + i];
		int fd = open(h->path, O_RDONLY);
		struct stat st;
		if (fd < 0 || fstat(fd, &st)) {
			if (fd >= 0) close(fd);
			return check_condition(sense, senseLength, 4, 0x44);
		}
		if (offset > (uint64_t)st.st_size) {
			close(fd);
			return check_condition(sense, senseLength, 5, 0x21);
		}
		off_t next = lseek(fd, offset, SEEK_DATA);
		if (next < 0 && errno != ENXIO)
			next = offset; /* no hole support: all of it counts as allocated */
		close(fd);
		uint64_t found = next < 0 ? (uint64_t)st.st_size : (uint64_t)next / 512 * 512;
		for (int i = 0; i < 8; i++)
			page[i] = found >> (8 * i);
		page[8] = next < 0;
		size = 9;
	} else
		return check_condition(sense, senseLength, 5, 0x20);
	*n = size < allocation ? size : allocation;
	if (*n > length) *n = length;
	memcpy(data, page, *n);
	return 0;
}

EXPORT int DeviceIoControl(void *device, uint32_t code, void *in, uint32_t inSize, void *out, uint32_t outSize,
                           uint32_t *returned, void *overlapped)
{
	struct handle *h = get_handle(device, DEVICE);
	SCSI_PASS_THROUGH spt;
	if (!h) { set_error(ERROR_INVALID_HANDLE); return 0; }
	if (code != IOCTL_SCSI_PASS_THROUGH) { set_error(ERROR_INVALID_FUNCTION); return 0; }
	if (!in || !out || inSize < sizeof spt || outSize < sizeof spt) { set_error(ERROR_INVALID_PARAMETER); return 0; }
	memcpy(&spt, in, sizeof spt);
	if (spt.Length != sizeof spt || spt.CdbLength > 16 || spt.DataBufferOffset + spt.DataTransferLength > outSize ||
	    (uint64_t)spt.SenseInfoOffset + spt.SenseInfoLength > outSize) {
		set_error(ERROR_INVALID_PARAMETER);
		return 0;
	}
	uint32_t n;
	spt.ScsiStatus = scsi(h, spt.Cdb, (uint8_t *)out + spt.DataBufferOffset, spt.DataTransferLength,
	                      (uint8_t *)out + spt.SenseInfoOffset, spt.SenseInfoLength, &n);
	if (spt.ScsiStatus == 0) /* as a driver reports an underrun; a busy or failed command keeps its request */
		spt.DataTransferLength = n;
	memcpy(out, &spt, sizeof spt);
	if (returned) *returned = spt.DataBufferOffset + n;
	set_error(0);
	return 1;
}

/* ---------------------------------------------------------------- object namespace */

EXPORT uint32_t NtOpenDirectoryObject(void **handle, uint32_t access, OBJECT_ATTRIBUTES *attr)
{
	char path[PATH_MAX], types[PATH_MAX], *name = object_name(attr);
	struct stat st;
	*handle = NULL;
	if (!name) return STATUS_OBJECT_NAME_INVALID;
	uint32_t status = nt_lookup(name, 1, path);
	free(name);
	if (status) return status;
	if (stat(path, &st) || !S_ISDIR(st.st_mode)) return STATUS_OBJECT_TYPE_MISMATCH;
	struct handle *h = new_handle(DIRECTORY, path, -1);
	h->types = !nt_lookup("\\ObjectTypes", 1, types) && !strcmp(types, path);
	*handle = h;
	return 0;
}

EXPORT uint32_t NtQueryDirectoryObject(void *directory, void *buffer, uint32_t length, uint8_t single, uint8_t restart,
                                       uint32_t *context, uint32_t *returned)
{
	struct handle *h = get_handle(directory, DIRECTORY);
	struct dirent **names;
	if (!h) return STATUS_INVALID_HANDLE;
	int count = scandir(h->path, &names, visible, alphasort);
	if (count < 0) return STATUS_OBJECT_PATH_NOT_FOUND;
	uint32_t index = restart ? 0 : *context, status = STATUS_NO_MORE_ENTRIES;
	if (index < (uint32_t)count) {
		char full[PATH_MAX];
		struct stat st;
		snprintf(full, sizeof full, "%s/%s", h->path, names[index]->d_name);
		lstat(full, &st);
		const char *type = S_ISDIR(st.st_mode) ? "Directory" : S_ISLNK(st.st_mode) ? "SymbolicLink" : h->types ? "Type" : "Device";
		size_t nameUnits = utf16(names[index]->d_name, NULL), typeUnits = utf16(type, NULL);
		uint32_t need = 2 * sizeof(OBJECT_DIRECTORY_INFORMATION) + 2 * (nameUnits + typeUnits + 2);
		if (returned) *returned = need;
		if (length < need)
			status = STATUS_BUFFER_TOO_SMALL;
		else {
			/* One entry, a zeroed terminating entry, then the two strings. */
			OBJECT_DIRECTORY_INFORMATION *info = buffer;
			uint16_t *text = (uint16_t *)(info + 2);
			memset(info, 0, 2 * sizeof *info);
			info->Name = (UNICODE_STRING){ nameUnits * 2, (nameUnits + 1) * 2, text };
			utf16(names[index]->d_name, text);
			text[nameUnits] = 0;
			info->TypeName = (UNICODE_STRING){ typeUnits * 2, (typeUnits + 1) * 2, text + nameUnits + 1 };
			utf16(type, text + nameUnits + 1);
			text[nameUnits + 1 + typeUnits] = 0;
			*context = index + 1;
			status = 0;
		}
	}
	for (int i = 0; i < count; i++) free(names[i]);
	free(names);
	return status;
}

EXPORT uint32_t NtOpenSymbolicLinkObject(void **handle, uint32_t access, OBJECT_ATTRIBUTES *attr)
{
	char path[PATH_MAX], *name = object_name(attr);
	struct stat st;
	*handle = NULL;
	if (!name) return STATUS_OBJECT_NAME_INVALID;
	uint32_t status = nt_lookup(name, 0, path);
	free(name);
	if (status) return status;
	if (lstat(path, &st) || !S_ISLNK(st.st_mode)) return STATUS_OBJECT_TYPE_MISMATCH;
	*handle = new_handle(LINK, path, -1);
	return 0;
}

EXPORT uint32_t NtQuerySymbolicLinkObject(void *link, UNICODE_STRING *target, uint32_t *returned)
{
	struct handle *h = get_handle(link, LINK);
	char nt[PATH_MAX];
	if (!h) return STATUS_INVALID_HANDLE;
	if (link_target(h->path, nt)) return STATUS_OBJECT_NAME_NOT_FOUND;
	size_t units = utf16(nt, NULL);
	if (returned) *returned = units * 2;
	if (units * 2 > target->MaximumLength) return STATUS_BUFFER_TOO_SMALL;
	utf16(nt, target->Buffer);
	target->Length = units * 2;
	return 0;
}

/* ---------------------------------------------------------------- file mappings */

static char *shm_name(const uint16_t *name)
{
	char *s = utf8(name, wlen(name)), *path = malloc(strlen(SHM_DIR) + strlen(s) + 1);
	for (char *c = s; *c; c++)
		if (*c == '/') *c = '_';
	strcat(strcpy(path, SHM_DIR), s);
	free(s);
	return path;
}

EXPORT void *CreateFileMappingW(void *file, void *security, uint32_t protect, uint32_t sizeHigh, uint32_t sizeLow, const uint16_t *name)
{
	uint64_t size = (uint64_t)sizeHigh << 32 | sizeLow;
	int writable = (protect & 0xFF) & (0x04 | 0x08 | 0x40 | 0x80), fd, existed = 0;
	char *path = name ? shm_name(name) : NULL;
	struct stat st;
	if (file == (void *)-1) {
		if (!size) { set_error(ERROR_INVALID_PARAMETER); free(path); return NULL; }
		if (!path)
			fd = memfd_create("evvevex", 0);
		else if ((fd = open(path, O_RDWR | O_CREAT | O_EXCL, 0600)) < 0 && errno == EEXIST) {
			fd = open(path, O_RDWR);
			existed = 1;
		}
		if (fd >= 0 && !existed && ftruncate(fd, size)) { close(fd); fd = -1; }
	} else {
		fd = dup((int)(intptr_t)file);
		if (fd >= 0 && !fstat(fd, &st)) {
			if (!size && !st.st_size) { close(fd); free(path); set_error(ERROR_FILE_INVALID); return NULL; }
			if (size > (uint64_t)st.st_size && (!writable || ftruncate(fd, size))) { close(fd); fd = -1; errno = EACCES; }
		}
		if (fd >= 0 && path) {
			char self[64], real[PATH_MAX];
			snprintf(self, sizeof self, "/proc/self/fd/%d", fd);
			ssize_t n = readlink(self, real, sizeof real - 1);
			if (n > 0) real[n] = 0;
			if (n <= 0 || symlink(real, path)) {
				existed = errno == EEXIST;
				free(path);
				path = NULL;
			}
		}
	}
	if (fd < 0) {
		set_error(win_error(errno));
		free(path);
		return NULL;
	}
	fstat(fd, &st);
	struct handle *h = new_handle(MAPPING, "", fd);
	h->size = size && !(existed && file == (void *)-1) ? size : (uint64_t)st.st_size;
	if (existed) { free(path); path = NULL; }
	h->name = path;
	set_error(existed ? ERROR_ALREADY_EXISTS : 0);
	return h;
}

EXPORT void *OpenFileMappingW(uint32_t access, int inherit, const uint16_t *name)
{
	char *path = shm_name(name);
	int fd = open(path, access & 0x12 ? O_RDWR : O_RDONLY);
	struct stat st;
	free(path);
	if (fd < 0 || fstat(fd, &st)) {
		set_error(win_error(errno));
		if (fd >= 0) close(fd);
		return NULL;
	}
	struct handle *h = new_handle(MAPPING, "", fd);
	h->size = st.st_size;
	set_error(0);
	return h;
}

EXPORT void *MapViewOfFile(void *mapping, uint32_t access, uint32_t offsetHigh, uint32_t offsetLow, size_t size)
{
	struct handle *h = get_handle(mapping, MAPPING);
	uint64_t offset = (uint64_t)offsetHigh << 32 | offsetLow;
	if (!h) { set_error(ERROR_INVALID_HANDLE); return NULL; }
	if (offset % sysconf(_SC_PAGESIZE)) { set_error(ERROR_MAPPED_ALIGNMENT); return NULL; }
	if (offset > h->size || size > h->size - offset || (!size && offset == h->size)) { set_error(ERROR_ACCESS_DENIED); return NULL; }
	if (!size) size = h->size - offset;
	int copy = (access & 1) && access != 0xF001F, prot = PROT_READ;
	if (access & 2 || copy) prot |= PROT_WRITE;
	if (access & 0x20) prot |= PROT_EXEC;
	char *addr = mmap(NULL, size, prot, copy ? MAP_PRIVATE : MAP_SHARED, h->fd, offset);
	if (addr == MAP_FAILED) { set_error(win_error(errno)); return NULL; }
	struct view *v = malloc(sizeof *v);
	*v = (struct view){ addr, size, prot & PROT_EXEC ? (prot & PROT_WRITE ? 0x40 : 0x20) : copy ? 0x08 : prot & PROT_WRITE ? 0x04 : 0x02, NULL };
	pthread_mutex_lock(&views_lock);
	v->next = views;
	views = v;
	pthread_mutex_unlock(&views_lock);
	set_error(0);
	return addr;
}

/* The view holding addr, unlinked from the list when asked; NULL when none does. */
static struct view *find_view(const char *addr, int unlink)
{
	pthread_mutex_lock(&views_lock);
	struct view **p = &views;
	while (*p && (addr < (*p)->addr || addr >= (*p)->addr + (*p)->len))
		p = &(*p)->next;
	struct view *v = *p;
	if (v && unlink) *p = v->next;
	pthread_mutex_unlock(&views_lock);
	if (!v) set_error(ERROR_INVALID_ADDRESS);
	return v;
}

EXPORT int UnmapViewOfFile(void *addr)
{
	struct view *v = find_view(addr, 1);
	if (!v || v->addr != addr) return 0;
	munmap(v->addr, v->len);
	free(v);
	return 1;
}

EXPORT int FlushViewOfFile(void *addr, size_t size)
{
	struct view *v = find_view(addr, 0);
	if (!v) return 0;
	size_t page = sysconf(_SC_PAGESIZE), start = ((char *)addr - v->addr) / page * page;
	size_t end = size ? (size_t)((char *)addr - v->addr) + size : v->len;
	if (end > v->len) end = v->len;
	return msync(v->addr + start, end - start, MS_SYNC) == 0;
}

EXPORT size_t VirtualQuery(void *addr, MEMORY_BASIC_INFORMATION *info, size_t length)
{
	struct view *v = find_view(addr, 0);
	if (!v || length < sizeof *info) return 0;
	size_t page = sysconf(_SC_PAGESIZE);
	char *base = v->addr + ((char *)addr - v->addr) / page * page;
	*info = (MEMORY_BASIC_INFORMATION){ base, v->addr, v->protect, (v->len + page - 1) / page * page - (base - v->addr), 0x1000, v->protect, 0x40000 };
	return sizeof *info;
}

EXPORT void *VirtualAlloc(void *addr, size_t size, uint32_t type, uint32_t protect)
{
	int prot = protect & 0x66 ? PROT_READ | PROT_WRITE : protect & 0x22 ? PROT_READ : PROT_NONE;
	if (protect & 0xF0) prot |= PROT_EXEC;
	if (!(type & 0x1000)) prot = PROT_NONE;
	if (addr) {
		if (mprotect(addr, size, prot)) { set_error(win_error(errno)); return NULL; }
		return addr;
	}
	addr = mmap(NULL, size, prot, MAP_PRIVATE | MAP_ANONYMOUS, -1, 0);
	if (addr == MAP_FAILED) { set_error(ERROR_NOT_ENOUGH_MEMORY); return NULL; }
	return addr;
}

EXPORT void GetNativeSystemInfo(SYSTEM_INFO *info)
{
	memset(info, 0, sizeof *info);
#if defined(__x86_64__)
	info->wProcessorArchitecture = 9;
#elif defined(__aarch64__)
	info->wProcessorArchitecture = 12;
#endif
	info->dwPageSize = info->dwAllocationGranularity = sysconf(_SC_PAGESIZE);
	info->dwNumberOfProcessors = sysconf(_SC_NPROCESSORS_ONLN);
}

/* ---------------------------------------------------------------- time */

EXPORT void GetLocalTime(SYSTEMTIME *t)
{
	struct timespec ts;
	struct tm tm;
	clock_gettime(CLOCK_REALTIME, &ts);
	localtime_r(&ts.tv_sec, &tm);
	*t = (SYSTEMTIME){ tm.tm_year + 1900, tm.tm_mon + 1, tm.tm_wday, tm.tm_mday, tm.tm_hour, tm.tm_min, tm.tm_sec, ts.tv_nsec / 1000000 };
}

/* Stand-in for the four kernel32.dll calls that Coletor/src/Collector.cs imports, which Linux lacks.
   It reads this machine's figures from /proc and /sys; a figure that can't be had answers failure.
   Mono maps kernel32.dll into the process itself, so load it with LD_PRELOAD=/abs/path/libkernel32.so. */
#include <dirent.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <unistd.h>

typedef struct {
  uint32_t length, load;
  uint64_t total, available, page_file, available_page, virtual_total, available_virtual, extended;
} MemoryStatus;

static int meminfo(const char *name, uint64_t *kb) {
  char line[256];
  int found = 0;
  FILE *file = fopen("/proc/meminfo", "r");
  if (!file) return 0;
  while (!found && fgets(line, sizeof line, file))
    found = strncmp(line, name, strlen(name)) == 0 && sscanf(line + strlen(name), "%lu", kb) == 1;
  fclose(file);
  return found;
}

/* Fills the two figures the collector reads, usable and available memory, in bytes. */
int GlobalMemoryStatusEx(MemoryStatus *memory) {
  uint64_t total, available;
  if (memory->length != sizeof *memory || !meminfo("MemTotal:", &total) || !meminfo("MemAvailable:", &available))
    return 0;
  memory->total = total * 1024;
  memory->available = available * 1024;
  return 1;
}

/* Times in 100 ns units since boot; as on Windows, kernel time includes idle time. */
int GetSystemTimes(uint64_t *idle, uint64_t *kernel, uint64_t *user) {
  uint64_t t[8];
  long tick = sysconf(_SC_CLK_TCK);
  FILE *file = fopen("/proc/stat", "r");
  if (!file) return 0;
  int read = fscanf(file, "cpu %lu %lu %lu %lu %lu %lu %lu %lu", &t[0], &t[1], &t[2], &t[3], &t[4], &t[5], &t[6], &t[7]);
  fclose(file);
  if (read != 8 || tick <= 0) return 0;
  uint64_t unit = 10000000 / tick;
  *idle = (t[3] + t[4]) * unit;
  *kernel = (t[2] + t[5] + t[6] + t[7]) * unit + *idle;
  *user = (t[0] + t[1]) * unit;
  return 1;
}

/* Memory blocks present under /sys times their size, in kilobytes. */
int GetPhysicallyInstalledSystemMemory(uint64_t *kb) {
  uint64_t size = 0, blocks = 0;
  FILE *file = fopen("/sys/devices/system/memory/block_size_bytes", "r");
  if (!file) return 0;
  int read = fscanf(file, "%lx", &size);
  fclose(file);
  DIR *folder;
  if (read != 1 || !(folder = opendir("/sys/devices/system/memory"))) return 0;
  struct dirent *entry;
  while ((entry = readdir(folder)))
    blocks += strncmp(entry->d_name, "memory", 6) == 0 && entry->d_name[6] >= '0' && entry->d_name[6] <= '9';
  closedir(folder);
  *kb = blocks * size / 1024;
  return blocks > 0;
}

/* Windows puts up to 64 logical processors in one group. */
uint16_t GetActiveProcessorGroupCount(void) {
  long processors = sysconf(_SC_NPROCESSORS_ONLN);
  return processors > 0 ? (uint16_t)((processors + 63) / 64) : 0;
}

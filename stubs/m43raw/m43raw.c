/*
 * Stand-in for the camera disk and its native raw reader (M43Raw).
 *
 * The camera's disk and the vendor's reader of its raw format can't be had on this machine, so
 * this plain stand-in reads a folder as if it were the camera's disk:
 * - the disk name is the path of that folder; a folder that doesn't exist has no directories;
 * - each sub-folder is one clip directory, listed in name order;
 * - a clip's files are its frames (every regular file but `fps`) in name order, then `fps`;
 * - `fps` holds the clip's frame rate as text; 0 when it is missing or isn't a number.
 * Every answer is read from that folder, at construction (the directories) or at the call.
 */
#include <dirent.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

#define FILE_BUFFER_SIZE 0x2800000
#define FPS_NAME "fps"

typedef struct
{
    char *name;
    char *path;
} M43Dir;

typedef struct
{
    int count;
    M43Dir *dirs;
} M43Disk;

static char *joinPath(const char *folder, const char *name)
{
    char *path = malloc(strlen(folder) + strlen(name) + 2);
    sprintf(path, "%s/%s", folder, name);
    return path;
}

/* Names in `folder`, in name order, of its sub-folders (wantDirs) or of its regular files but fps. */
static char **listNames(const char *folder, int wantDirs, int *count)
{
    struct dirent **entries;
    int n = scandir(folder, &entries, NULL, alphasort);
    char **names = malloc(sizeof(char *) * (n > 0 ? n : 1));
    *count = 0;
    for (int i = 0; i < n; i++)
    {
        const char *name = entries[i]->d_name;
        char *path = joinPath(folder, name);
        struct stat st;
        int keep = strcmp(name, ".") != 0 && strcmp(name, "..") != 0 && stat(path, &st) == 0
            && (wantDirs ? S_ISDIR(st.st_mode) : S_ISREG(st.st_mode) && strcmp(name, FPS_NAME) != 0);
        if (keep)
        {
            names[(*count)++] = strdup(name);
        }
        free(path);
        free(entries[i]);
    }
    if (n >= 0)
    {
        free(entries);
    }
    return names;
}

static void freeNames(char **names, int count)
{
    for (int i = 0; i < count; i++)
    {
        free(names[i]);
    }
    free(names);
}

/* The path of the directory's fps file; NULL when it isn't there. */
static char *fpsPath(const M43Dir *dir)
{
    struct stat st;
    char *path = joinPath(dir->path, FPS_NAME);
    if (stat(path, &st) != 0 || !S_ISREG(st.st_mode))
    {
        free(path);
        return NULL;
    }
    return path;
}

/* The path of file `index` of the directory: its frames, then fps; NULL past them. */
static char *filePathAt(const M43Dir *dir, int index)
{
    int count;
    char **frames = listNames(dir->path, 0, &count);
    char *path = NULL;
    if (index >= 0 && index < count)
    {
        path = joinPath(dir->path, frames[index]);
    }
    else if (index == count)
    {
        path = fpsPath(dir);
    }
    freeNames(frames, count);
    return path;
}

void *M43DiskCreateWithNameCap(void *storage, const char *name)
{
    M43Disk *disk = calloc(1, sizeof(M43Disk));
    char **names = listNames(name, 1, &disk->count);
    disk->dirs = calloc(disk->count > 0 ? disk->count : 1, sizeof(M43Dir));
    for (int i = 0; i < disk->count; i++)
    {
        disk->dirs[i].name = names[i];
        disk->dirs[i].path = joinPath(name, names[i]);
    }
    free(names);
    *(M43Disk **)storage = disk;
    return storage;
}

void M43DiskDestroy(void *storage)
{
    M43Disk *disk = *(M43Disk **)storage;
    for (int i = 0; i < disk->count; i++)
    {
        free(disk->dirs[i].name);
        free(disk->dirs[i].path);
    }
    free(disk->dirs);
    free(disk);
}

int M43DiskDirectoryCount(void *storage)
{
    return (*(M43Disk **)storage)->count;
}

const char *M43DiskDirectoryNameAt(void *storage, int index)
{
    M43Disk *disk = *(M43Disk **)storage;
    return index >= 0 && index < disk->count ? disk->dirs[index].name : NULL;
}

void *M43DiskDirectoryNamed(void *storage, const char *name)
{
    M43Disk *disk = *(M43Disk **)storage;
    for (int i = 0; i < disk->count; i++)
    {
        if (strcmp(disk->dirs[i].name, name) == 0)
        {
            return &disk->dirs[i];
        }
    }
    return NULL;
}

int M43DirFileCount(void *dir)
{
    int count;
    char *fps = fpsPath(dir);
    char **frames = listNames(((M43Dir *)dir)->path, 0, &count);
    freeNames(frames, count);
    if (fps != NULL)
    {
        free(fps);
        count++;
    }
    return count;
}

double M43DirFrameRate(void *dir)
{
    char *path = fpsPath(dir);
    FILE *file = path != NULL ? fopen(path, "r") : NULL;
    char text[64] = "";
    char *end;
    double rate = 0;
    free(path);
    if (file == NULL)
    {
        return 0;
    }
    fgets(text, sizeof(text), file);
    fclose(file);
    rate = strtod(text, &end);
    while (*end == ' ' || *end == '\t' || *end == '\r' || *end == '\n')
    {
        end++;
    }
    return end != text && *end == '\0' ? rate : 0;
}

int M43DirFileDataAt(void *dir, char *buffer, int index)
{
    char *path = filePathAt(dir, index);
    FILE *file = path != NULL ? fopen(path, "rb") : NULL;
    struct stat st;
    int size = -1;
    free(path);
    if (file == NULL)
    {
        return -1;
    }
    if (fstat(fileno(file), &st) == 0)
    {
        size = (int)st.st_size;
        if (size <= FILE_BUFFER_SIZE && fread(buffer, 1, size, file) != (size_t)size)
        {
            size = -1;
        }
    }
    fclose(file);
    return size;
}

/* Stand-in for Dobby, the native inline-hook library the preloader loads as "dobby" (x86-64 and aarch64).
 * DobbyPrepare copies the target's first whole instructions into a trampoline that jumps back after them,
 * DobbyCommit writes an absolute jump to the replacement over them, DobbyDestroy puts them back. An
 * instruction it cannot move (a relative branch or a RIP/PC-relative operand) makes DobbyPrepare refuse. */
#include <stdint.h>
#include <string.h>
#include <sys/mman.h>
#include <unistd.h>

#define EXPORT __attribute__((visibility("default")))
#if defined(__aarch64__)
#define JUMP_SIZE 16
#else
#define JUMP_SIZE 14
#endif
#define MAX_HOOKS 64

typedef struct Hook { uint8_t* target; void* replacement; uint8_t* trampoline; uint8_t saved[32]; int length; int committed; } Hook;
static Hook hooks[MAX_HOOKS];

static Hook* find(void* target)
{
    for (int i = 0; i < MAX_HOOKS; i++)
        if (hooks[i].target == target) return &hooks[i];
    return NULL;
}

#if defined(__aarch64__)
/* ldr x17, #8; br x17; followed by the address. */
static void write_jump(uint8_t* at, const void* to)
{
    const uint32_t code[2] = { 0x58000051, 0xD61F0220 };
    memcpy(at, code, sizeof code);
    memcpy(at + 8, &to, sizeof to);
}

/* Length of one instruction (4) that runs the same at another address, or 0 for a PC-relative one:
 * ADR/ADRP, B/BL, B.cond, CBZ/CBNZ, TBZ/TBNZ and the literal loads. */
static int instruction_length(const uint8_t* code)
{
    uint32_t op;
    memcpy(&op, code, sizeof op);
    if ((op & 0x1F000000) == 0x10000000 || (op & 0x7C000000) == 0x14000000 || (op & 0xFF000000) == 0x54000000
        || (op & 0x7C000000) == 0x34000000 || (op & 0x3B000000) == 0x18000000) return 0;
    return 4;
}
#else
/* jmp qword [rip+0] followed by the address. */
static void write_jump(uint8_t* at, const void* to)
{
    at[0] = 0xFF; at[1] = 0x25; memset(at + 2, 0, 4);
    memcpy(at + 6, &to, sizeof to);
}

/* Length of one instruction that runs the same at another address, or 0. */
static int instruction_length(const uint8_t* code)
{
    const uint8_t* p = code;
    if (p[0] == 0xF3 && p[1] == 0x0F && p[2] == 0x1E && p[3] == 0xFA) return 4; /* endbr64 */
    int wide = 4;
    if (*p == 0x66) { wide = 2; p++; }
    int rex = (*p & 0xF0) == 0x40 ? *p++ : 0;
    uint8_t op = *p++;
    if (op == 0x90 || (op >= 0x50 && op <= 0x5F)) return (int)(p - code);
    if (op >= 0xB8 && op <= 0xBF) return (int)(p - code) + ((rex & 8) ? 8 : wide);
    int immediate;
    switch (op)
    {
        case 0x01: case 0x03: case 0x09: case 0x0B: case 0x21: case 0x23: case 0x29: case 0x2B:
        case 0x31: case 0x33: case 0x39: case 0x3B: case 0x85: case 0x89: case 0x8B: case 0x8D: immediate = 0; break;
        case 0x83: case 0xC6: immediate = 1; break;
        case 0x81: case 0xC7: immediate = wide; break;
        default: return 0;
    }
    uint8_t modrm = *p++;
    int mod = modrm >> 6, rm = modrm & 7;
    if (mod == 0 && rm == 5) return 0;
    if (mod != 3 && rm == 4 && (*p++ & 7) == 5 && mod == 0) p += 4; /* SIB byte, with a base-less disp32 */
    p += mod == 1 ? 1 : mod == 2 ? 4 : 0;
    return (int)(p + immediate - code);
}
#endif

static int protect(uint8_t* at, int length, int flags)
{
    uintptr_t page = (uintptr_t)sysconf(_SC_PAGESIZE), start = (uintptr_t)at & ~(page - 1);
    return mprotect((void*)start, (uintptr_t)at + length - start, flags);
}

EXPORT int DobbyPrepare(void* target, void* replacement, void** trampoline)
{
    Hook* hook = find(NULL);
#if !defined(__x86_64__) && !defined(__aarch64__)
    return -1;
#endif
    if (target == NULL || replacement == NULL || find(target) != NULL || hook == NULL) return -1;
    int length = 0;
    while (length < JUMP_SIZE)
    {
        int next = instruction_length((uint8_t*)target + length);
        if (next == 0) return -1;
        length += next;
    }
    uint8_t* code = mmap(NULL, (size_t)sysconf(_SC_PAGESIZE), PROT_READ | PROT_WRITE, MAP_PRIVATE | MAP_ANONYMOUS, -1, 0);
    if (code == MAP_FAILED) return -1;
    memcpy(code, target, (size_t)length);
    write_jump(code + length, (uint8_t*)target + length);
    __builtin___clear_cache((char*)code, (char*)code + length + JUMP_SIZE);
    if (mprotect(code, (size_t)sysconf(_SC_PAGESIZE), PROT_READ | PROT_EXEC) != 0) { munmap(code, (size_t)sysconf(_SC_PAGESIZE)); return -1; }
    *hook = (Hook){ target, replacement, code, { 0 }, length, 0 };
    memcpy(hook->saved, target, (size_t)length);
    *trampoline = code;
    return 0;
}

EXPORT int DobbyCommit(void* target)
{
    Hook* hook = find(target);
    if (hook == NULL) return -1;
    if (hook->committed) return 0;
    if (protect(hook->target, hook->length, PROT_READ | PROT_WRITE | PROT_EXEC) != 0) return -1;
    write_jump(hook->target, hook->replacement);
    memset(hook->target + JUMP_SIZE, 0x90, (size_t)(hook->length - JUMP_SIZE));
    protect(hook->target, hook->length, PROT_READ | PROT_EXEC);
    __builtin___clear_cache((char*)hook->target, (char*)hook->target + hook->length);
    hook->committed = 1;
    return 0;
}

EXPORT int DobbyDestroy(void* target)
{
    Hook* hook = find(target);
    if (hook == NULL) return -1;
    if (hook->committed)
    {
        if (protect(hook->target, hook->length, PROT_READ | PROT_WRITE | PROT_EXEC) != 0) return -1;
        memcpy(hook->target, hook->saved, (size_t)hook->length);
        protect(hook->target, hook->length, PROT_READ | PROT_EXEC);
        __builtin___clear_cache((char*)hook->target, (char*)hook->target + hook->length);
    }
    munmap(hook->trampoline, (size_t)sysconf(_SC_PAGESIZE));
    memset(hook, 0, sizeof *hook);
    return 0;
}

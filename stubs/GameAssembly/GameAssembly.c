/* Stand-in for the game's native GameAssembly (the IL2CPP runtime): only the exports the start calls. It knows
 * one class, UnityEngine.SceneManagement.SceneManager, with the method the engine invokes when the active scene
 * changes; no managed body runs behind il2cpp_runtime_invoke. Built -O0 so each export starts with plain
 * prologue instructions that a detour can move. */
#include <stddef.h>
#include <string.h>

#define EXPORT __attribute__((visibility("default")))

typedef struct Il2CppClass { const char* namespaze; const char* name; } Il2CppClass;
typedef struct MethodInfo { const char* name; const Il2CppClass* klass; int parameters; } MethodInfo;

static const Il2CppClass SceneManager = { "UnityEngine.SceneManagement", "SceneManager" };
static const MethodInfo Methods[] = { { "Internal_ActiveSceneChanged", &SceneManager, 2 } };

/* The runtime writes its own log lines through this callback; the stand-in has none to write. */
static void (*log_callback)(const char* message);

EXPORT void il2cpp_register_log_callback(void (*method)(const char* message))
{
    log_callback = method;
}

EXPORT const Il2CppClass* il2cpp_class_from_name(const void* image, const char* namespaze, const char* name)
{
    (void)image;
    return strcmp(namespaze, SceneManager.namespaze) == 0 && strcmp(name, SceneManager.name) == 0 ? &SceneManager : NULL;
}

/* argsCount -1 takes any parameter count, as in the runtime. */
EXPORT const MethodInfo* il2cpp_class_get_method_from_name(const Il2CppClass* klass, const char* name, int argsCount)
{
    for (size_t i = 0; i < sizeof Methods / sizeof Methods[0]; i++)
        if (Methods[i].klass == klass && strcmp(Methods[i].name, name) == 0 && (argsCount < 0 || argsCount == Methods[i].parameters))
            return &Methods[i];
    return NULL;
}

EXPORT const char* il2cpp_method_get_name(const MethodInfo* method)
{
    return method ? method->name : NULL;
}

/* The scene manager's methods return void, so the result is always null and no exception is raised. */
EXPORT void* il2cpp_runtime_invoke(const MethodInfo* method, void* obj, void** params, void** exc)
{
    (void)method; (void)obj; (void)params;
    if (exc) *exc = NULL;
    return NULL;
}

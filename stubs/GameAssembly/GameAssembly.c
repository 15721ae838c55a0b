/* Stand-in for the game's native GameAssembly (the IL2CPP runtime): only the exports the start and the generated
 * interop assemblies call. It knows the assemblies, classes, fields and methods the stand-in game's metadata lists
 * (global-metadata.dat under a *_Data/il2cpp_data/Metadata folder beside this library: the magic, then one
 * tab-separated line per assembly, class, field and method, as GameHost's GameFolder writes it); an object is zeroed
 * memory of its class's instance size whose fields are read and written at their offsets; a class is a value type
 * when its parent is System.ValueType, and holds references when a field of it (or of a value field's class) does; a
 * string is an object of System.String with its length and UTF-16 characters after the header; no managed body runs
 * behind il2cpp_runtime_invoke. Built -O0 so each export starts with plain prologue instructions that a detour can
 * move. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <glob.h>
#include <stdbool.h>
#include <stddef.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define EXPORT __attribute__((visibility("default")))

/* An assembly and its image are one record. */
typedef struct Il2CppImage { const char* name; } Il2CppImage;
typedef struct Il2CppClass
{
    const Il2CppImage* image; const char* namespaze; const char* name; const struct Il2CppClass* declaring;
    size_t instance_size, static_size; char* static_fields; const struct Il2CppClass* parent; uint32_t alignment;
} Il2CppClass;
/* A type names a class, or for a pointer (PTR) the pointed-to type; bits are attrs:16 type:8 num_mods:5 byref:1
 * pinned:1 valuetype:1, as the 2021.2+ runtime lays them out. */
typedef struct Il2CppType { void* data; uint32_t bits; } Il2CppType;
typedef struct FieldInfo { const char* name; Il2CppClass* parent; size_t offset, size; const Il2CppType* type; } FieldInfo;
typedef struct Il2CppString { const Il2CppClass* klass; void* monitor; int32_t length; uint16_t chars[]; } Il2CppString;
typedef struct MethodInfo { const char* name; const Il2CppClass* klass; int parameters; } MethodInfo;

enum { TYPE_PTR = 0x0f, TYPE_VALUETYPE = 0x11, HEADER = 2 * sizeof(void*) };

static Il2CppImage* images;
static Il2CppClass* classes;
static FieldInfo* fields;
static MethodInfo* methods;
static size_t image_count, class_count, field_count, method_count;
static int domain;

/* The runtime writes its own log lines through this callback; the stand-in has none to write. */
static void (*log_callback)(const char* message);

/* A field's type as the metadata writes it: "code:class-index", or "15>" and the pointed-to type. */
static const Il2CppType* parse_type(char* text, uint32_t attrs)
{
    Il2CppType* type = calloc(1, sizeof *type);
    uint32_t code = (uint32_t)strtoul(text, &text, 10);
    long klass = *text == ':' ? atol(text + 1) : -1;
    type->data = *text == '>' ? (void*)parse_type(text + 1, 0) : klass >= 0 ? (void*)&classes[klass] : NULL;
    type->bits = attrs | code << 16 | (uint32_t)(code == TYPE_VALUETYPE) << 31;
    return type;
}

/* Reads the metadata once: the text after the 4-byte magic, kept in memory so the names point into it. */
static void load(void)
{
    static int loaded;
    Dl_info self;
    glob_t found;
    char pattern[4096];
    if (loaded) return;
    loaded = 1;
    if (!dladdr((void*)&load, &self)) return;
    const char* slash = strrchr(self.dli_fname, '/');
    snprintf(pattern, sizeof pattern, "%.*s*_Data/il2cpp_data/Metadata/global-metadata.dat",
        slash ? (int)(slash - self.dli_fname + 1) : 0, self.dli_fname);
    if (glob(pattern, 0, NULL, &found) != 0) return;
    FILE* file = fopen(found.gl_pathv[0], "rb");
    globfree(&found);
    if (!file) return;
    fseek(file, 0, SEEK_END);
    long length = ftell(file);
    char* text = calloc(length + 1, 1);
    fseek(file, 0, SEEK_SET);
    length = (long)fread(text, 1, length, file);
    fclose(file);
    size_t lines = 1;
    for (long i = 0; i < length; i++) lines += text[i] == '\n';
    images = calloc(lines, sizeof *images);
    classes = calloc(lines, sizeof *classes);
    fields = calloc(lines, sizeof *fields);
    methods = calloc(lines, sizeof *methods);
    char* rest = length > 4 ? text + 4 : "";
    for (char* line; (line = strsep(&rest, "\n")) != NULL;)
    {
        char* part[9] = { 0 };
        for (int i = 0; i < 9 && line; i++) part[i] = strsep(&line, "\t");
        if (!part[1]) continue;
        if (strcmp(part[0], "assembly") == 0)
            images[image_count++].name = part[1];
        else if (strcmp(part[0], "class") == 0 && image_count && part[7])
        {
            long declaring = atol(part[3]), parent = atol(part[6]);
            classes[class_count++] = (Il2CppClass){ &images[image_count - 1], part[1], part[2],
                declaring >= 0 ? &classes[declaring] : NULL, strtoul(part[4], NULL, 10), strtoul(part[5], NULL, 10), NULL,
                parent >= 0 ? &classes[parent] : NULL, (uint32_t)strtoul(part[7], NULL, 10) };
        }
        else if (strcmp(part[0], "field") == 0 && class_count && part[5])
            fields[field_count++] = (FieldInfo){ part[1], &classes[class_count - 1], strtoul(part[2], NULL, 10),
                strtoul(part[3], NULL, 10), parse_type(part[5], (uint32_t)strtoul(part[4], NULL, 10)) };
        else if (strcmp(part[0], "method") == 0 && class_count && part[2])
            methods[method_count++] = (MethodInfo){ part[1], &classes[class_count - 1], atoi(part[2]) };
    }
}

EXPORT void il2cpp_register_log_callback(void (*method)(const char* message))
{
    log_callback = method;
}

EXPORT void* il2cpp_domain_get(void)
{
    return &domain;
}

/* The name with or without ".dll". */
EXPORT const Il2CppImage* il2cpp_domain_assembly_open(const void* domain, const char* name)
{
    (void)domain;
    load();
    for (size_t i = 0; i < image_count; i++)
    {
        size_t length = strlen(name);
        if (strcmp(images[i].name, name) == 0 || (strncmp(images[i].name, name, length) == 0 && strcmp(images[i].name + length, ".dll") == 0))
            return &images[i];
    }
    return NULL;
}

EXPORT const Il2CppImage* il2cpp_assembly_get_image(const Il2CppImage* assembly)
{
    return assembly;
}

EXPORT const Il2CppImage* il2cpp_get_corlib(void)
{
    return il2cpp_domain_assembly_open(&domain, "mscorlib");
}

/* A top-level class; without an image, that of any assembly. */
EXPORT const Il2CppClass* il2cpp_class_from_name(const Il2CppImage* image, const char* namespaze, const char* name)
{
    load();
    for (size_t i = 0; i < class_count; i++)
        if (!classes[i].declaring && (!image || classes[i].image == image)
            && strcmp(classes[i].namespaze, namespaze) == 0 && strcmp(classes[i].name, name) == 0)
            return &classes[i];
    return NULL;
}

/* The iterator holds the nested class returned last. */
EXPORT const Il2CppClass* il2cpp_class_get_nested_types(const Il2CppClass* klass, const Il2CppClass** iter)
{
    for (size_t i = *iter ? (size_t)(*iter - classes) + 1 : 0; i < class_count; i++)
        if (classes[i].declaring == klass)
            return *iter = &classes[i];
    return NULL;
}

EXPORT const char* il2cpp_class_get_name(const Il2CppClass* klass)
{
    return klass->name;
}

EXPORT const char* il2cpp_class_get_namespace(const Il2CppClass* klass)
{
    return klass->namespaze;
}

EXPORT const Il2CppImage* il2cpp_class_get_image(const Il2CppClass* klass)
{
    return klass->image;
}

/* A generic type definition carries its arity in its name; the stand-in makes no inflated classes. */
EXPORT bool il2cpp_class_is_generic(const Il2CppClass* klass)
{
    return strchr(klass->name, '`') != NULL;
}

EXPORT bool il2cpp_class_is_inflated(const Il2CppClass* klass)
{
    (void)klass;
    return false;
}

EXPORT bool il2cpp_class_is_valuetype(const Il2CppClass* klass)
{
    const Il2CppClass* parent = klass->parent;
    return parent && strcmp(parent->image->name, "mscorlib.dll") == 0 && strcmp(parent->namespaze, "System") == 0
        && (strcmp(parent->name, "ValueType") == 0 || strcmp(parent->name, "Enum") == 0);
}

/* An instance field of the class or its parents that is an object reference, or a value that holds one. */
EXPORT bool il2cpp_class_has_references(const Il2CppClass* klass)
{
    for (size_t i = 0; i < field_count; i++)
    {
        uint32_t bits = fields[i].type->bits, code = bits >> 16 & 0xFF;
        if (fields[i].parent != klass || bits & 0x10) continue;
        if (code == TYPE_VALUETYPE ? fields[i].type->data && il2cpp_class_has_references(fields[i].type->data)
            : code == 0x0e || (code >= 0x12 && code <= 0x15) || code == 0x1c || code == 0x1d || code == 0x1e)
            return true;
    }
    return klass->parent && il2cpp_class_has_references(klass->parent);
}

/* The size without the object header. */
EXPORT int32_t il2cpp_class_value_size(const Il2CppClass* klass, uint32_t* align)
{
    if (align) *align = klass->alignment;
    return (int32_t)(klass->instance_size - HEADER);
}

/* An array of a value type holds the values; any other array holds object pointers. */
EXPORT int32_t il2cpp_class_array_element_size(const Il2CppClass* klass)
{
    return il2cpp_class_is_valuetype(klass) ? il2cpp_class_value_size(klass, NULL) : (int32_t)sizeof(void*);
}

/* The same class or one it derives from. */
EXPORT bool il2cpp_class_is_assignable_from(const Il2CppClass* klass, const Il2CppClass* oklass)
{
    for (; oklass; oklass = oklass->parent)
        if (oklass == klass)
            return true;
    return false;
}

/* A pointer type names no class here. */
EXPORT const Il2CppClass* il2cpp_class_from_type(const Il2CppType* type)
{
    return type && (type->bits >> 16 & 0xFF) != TYPE_PTR ? type->data : NULL;
}

EXPORT int il2cpp_type_get_type(const Il2CppType* type)
{
    return type->bits >> 16 & 0xFF;
}

EXPORT bool il2cpp_type_is_byref(const Il2CppType* type)
{
    return type->bits >> 29 & 1;
}

/* Class init makes the class's static storage. */
EXPORT void il2cpp_runtime_class_init(Il2CppClass* klass)
{
    if (klass && !klass->static_fields)
        klass->static_fields = calloc(klass->static_size + 1, 1);
}

EXPORT const FieldInfo* il2cpp_class_get_field_from_name(const Il2CppClass* klass, const char* name)
{
    for (size_t i = 0; i < field_count; i++)
        if (fields[i].parent == klass && strcmp(fields[i].name, name) == 0)
            return &fields[i];
    return NULL;
}

EXPORT const Il2CppType* il2cpp_field_get_type(const FieldInfo* field)
{
    return field->type;
}

/* The field's attributes (0x10 static). */
EXPORT int il2cpp_field_get_flags(const FieldInfo* field)
{
    return field->type->bits & 0xFFFF;
}

/* An instance field's offset counts the object header, a value type's too (its boxed form). */
EXPORT size_t il2cpp_field_get_offset(const FieldInfo* field)
{
    return field->offset;
}

/* argsCount -1 takes any parameter count, as in the runtime. */
EXPORT const MethodInfo* il2cpp_class_get_method_from_name(const Il2CppClass* klass, const char* name, int argsCount)
{
    load();
    for (size_t i = 0; i < method_count; i++)
        if (methods[i].klass == klass && strcmp(methods[i].name, name) == 0 && (argsCount < 0 || argsCount == methods[i].parameters))
            return &methods[i];
    return NULL;
}

EXPORT const char* il2cpp_method_get_name(const MethodInfo* method)
{
    return method ? method->name : NULL;
}

/* An object starts with its class. */
EXPORT void* il2cpp_object_new(const Il2CppClass* klass)
{
    void* object = calloc(klass->instance_size > sizeof klass ? klass->instance_size : sizeof klass, 1);
    *(const Il2CppClass**)object = klass;
    return object;
}

/* A new object of a value type holding a copy of the value. */
EXPORT void* il2cpp_value_box(const Il2CppClass* klass, const void* data)
{
    void* object = il2cpp_object_new(klass);
    memcpy((char*)object + HEADER, data, il2cpp_class_value_size(klass, NULL));
    return object;
}

EXPORT void* il2cpp_object_unbox(void* obj)
{
    return (char*)obj + HEADER;
}

EXPORT Il2CppString* il2cpp_string_new_utf16(const uint16_t* text, int32_t length)
{
    Il2CppString* string = calloc(1, sizeof *string + ((size_t)length + 1) * sizeof *text);
    string->klass = il2cpp_class_from_name(il2cpp_get_corlib(), "System", "String");
    string->length = length;
    memcpy(string->chars, text, (size_t)length * sizeof *text);
    return string;
}

EXPORT int32_t il2cpp_string_length(const Il2CppString* str)
{
    return str->length;
}

EXPORT const uint16_t* il2cpp_string_chars(const Il2CppString* str)
{
    return str->chars;
}

EXPORT const Il2CppClass* il2cpp_object_get_class(void* obj)
{
    return *(const Il2CppClass**)obj;
}

/* No method is overridden. */
EXPORT const MethodInfo* il2cpp_object_get_virtual_method(void* obj, const MethodInfo* method)
{
    (void)obj;
    return method;
}

EXPORT void il2cpp_field_get_value(void* obj, const FieldInfo* field, void* value)
{
    memcpy(value, (char*)obj + field->offset, field->size);
}

EXPORT void il2cpp_field_set_value(void* obj, const FieldInfo* field, void* value)
{
    memcpy((char*)obj + field->offset, value, field->size);
}

EXPORT void il2cpp_field_static_get_value(const FieldInfo* field, void* value)
{
    il2cpp_runtime_class_init(field->parent);
    memcpy(value, field->parent->static_fields + field->offset, field->size);
}

EXPORT void il2cpp_field_static_set_value(const FieldInfo* field, void* value)
{
    il2cpp_runtime_class_init(field->parent);
    memcpy(field->parent->static_fields + field->offset, value, field->size);
}

/* No managed body runs, so the result is always null and no exception is raised. */
EXPORT void* il2cpp_runtime_invoke(const MethodInfo* method, void* obj, void** params, void** exc)
{
    (void)method; (void)obj; (void)params;
    if (exc) *exc = NULL;
    return NULL;
}

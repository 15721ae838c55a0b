/* Stand-in for the game's native GameAssembly (the IL2CPP runtime): only the exports the start and the generated
 * interop assemblies call. It knows the assemblies, classes, fields and methods the stand-in game's metadata lists
 * (global-metadata.dat under a *_Data/il2cpp_data/Metadata folder beside this library: the magic, then one
 * tab-separated line per assembly, class, field and method, as GameHost's GameFolder writes it); an object is zeroed
 * memory of its class's instance size whose fields are read and written at their offsets; a class is a value type
 * when its parent is System.ValueType, and holds references when a field of it (or of a value field's class) does; a
 * string is an object of System.String with its length and UTF-16 characters after the header; an array is an object
 * of its array class (made on demand per element class, rank and boundedness, parent System.Array) with its bounds,
 * length and items after the header; a GC handle is an index + 1 into a table whose target reads back until freed; a
 * method's class, flags, token, return and parameter types are those its metadata line lists; il2cpp_runtime_invoke
 * answers mscorlib System.Array's runtime calls (creating, reading and writing an array, its length, rank and bounds)
 * from the array's memory and runs no other body. Built -O0 so each export starts with plain prologue instructions
 * that a detour can move. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <glob.h>
#include <limits.h>
#include <pthread.h>
#include <stdbool.h>
#include <stddef.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define EXPORT __attribute__((visibility("default")))

/* An assembly and its image are one record. */
typedef struct Il2CppImage { const char* name; } Il2CppImage;
/* A type names a class, for a pointer (PTR) or a vector (SZARRAY) the pointed-to or element type, for an ARRAY its
 * Il2CppArrayType; bits are attrs:16 type:8 num_mods:5 byref:1 pinned:1 valuetype:1, as the 2021.2+ runtime lays
 * them out. */
typedef struct Il2CppType { void* data; uint32_t bits; } Il2CppType;
typedef struct Il2CppArrayType { const Il2CppType* etype; uint8_t rank; } Il2CppArrayType;
/* An array class has its element class and rank (0 for any other class). */
typedef struct Il2CppClass
{
    const Il2CppImage* image; const char* namespaze; const char* name; const struct Il2CppClass* declaring;
    size_t instance_size, static_size; char* static_fields; const struct Il2CppClass* parent; uint32_t alignment;
    uint32_t flags; Il2CppType byval_arg; const struct Il2CppClass* element_class; uint32_t rank;
} Il2CppClass;
typedef struct FieldInfo { const char* name; Il2CppClass* parent; size_t offset, size; const Il2CppType* type; } FieldInfo;
typedef struct Il2CppString { const Il2CppClass* klass; void* monitor; int32_t length; uint16_t chars[]; } Il2CppString;
typedef struct MethodInfo
{
    const char* name; const Il2CppClass* klass; int parameters; uint32_t flags, iflags, token; bool generic;
    const Il2CppType* return_type; const Il2CppType** parameter_types;
} MethodInfo;
typedef struct Il2CppArrayBounds { size_t length; int32_t lower_bound; } Il2CppArrayBounds;
typedef struct Il2CppArray { const Il2CppClass* klass; void* monitor; Il2CppArrayBounds* bounds; size_t max_length; char items[]; } Il2CppArray;

enum { TYPE_PTR = 0x0f, TYPE_VALUETYPE = 0x11, TYPE_ARRAY = 0x14, TYPE_SZARRAY = 0x1d, HEADER = 2 * sizeof(void*) };

static Il2CppImage* images;
static Il2CppClass* classes;
static FieldInfo* fields;
static MethodInfo* methods;
static size_t image_count, class_count, field_count, method_count;
static int domain;

/* The runtime writes its own log lines through this callback; the stand-in has none to write. */
static void (*log_callback)(const char* message);

/* A type as the metadata writes it: "code:class-index", "15>" or "29>" and the pointed-to or element type, "20,rank>"
 * and the element type, any of them after "&" when byref. */
static const Il2CppType* parse_type(char* text, uint32_t attrs)
{
    Il2CppType* type = calloc(1, sizeof *type);
    bool byref = *text == '&';
    uint32_t code = (uint32_t)strtoul(text + byref, &text, 10);
    long klass = *text == ':' ? atol(text + 1) : -1;
    if (*text == ',')
    {
        Il2CppArrayType* array = calloc(1, sizeof *array);
        array->rank = (uint8_t)strtoul(text + 1, &text, 10);
        array->etype = parse_type(text + 1, 0);
        type->data = array;
    }
    else type->data = *text == '>' ? (void*)parse_type(text + 1, 0) : klass >= 0 ? (void*)&classes[klass] : NULL;
    type->bits = attrs | code << 16 | (uint32_t)byref << 29 | (uint32_t)(code == TYPE_VALUETYPE) << 31;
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
        char* part[10] = { 0 };
        for (int i = 0; i < 10 && line; i++) part[i] = strsep(&line, "\t");
        if (!part[1]) continue;
        if (strcmp(part[0], "assembly") == 0)
            images[image_count++].name = part[1];
        else if (strcmp(part[0], "class") == 0 && image_count && part[9])
        {
            long declaring = atol(part[3]), parent = atol(part[6]);
            uint32_t code = (uint32_t)strtoul(part[9], NULL, 10);
            classes[class_count] = (Il2CppClass){ &images[image_count - 1], part[1], part[2],
                declaring >= 0 ? &classes[declaring] : NULL, strtoul(part[4], NULL, 10), strtoul(part[5], NULL, 10), NULL,
                parent >= 0 ? &classes[parent] : NULL, (uint32_t)strtoul(part[7], NULL, 10), (uint32_t)strtoul(part[8], NULL, 10),
                { &classes[class_count], code << 16 | (uint32_t)(code == TYPE_VALUETYPE) << 31 }, NULL, 0 };
            class_count++;
        }
        else if (strcmp(part[0], "field") == 0 && class_count && part[5])
            fields[field_count++] = (FieldInfo){ part[1], &classes[class_count - 1], strtoul(part[2], NULL, 10),
                strtoul(part[3], NULL, 10), parse_type(part[5], (uint32_t)strtoul(part[4], NULL, 10)) };
        else if (strcmp(part[0], "method") == 0 && class_count && part[8])
        {
            MethodInfo* method = &methods[method_count++];
            *method = (MethodInfo){ part[1], &classes[class_count - 1], atoi(part[2]), (uint32_t)strtoul(part[3], NULL, 10),
                (uint32_t)strtoul(part[4], NULL, 10), (uint32_t)strtoul(part[5], NULL, 10), atoi(part[6]) != 0,
                parse_type(part[7], 0), calloc((size_t)atoi(part[2]) + 1, sizeof(Il2CppType*)) };
            for (int i = 0; i < method->parameters && part[8]; i++)
                method->parameter_types[i] = parse_type(strsep(&part[8], " "), 0);
        }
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

/* The type attributes (0x20 interface). */
EXPORT int il2cpp_class_get_flags(const Il2CppClass* klass)
{
    return (int)klass->flags;
}

EXPORT const Il2CppType* il2cpp_class_get_type(const Il2CppClass* klass)
{
    return &klass->byval_arg;
}

/* An array class's element class; any other class is its own. */
EXPORT const Il2CppClass* il2cpp_class_get_element_class(const Il2CppClass* klass)
{
    return klass->element_class ? klass->element_class : klass;
}

EXPORT int il2cpp_class_get_rank(const Il2CppClass* klass)
{
    return (int)klass->rank;
}

EXPORT uint32_t il2cpp_class_instance_size(const Il2CppClass* klass)
{
    return (uint32_t)klass->instance_size;
}

/* The size of the class's static storage. */
EXPORT int il2cpp_class_get_data_size(const Il2CppClass* klass)
{
    return (int)klass->static_size;
}

/* Made by class init. */
EXPORT void* il2cpp_class_get_static_field_data(const Il2CppClass* klass)
{
    return klass->static_fields;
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

/* An instance field of the class or its parents that is an object reference, or a value that holds one; an array's
 * items that are or hold one. */
EXPORT bool il2cpp_class_has_references(const Il2CppClass* klass)
{
    if (klass->element_class)
        return !il2cpp_class_is_valuetype(klass->element_class) || il2cpp_class_has_references(klass->element_class);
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

/* The same class or one it derives from; an array of the same rank and kind whose reference items are assignable. */
EXPORT bool il2cpp_class_is_assignable_from(const Il2CppClass* klass, const Il2CppClass* oklass)
{
    if (klass->rank && oklass->rank == klass->rank && klass->byval_arg.bits == oklass->byval_arg.bits
        && !il2cpp_class_is_valuetype(oklass->element_class))
        return il2cpp_class_is_assignable_from(klass->element_class, oklass->element_class);
    for (; oklass; oklass = oklass->parent)
        if (oklass == klass)
            return true;
    return false;
}

/* The array class of an element class and rank, made once; bounded tells a rank-1 ARRAY from a vector (SZARRAY).
 * It is named as the element with "[]" ("[*]" bounded, "[,]" for rank 2), in the element's image and namespace. */
EXPORT const Il2CppClass* il2cpp_bounded_array_class_get(const Il2CppClass* element_class, uint32_t rank, bool bounded)
{
    static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
    static struct ArrayClass { Il2CppClass klass; Il2CppArrayType array; struct ArrayClass* next; }* made;
    bounded = bounded && rank == 1;
    pthread_mutex_lock(&lock);
    struct ArrayClass* found = made;
    while (found && (found->klass.element_class != element_class || found->klass.rank != rank
        || (found->klass.byval_arg.bits >> 16 == TYPE_ARRAY) != (bounded || rank > 1)))
        found = found->next;
    if (!found)
    {
        found = calloc(1, sizeof *found);
        size_t length = strlen(element_class->name);
        char* name = calloc(length + rank + 3, 1);
        memcpy(name, element_class->name, length);
        name[length] = '[';
        memset(name + length + 1, bounded ? '*' : ',', bounded ? 1 : rank - 1);
        name[strlen(name)] = ']';
        found->array = (Il2CppArrayType){ &element_class->byval_arg, (uint8_t)rank };
        found->klass = (Il2CppClass){ element_class->image, element_class->namespaze, name, NULL, sizeof(Il2CppArray), 0,
            NULL, il2cpp_class_from_name(il2cpp_get_corlib(), "System", "Array"), sizeof(void*), 0x2101,
            { bounded || rank > 1 ? (void*)&found->array : (void*)&element_class->byval_arg,
              (uint32_t)(bounded || rank > 1 ? TYPE_ARRAY : TYPE_SZARRAY) << 16 }, element_class, rank };
        found->next = made;
        made = found;
    }
    pthread_mutex_unlock(&lock);
    return &found->klass;
}

/* A pointer type names no class here; an array type names its array class. */
EXPORT const Il2CppClass* il2cpp_class_from_type(const Il2CppType* type)
{
    uint32_t code = type ? type->bits >> 16 & 0xFF : 0;
    if (code == TYPE_SZARRAY || code == TYPE_ARRAY)
    {
        const Il2CppArrayType* array = type->data;
        const Il2CppClass* element = il2cpp_class_from_type(code == TYPE_ARRAY ? array->etype : type->data);
        return element ? il2cpp_bounded_array_class_get(element, code == TYPE_ARRAY ? array->rank : 1, code == TYPE_ARRAY) : NULL;
    }
    return type && code != TYPE_PTR ? type->data : NULL;
}

/* An array type's element class, or the class the type names. */
EXPORT const Il2CppClass* il2cpp_type_get_class_or_element_class(const Il2CppType* type)
{
    uint32_t code = type->bits >> 16 & 0xFF;
    return il2cpp_class_from_type(code == TYPE_SZARRAY ? type->data
        : code == TYPE_ARRAY ? ((const Il2CppArrayType*)type->data)->etype : type);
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

/* The iterator holds the field returned last. */
EXPORT const FieldInfo* il2cpp_class_get_fields(const Il2CppClass* klass, const FieldInfo** iter)
{
    for (size_t i = *iter ? (size_t)(*iter - fields) + 1 : 0; i < field_count; i++)
        if (fields[i].parent == klass)
            return *iter = &fields[i];
    return NULL;
}

EXPORT const char* il2cpp_field_get_name(const FieldInfo* field)
{
    return field->name;
}

EXPORT const Il2CppClass* il2cpp_field_get_parent(const FieldInfo* field)
{
    return field->parent;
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

EXPORT const Il2CppClass* il2cpp_method_get_class(const MethodInfo* method)
{
    return method->klass;
}

/* The method attributes (0x10 static, 0x40 virtual), and the implementation attributes through iflags. */
EXPORT uint32_t il2cpp_method_get_flags(const MethodInfo* method, uint32_t* iflags)
{
    if (iflags) *iflags = method->iflags;
    return method->flags;
}

EXPORT uint32_t il2cpp_method_get_token(const MethodInfo* method)
{
    return method->token;
}

EXPORT uint32_t il2cpp_method_get_param_count(const MethodInfo* method)
{
    return (uint32_t)method->parameters;
}

EXPORT const Il2CppType* il2cpp_method_get_param(const MethodInfo* method, uint32_t index)
{
    return index < (uint32_t)method->parameters ? method->parameter_types[index] : NULL;
}

EXPORT const Il2CppType* il2cpp_method_get_return_type(const MethodInfo* method)
{
    return method->return_type;
}

/* A generic method definition; the stand-in makes no inflated methods. */
EXPORT bool il2cpp_method_is_generic(const MethodInfo* method)
{
    return method->generic;
}

EXPORT bool il2cpp_method_is_inflated(const MethodInfo* method)
{
    (void)method;
    return false;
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

EXPORT uint32_t il2cpp_object_header_size(void)
{
    return HEADER;
}

/* An array of the array class's shape: its bounds (an ARRAY class's, after the items) and zeroed items; a total
 * length past INT_MAX gives NULL. */
EXPORT Il2CppArray* il2cpp_array_new_full(const Il2CppClass* array_class, const size_t* lengths, const size_t* lower_bounds)
{
    size_t total = 1, item_size = (size_t)il2cpp_class_array_element_size(array_class->element_class);
    for (uint32_t i = 0; i < array_class->rank; i++)
        if (lengths[i] > INT_MAX || (total *= lengths[i]) > INT_MAX)
            return NULL;
    bool bounded = array_class->byval_arg.bits >> 16 == TYPE_ARRAY;
    size_t items = (total * item_size + 7) & ~(size_t)7;
    Il2CppArray* array = calloc(1, sizeof *array + items + (bounded ? array_class->rank * sizeof(Il2CppArrayBounds) : 0));
    array->klass = array_class;
    array->max_length = total;
    if (bounded)
    {
        array->bounds = (Il2CppArrayBounds*)(array->items + items);
        for (uint32_t i = 0; i < array_class->rank; i++)
            array->bounds[i] = (Il2CppArrayBounds){ lengths[i], lower_bounds ? (int32_t)lower_bounds[i] : 0 };
    }
    return array;
}

/* A vector of the element class. */
EXPORT Il2CppArray* il2cpp_array_new(const Il2CppClass* element_class, size_t length)
{
    return il2cpp_array_new_full(il2cpp_bounded_array_class_get(element_class, 1, false), &length, NULL);
}

EXPORT uint32_t il2cpp_array_length(const Il2CppArray* array)
{
    return (uint32_t)array->max_length;
}

EXPORT int il2cpp_array_element_size(const Il2CppClass* array_class)
{
    return il2cpp_class_array_element_size(array_class->element_class);
}

EXPORT int il2cpp_array_object_header_size(void)
{
    return (int)offsetof(Il2CppArray, items);
}

/* The one System.RuntimeType object of each type (by kind, byref and class). */
EXPORT void* il2cpp_type_get_object(const Il2CppType* type)
{
    static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
    static struct TypeObject { const Il2CppClass* klass; void* monitor; const Il2CppType* type; struct TypeObject* next; }* made;
    pthread_mutex_lock(&lock);
    struct TypeObject* found = made;
    while (found && ((found->type->bits ^ type->bits) & 0x20FF0000 || il2cpp_class_from_type(found->type) != il2cpp_class_from_type(type)
        || ((type->bits >> 16 & 0xFF) == TYPE_PTR && found->type != type)))
        found = found->next;
    if (!found)
    {
        found = calloc(1, sizeof *found);
        *found = (struct TypeObject){ il2cpp_class_from_name(il2cpp_get_corlib(), "System", "RuntimeType"), NULL, type, made };
        made = found;
    }
    pthread_mutex_unlock(&lock);
    return found;
}

/* No collector moves or tracks objects: the store is a plain write. */
EXPORT void il2cpp_gc_wbarrier_set_field(void* obj, void** targetAddress, void* object)
{
    (void)obj;
    *targetAddress = object;
}

/* GC handles: index + 1 into a table of targets, a freed slot taken again by a later handle. */
static pthread_mutex_t handle_lock = PTHREAD_MUTEX_INITIALIZER;
static struct { void* target; bool live; }* handles;
static size_t handle_count, handle_capacity;

EXPORT uintptr_t il2cpp_gchandle_new(void* obj, bool pinned)
{
    (void)pinned;
    pthread_mutex_lock(&handle_lock);
    size_t index = 0;
    while (index < handle_count && handles[index].live) index++;
    if (index == handle_capacity)
        handles = realloc(handles, (handle_capacity = handle_capacity ? 2 * handle_capacity : 64) * sizeof *handles);
    if (index == handle_count) handle_count++;
    handles[index].target = obj;
    handles[index].live = true;
    pthread_mutex_unlock(&handle_lock);
    return index + 1;
}

/* No collector runs, so a weak handle holds its target as a strong one does. */
EXPORT uintptr_t il2cpp_gchandle_new_weakref(void* obj, bool track_resurrection)
{
    (void)track_resurrection;
    return il2cpp_gchandle_new(obj, false);
}

EXPORT void* il2cpp_gchandle_get_target(uintptr_t gchandle)
{
    pthread_mutex_lock(&handle_lock);
    void* target = gchandle && gchandle <= handle_count && handles[gchandle - 1].live ? handles[gchandle - 1].target : NULL;
    pthread_mutex_unlock(&handle_lock);
    return target;
}

EXPORT void il2cpp_gchandle_free(uintptr_t gchandle)
{
    pthread_mutex_lock(&handle_lock);
    if (gchandle && gchandle <= handle_count) handles[gchandle - 1].live = false;
    pthread_mutex_unlock(&handle_lock);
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

/* The field's value as an object: a value type's boxed copy, or the object a reference field holds (a static field's
 * from the class's static storage). */
EXPORT void* il2cpp_field_get_value_object(const FieldInfo* field, void* obj)
{
    char* at;
    if (field->type->bits & 0x10)
    {
        il2cpp_runtime_class_init(field->parent);
        at = field->parent->static_fields + field->offset;
    }
    else at = (char*)obj + field->offset;
    const Il2CppClass* klass = il2cpp_class_from_type(field->type);
    return klass && il2cpp_class_is_valuetype(klass) ? il2cpp_value_box(klass, at) : *(void**)at;
}

/* The length and lower bound of an array's dimension: a vector's are its length and 0. */
static Il2CppArrayBounds array_bounds(const Il2CppArray* array, uint32_t dimension)
{
    return array->bounds ? array->bounds[dimension] : (Il2CppArrayBounds){ array->max_length, 0 };
}

/* An index outside an array or its rank: a System.Exception object is the exception, the result null. */
static void* out_of_range(void** exc)
{
    if (exc) *exc = il2cpp_object_new(il2cpp_class_from_name(il2cpp_get_corlib(), "System", "Exception"));
    return NULL;
}

/* mscorlib's System.Array members that end in the runtime's own array support, answered from the array's memory.
 * CreateInstance(Type, Int32[] lengths, Int32[] lowerBounds) makes an array as il2cpp_array_new_full does (a vector
 * for rank 1 with lower bound 0), of the class the RuntimeType object holds after its header; GetValue(Int32[]) and
 * SetValue(Object, Int32[]) read and write the item at the indices (row-major, each less its lower bound), a value
 * type's boxed and unboxed (null zeroes it); get_Length, get_Rank, GetLength, GetLowerBound and GetUpperBound(Int32)
 * give a boxed Int32. */
static void* array_method(const MethodInfo* method, Il2CppArray* array, void** params, void** exc)
{
    const char* name = method->name;
    if (strcmp(name, "CreateInstance") == 0 && method->parameters == 3)
    {
        const Il2CppArray* lengths = params[1], * lower_bounds = params[2];
        size_t rank = lengths->max_length, sizes[rank + 1], lows[rank + 1];
        for (size_t i = 0; i < rank; i++)
        {
            sizes[i] = (size_t)((const int32_t*)lengths->items)[i];
            lows[i] = (size_t)((const int32_t*)lower_bounds->items)[i];
        }
        const Il2CppClass* element = il2cpp_class_from_type(*(const Il2CppType**)((char*)params[0] + HEADER));
        return il2cpp_array_new_full(il2cpp_bounded_array_class_get(element, (uint32_t)rank, rank && lows[0] != 0), sizes, lows);
    }
    if ((strcmp(name, "GetValue") == 0 && method->parameters == 1) || (strcmp(name, "SetValue") == 0 && method->parameters == 2))
    {
        const Il2CppArray* indices = params[method->parameters - 1];
        const Il2CppClass* element = array->klass->element_class;
        size_t index = 0, size = (size_t)il2cpp_class_array_element_size(element);
        for (uint32_t i = 0; i < array->klass->rank; i++)
        {
            Il2CppArrayBounds bounds = array_bounds(array, i);
            size_t at = (size_t)((int64_t)((const int32_t*)indices->items)[i] - bounds.lower_bound);
            if (at >= bounds.length) return out_of_range(exc);
            index = index * bounds.length + at;
        }
        char* item = array->items + index * size;
        bool value_type = il2cpp_class_is_valuetype(element);
        if (method->parameters == 1) return value_type ? il2cpp_value_box(element, item) : *(void**)item;
        if (!value_type) *(void**)item = params[0];
        else if (params[0]) memcpy(item, il2cpp_object_unbox(params[0]), size);
        else memset(item, 0, size);
        return NULL;
    }
    bool dimensional = method->parameters == 1 && (strcmp(name, "GetLength") == 0 || strcmp(name, "GetLowerBound") == 0
        || strcmp(name, "GetUpperBound") == 0);
    int32_t dimension = dimensional ? *(const int32_t*)params[0] : 0, value;
    if (dimensional && (dimension < 0 || (uint32_t)dimension >= array->klass->rank)) return out_of_range(exc);
    if (strcmp(name, "get_Length") == 0 && method->parameters == 0) value = (int32_t)array->max_length;
    else if (strcmp(name, "get_Rank") == 0 && method->parameters == 0) value = (int32_t)array->klass->rank;
    else if (dimensional)
    {
        Il2CppArrayBounds bounds = array_bounds(array, (uint32_t)dimension);
        value = strcmp(name, "GetLength") == 0 ? (int32_t)bounds.length
            : bounds.lower_bound + (strcmp(name, "GetUpperBound") == 0 ? (int32_t)bounds.length - 1 : 0);
    }
    else return NULL;
    return il2cpp_value_box(il2cpp_class_from_name(il2cpp_get_corlib(), "System", "Int32"), &value);
}

/* mscorlib's System.Array members are the runtime's own (array_method); any other method runs no body: its result is
 * null and no exception is raised. */
EXPORT void* il2cpp_runtime_invoke(const MethodInfo* method, void* obj, void** params, void** exc)
{
    if (exc) *exc = NULL;
    return method && method->klass == il2cpp_class_from_name(il2cpp_get_corlib(), "System", "Array")
        ? array_method(method, obj, params, exc) : NULL;
}

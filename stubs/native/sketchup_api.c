/* Stand-in for SketchUp's C SDK (SketchUpAPI2), the functions Imports/SketchUpAPI2/API.cs imports. SketchUp's
 * .skp format is not readable here, so SUModelCreateFromFile reads a model from a small text file instead
 * ("skpt"; one item a line, '#' starts a comment, names run to the end of the line):
 *   skpt 1                                          first line; a higher version gives SU_ERROR_MODEL_VERSION
 *   model <name>
 *   layer <visible 0|1> <name>                      layer 0 is the default layer "Layer0"; these are 1, 2, ...
 *   material <r> <g> <b> <a> <transparent 0|1> <name>     colored materials 0, 1, ... (bytes 0-255)
 *   definition <internal 0|1> <name>                component definitions and group definitions share the
 *   groupdef <name>                                 numbering 0, 1, ...; the lines up to "end" are their entities
 *   end
 *   face <layer> <front> <back> <hidden 0|1> <n> x y z ...     planar convex polygon (materials -1 = none)
 *   instance <definition> <layer> <material> <hidden> t0 .. t15 <name>   t: SUTransformation, column-major
 *   group <definition> <layer> <material> <hidden> t0 .. t15 <name>
 * Other lines make the file invalid (SU_ERROR_MODEL_INVALID); an unreadable file gives SU_ERROR_SERIALIZATION.
 * Faces are fan-triangulated; texture coordinates are the face plane's (s, t, 1). No textures or images. Refs are
 * pointers into the model, valid until SUModelRelease. Drawing elements and entities are the same pointer. */
#include <math.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define EXPORT __attribute__((visibility("default")))

typedef enum {
    SU_ERROR_NONE = 0, SU_ERROR_NULL_POINTER_INPUT = 1, SU_ERROR_INVALID_INPUT = 2, SU_ERROR_NULL_POINTER_OUTPUT = 3,
    SU_ERROR_OVERWRITE_VALID = 5, SU_ERROR_SERIALIZATION = 7, SU_ERROR_NO_DATA = 9, SU_ERROR_MODEL_INVALID = 12,
    SU_ERROR_MODEL_VERSION = 13
} SUResult;

typedef struct { double x, y, z; } SUPoint3D;
typedef struct { double u, v, q; } SUUVQ;
typedef struct { unsigned char r, g, b, a; } SUColor;

enum { K_FACE = 1, K_INSTANCE, K_GROUP, K_DEFINITION };

typedef struct Layer { char *name; int visible; } Layer;
typedef struct Mat { char *name; SUColor color; int transparent; } Mat;
typedef struct Elem { int kind; Layer *layer; Mat *material; int hidden; } Elem;
typedef struct Vertex { SUPoint3D p; } Vertex;
typedef struct Face { Elem e; Mat *front, *back; size_t n; Vertex *v; SUPoint3D normal; } Face;
struct Def;
typedef struct Inst { Elem e; struct Def *def; double t[16]; char *name; } Inst;
typedef struct Entities { Face **faces; size_t nf; Inst **inst; size_t ni; Inst **groups; size_t ng; } Entities;
typedef struct Def { Elem e; char *name; int internal, isgroup; Entities ents; } Def;
typedef struct Model { char *name; Layer **layers; size_t nl; Mat **mats; size_t nm; Def **defs; size_t nd; Entities ents; } Model;
typedef struct Str { uint16_t *s; size_t n; } Str;
typedef struct MeshHelper { Face *face; size_t nv; SUPoint3D *v, *front, *back, *normals; size_t ntri; size_t *idx; } MeshHelper;
typedef struct UVHelper { Face *face; } UVHelper;
typedef struct ImageRep { int unused; } ImageRep;

#define PUSH(arr, n, item) do { arr = realloc(arr, ((n) + 1) * sizeof(*(arr))); arr[(n)++] = (item); } while (0)
#define COPY_OUT(src, count, len, out, copied) do { size_t c_ = (count) < (len) ? (count) : (len); \
    if (!(out) || !(copied)) return SU_ERROR_NULL_POINTER_OUTPUT; \
    memcpy((out), (src), c_ * sizeof(*(out))); *(copied) = c_; return SU_ERROR_NONE; } while (0)

EXPORT void SUInitialize(void) {}

/* ---- strings (UTF-16 inside, names come from UTF-8) ---- */

static void str_set_utf8(Str *s, const char *t)
{
    size_t len = strlen(t), n = 0, i = 0;
    uint16_t *out = malloc((len + 1) * 2 * sizeof(uint16_t));
    while (i < len) {
        unsigned c = (unsigned char)t[i], cp, extra = 0;
        if (c < 0x80) cp = c; else if ((c >> 5) == 6) { cp = c & 0x1F; extra = 1; }
        else if ((c >> 4) == 14) { cp = c & 0x0F; extra = 2; } else { cp = c & 0x07; extra = 3; }
        i++;
        while (extra-- && i < len) cp = (cp << 6) | ((unsigned char)t[i++] & 0x3F);
        if (cp >= 0x10000) { cp -= 0x10000; out[n++] = 0xD800 | (cp >> 10); out[n++] = 0xDC00 | (cp & 0x3FF); }
        else out[n++] = (uint16_t)cp;
    }
    free(s->s);
    s->s = out;
    s->n = n;
}

static SUResult str_out(Str *s, const char *t)
{
    if (!s) return SU_ERROR_INVALID_INPUT;
    str_set_utf8(s, t ? t : "");
    return SU_ERROR_NONE;
}

EXPORT SUResult SUStringCreate(Str **ref)
{
    if (!ref) return SU_ERROR_NULL_POINTER_OUTPUT;
    if (*ref) return SU_ERROR_OVERWRITE_VALID;
    *ref = calloc(1, sizeof(Str));
    return SU_ERROR_NONE;
}

EXPORT SUResult SUStringRelease(Str **ref)
{
    if (!ref || !*ref) return SU_ERROR_NULL_POINTER_INPUT;
    free((*ref)->s);
    free(*ref);
    *ref = NULL;
    return SU_ERROR_NONE;
}

EXPORT SUResult SUStringSetFromUTF16(Str *s, const uint16_t *text)
{
    if (!s) return SU_ERROR_INVALID_INPUT;
    if (!text) return SU_ERROR_NULL_POINTER_INPUT;
    size_t n = 0;
    while (text[n]) n++;
    free(s->s);
    s->s = malloc((n + 1) * sizeof(uint16_t));
    memcpy(s->s, text, n * sizeof(uint16_t));
    s->n = n;
    return SU_ERROR_NONE;
}

EXPORT SUResult SUStringCreateFromUTF16(Str **ref, const uint16_t *text)
{
    SUResult r = SUStringCreate(ref);
    return r != SU_ERROR_NONE ? r : SUStringSetFromUTF16(*ref, text);
}

EXPORT SUResult SUStringGetUTF16Length(Str *s, size_t *length)
{
    if (!s) return SU_ERROR_INVALID_INPUT;
    if (!length) return SU_ERROR_NULL_POINTER_OUTPUT;
    *length = s->n;
    return SU_ERROR_NONE;
}

EXPORT SUResult SUStringGetUTF16(Str *s, size_t len, uint16_t *out, size_t *copied)
{
    if (!s) return SU_ERROR_INVALID_INPUT;
    COPY_OUT(s->s, s->n, len, out, copied);
}

/* ---- reading the model file ---- */

static char *dup_rest(const char *p)
{
    while (*p == ' ' || *p == '\t') p++;
    size_t n = strlen(p);
    while (n && (p[n - 1] == '\n' || p[n - 1] == '\r' || p[n - 1] == ' ' || p[n - 1] == '\t')) n--;
    char *s = malloc(n + 1);
    memcpy(s, p, n);
    s[n] = 0;
    return s;
}

static int num(const char **p, double *out)
{
    char *end;
    *out = strtod(*p, &end);
    if (end == *p) return 0;
    *p = end;
    return 1;
}

static int inum(const char **p, long *out)
{
    double d;
    if (!num(p, &d) || d != floor(d)) return 0;
    *out = (long)d;
    return 1;
}

static void free_entities(Entities *e)
{
    for (size_t i = 0; i < e->nf; i++) { free(e->faces[i]->v); free(e->faces[i]); }
    for (size_t i = 0; i < e->ni; i++) { free(e->inst[i]->name); free(e->inst[i]); }
    for (size_t i = 0; i < e->ng; i++) { free(e->groups[i]->name); free(e->groups[i]); }
    free(e->faces); free(e->inst); free(e->groups);
}

static void free_model(Model *m)
{
    for (size_t i = 0; i < m->nl; i++) { free(m->layers[i]->name); free(m->layers[i]); }
    for (size_t i = 0; i < m->nm; i++) { free(m->mats[i]->name); free(m->mats[i]); }
    for (size_t i = 0; i < m->nd; i++) { free_entities(&m->defs[i]->ents); free(m->defs[i]->name); free(m->defs[i]); }
    free_entities(&m->ents);
    free(m->layers); free(m->mats); free(m->defs); free(m->name); free(m);
}

static Layer *layer_at(Model *m, long i) { return i >= 0 && (size_t)i < m->nl ? m->layers[i] : NULL; }

static int mat_at(Model *m, long i, Mat **out)
{
    if (i == -1) { *out = NULL; return 1; }
    if (i < 0 || (size_t)i >= m->nm) return 0;
    *out = m->mats[i];
    return 1;
}

static void face_normal(Face *f)
{
    double x = 0, y = 0, z = 0;
    for (size_t i = 0; i < f->n; i++) {   /* Newell's method */
        SUPoint3D a = f->v[i].p, b = f->v[(i + 1) % f->n].p;
        x += (a.y - b.y) * (a.z + b.z);
        y += (a.z - b.z) * (a.x + b.x);
        z += (a.x - b.x) * (a.y + b.y);
    }
    double l = sqrt(x * x + y * y + z * z);
    f->normal.x = l > 0 ? x / l : 0;
    f->normal.y = l > 0 ? y / l : 0;
    f->normal.z = l > 0 ? z / l : 1;
}

static int parse_line(Model *m, Def **current, const char *line)
{
    const char *p = line;
    char word[32];
    int used;
    if (sscanf(p, "%31s%n", word, &used) != 1 || word[0] == '#') return 1;
    p += used;
    Entities *ents = *current ? &(*current)->ents : &m->ents;
    long a, b, c, h, n;
    if (!strcmp(word, "model")) { free(m->name); m->name = dup_rest(p); return 1; }
    if (!strcmp(word, "layer")) {
        if (!inum(&p, &a)) return 0;
        Layer *l = calloc(1, sizeof(Layer));
        l->visible = a != 0;
        l->name = dup_rest(p);
        PUSH(m->layers, m->nl, l);
        return 1;
    }
    if (!strcmp(word, "material")) {
        long rgba[4], t;
        for (int i = 0; i < 4; i++) if (!inum(&p, &rgba[i]) || rgba[i] < 0 || rgba[i] > 255) return 0;
        if (!inum(&p, &t)) return 0;
        Mat *mt = calloc(1, sizeof(Mat));
        mt->color = (SUColor){ (unsigned char)rgba[0], (unsigned char)rgba[1], (unsigned char)rgba[2], (unsigned char)rgba[3] };
        mt->transparent = t != 0;
        mt->name = dup_rest(p);
        PUSH(m->mats, m->nm, mt);
        return 1;
    }
    if (!strcmp(word, "definition") || !strcmp(word, "groupdef")) {
        if (*current) return 0;
        Def *d = calloc(1, sizeof(Def));
        d->e.kind = K_DEFINITION;
        d->e.layer = m->layers[0];
        d->isgroup = word[0] == 'g';
        if (!d->isgroup && !inum(&p, &a)) { free(d); return 0; }
        d->internal = d->isgroup ? 1 : a != 0;
        d->name = dup_rest(p);
        PUSH(m->defs, m->nd, d);
        *current = d;
        return 1;
    }
    if (!strcmp(word, "end")) { if (!*current) return 0; *current = NULL; return 1; }
    if (!strcmp(word, "face")) {
        Mat *front, *back;
        if (!inum(&p, &a) || !inum(&p, &b) || !inum(&p, &c) || !inum(&p, &h) || !inum(&p, &n)) return 0;
        if (!layer_at(m, a) || !mat_at(m, b, &front) || !mat_at(m, c, &back) || n < 3) return 0;
        Face *f = calloc(1, sizeof(Face));
        f->e = (Elem){ K_FACE, layer_at(m, a), front, h != 0 };
        f->front = front;
        f->back = back;
        f->n = (size_t)n;
        f->v = calloc((size_t)n, sizeof(Vertex));
        for (long i = 0; i < n; i++)
            if (!num(&p, &f->v[i].p.x) || !num(&p, &f->v[i].p.y) || !num(&p, &f->v[i].p.z)) { free(f->v); free(f); return 0; }
        face_normal(f);
        PUSH(ents->faces, ents->nf, f);
        return 1;
    }
    if (!strcmp(word, "instance") || !strcmp(word, "group")) {
        Mat *mt;
        int group = word[0] == 'g';
        if (!inum(&p, &a) || !inum(&p, &b) || !inum(&p, &c) || !inum(&p, &h)) return 0;
        if (a < 0 || (size_t)a >= m->nd || m->defs[a]->isgroup != group || m->defs[a] == *current) return 0;
        if (!layer_at(m, b) || !mat_at(m, c, &mt)) return 0;
        Inst *in = calloc(1, sizeof(Inst));
        in->e = (Elem){ group ? K_GROUP : K_INSTANCE, layer_at(m, b), mt, h != 0 };
        in->def = m->defs[a];
        for (int i = 0; i < 16; i++) if (!num(&p, &in->t[i])) { free(in); return 0; }
        in->name = dup_rest(p);
        if (group) PUSH(ents->groups, ents->ng, in); else PUSH(ents->inst, ents->ni, in);
        return 1;
    }
    return 0;
}

EXPORT SUResult SUModelCreateFromFile(Model **ref, const char *path)
{
    if (!ref) return SU_ERROR_NULL_POINTER_OUTPUT;
    if (*ref) return SU_ERROR_OVERWRITE_VALID;
    if (!path) return SU_ERROR_NULL_POINTER_INPUT;
    FILE *file = fopen(path, "r");
    if (!file) return SU_ERROR_SERIALIZATION;
    char line[65536];
    int version = 0;
    if (!fgets(line, sizeof line, file) || sscanf(line, "skpt %d", &version) != 1 || version < 1) {
        fclose(file);
        return SU_ERROR_MODEL_INVALID;
    }
    if (version > 1) { fclose(file); return SU_ERROR_MODEL_VERSION; }
    Model *m = calloc(1, sizeof(Model));
    m->name = dup_rest("");
    Layer *l0 = calloc(1, sizeof(Layer));
    l0->name = dup_rest("Layer0");
    l0->visible = 1;
    PUSH(m->layers, m->nl, l0);
    Def *current = NULL;
    int ok = 1;
    while (ok && fgets(line, sizeof line, file)) ok = parse_line(m, &current, line);
    fclose(file);
    if (!ok || current) { free_model(m); return SU_ERROR_MODEL_INVALID; }
    *ref = m;
    return SU_ERROR_NONE;
}

/* ---- model ---- */

EXPORT SUResult SUModelRelease(Model **ref)
{
    if (!ref || !*ref) return SU_ERROR_NULL_POINTER_INPUT;
    free_model(*ref);
    *ref = NULL;
    return SU_ERROR_NONE;
}

EXPORT SUResult SUModelGetEntities(Model *m, Entities **out)
{
    if (!m) return SU_ERROR_INVALID_INPUT;
    if (!out) return SU_ERROR_NULL_POINTER_OUTPUT;
    *out = &m->ents;
    return SU_ERROR_NONE;
}

EXPORT SUResult SUModelGetName(Model *m, Str **name) { return m ? str_out(name ? *name : NULL, m->name) : SU_ERROR_INVALID_INPUT; }

static size_t count_defs(Model *m, int group)
{
    size_t n = 0;
    for (size_t i = 0; i < m->nd; i++) n += m->defs[i]->isgroup == group;
    return n;
}

static SUResult get_defs(Model *m, int group, size_t len, Def **out, size_t *copied)
{
    if (!m) return SU_ERROR_INVALID_INPUT;
    if (!out || !copied) return SU_ERROR_NULL_POINTER_OUTPUT;
    size_t n = 0;
    for (size_t i = 0; i < m->nd && n < len; i++) if (m->defs[i]->isgroup == group) out[n++] = m->defs[i];
    *copied = n;
    return SU_ERROR_NONE;
}

EXPORT SUResult SUModelGetNumComponentDefinitions(Model *m, size_t *n)
{
    if (!m) return SU_ERROR_INVALID_INPUT;
    if (!n) return SU_ERROR_NULL_POINTER_OUTPUT;
    *n = count_defs(m, 0);
    return SU_ERROR_NONE;
}
EXPORT SUResult SUModelGetComponentDefinitions(Model *m, size_t len, Def **out, size_t *copied) { return get_defs(m, 0, len, out, copied); }

EXPORT SUResult SUModelGetNumGroupDefinitions(Model *m, size_t *n)
{
    if (!m) return SU_ERROR_INVALID_INPUT;
    if (!n) return SU_ERROR_NULL_POINTER_OUTPUT;
    *n = count_defs(m, 1);
    return SU_ERROR_NONE;
}
EXPORT SUResult SUModelGetGroupDefinitions(Model *m, size_t len, Def **out, size_t *copied) { return get_defs(m, 1, len, out, copied); }

/* The faces of a model file are already oriented (counter-clockwise seen from the front) and not split, so
 * there is nothing to turn or merge. */
EXPORT SUResult SUModelOrientFacesConsistently(Model *m, int recurse) { return m ? SU_ERROR_NONE : SU_ERROR_INVALID_INPUT; }
EXPORT SUResult SUModelMergeCoplanarFaces(Model *m) { return m ? SU_ERROR_NONE : SU_ERROR_INVALID_INPUT; }

EXPORT SUResult SUModelGetDefaultLayer(Model *m, Layer **out)
{
    if (!m) return SU_ERROR_INVALID_INPUT;
    if (!out) return SU_ERROR_NULL_POINTER_OUTPUT;
    *out = m->layers[0];
    return SU_ERROR_NONE;
}

EXPORT SUResult SUModelGetNumLayers(Model *m, size_t *n)
{
    if (!m) return SU_ERROR_INVALID_INPUT;
    if (!n) return SU_ERROR_NULL_POINTER_OUTPUT;
    *n = m->nl;
    return SU_ERROR_NONE;
}
EXPORT SUResult SUModelGetLayers(Model *m, size_t len, Layer **out, size_t *copied)
{
    if (!m) return SU_ERROR_INVALID_INPUT;
    COPY_OUT(m->layers, m->nl, len, out, copied);
}

/* ---- layers ---- */

EXPORT SUResult SULayerGetVisibility(Layer *l, int *visible)
{
    if (!l) return SU_ERROR_INVALID_INPUT;
    if (!visible) return SU_ERROR_NULL_POINTER_OUTPUT;
    *visible = l->visible;
    return SU_ERROR_NONE;
}
EXPORT SUResult SULayerGetName(Layer *l, Str **name) { return l ? str_out(name ? *name : NULL, l->name) : SU_ERROR_INVALID_INPUT; }

/* ---- drawing elements / entities (one pointer, the kind tells what it is) ---- */

static void *as_kind(void *e, int kind) { return e && ((Elem *)e)->kind == kind ? e : NULL; }

EXPORT void *SUDrawingElementToEntity(void *e) { return e; }
EXPORT void *SUDrawingElementFromEntity(void *e) { return e; }

EXPORT SUResult SUDrawingElementGetHidden(Elem *e, int *hidden)
{
    if (!e) return SU_ERROR_INVALID_INPUT;
    if (!hidden) return SU_ERROR_NULL_POINTER_OUTPUT;
    *hidden = e->hidden;
    return SU_ERROR_NONE;
}

EXPORT SUResult SUDrawingElementGetLayer(Elem *e, Layer **layer)
{
    if (!e) return SU_ERROR_INVALID_INPUT;
    if (!layer) return SU_ERROR_NULL_POINTER_OUTPUT;
    *layer = e->layer;
    return SU_ERROR_NONE;
}

EXPORT SUResult SUDrawingElementGetMaterial(Elem *e, Mat **material)
{
    if (!e) return SU_ERROR_INVALID_INPUT;
    if (!material) return SU_ERROR_NULL_POINTER_OUTPUT;
    *material = e->material;
    return e->material ? SU_ERROR_NONE : SU_ERROR_NO_DATA;
}

EXPORT void *SUComponentDefinitionToEntity(Def *d) { return d; }
EXPORT void *SUComponentDefinitionToDrawingElement(Def *d) { return d; }
EXPORT void *SUComponentDefinitionFromEntity(void *e) { return as_kind(e, K_DEFINITION); }
EXPORT void *SUComponentDefinitionFromDrawingElement(void *e) { return as_kind(e, K_DEFINITION); }
EXPORT SUResult SUComponentDefinitionGetName(Def *d, Str **name) { return d ? str_out(name ? *name : NULL, d->name) : SU_ERROR_INVALID_INPUT; }

EXPORT SUResult SUComponentDefinitionGetEntities(Def *d, Entities **out)
{
    if (!d) return SU_ERROR_INVALID_INPUT;
    if (!out) return SU_ERROR_NULL_POINTER_OUTPUT;
    *out = &d->ents;
    return SU_ERROR_NONE;
}

EXPORT SUResult SUComponentDefinitionIsInternal(Def *d, int *internal)
{
    if (!d) return SU_ERROR_INVALID_INPUT;
    if (!internal) return SU_ERROR_NULL_POINTER_OUTPUT;
    *internal = d->internal;
    return SU_ERROR_NONE;
}

static Inst *as_instance(void *e) { return e && (((Elem *)e)->kind == K_INSTANCE || ((Elem *)e)->kind == K_GROUP) ? e : NULL; }

EXPORT void *SUComponentInstanceToEntity(Inst *i) { return i; }
EXPORT void *SUComponentInstanceToDrawingElement(Inst *i) { return i; }
EXPORT void *SUComponentInstanceFromDrawingElement(void *e) { return as_instance(e); }
EXPORT void *SUComponentInstanceFromEntity(void *e) { return as_instance(e); }
EXPORT SUResult SUComponentInstanceGetName(Inst *i, Str **name) { return i ? str_out(name ? *name : NULL, i->name) : SU_ERROR_INVALID_INPUT; }

EXPORT SUResult SUComponentInstanceGetTransform(Inst *i, double *t)
{
    if (!i) return SU_ERROR_INVALID_INPUT;
    if (!t) return SU_ERROR_NULL_POINTER_OUTPUT;
    memcpy(t, i->t, sizeof i->t);
    return SU_ERROR_NONE;
}

EXPORT SUResult SUComponentInstanceGetDefinition(Inst *i, Def **def)
{
    if (!i) return SU_ERROR_INVALID_INPUT;
    if (!def) return SU_ERROR_NULL_POINTER_OUTPUT;
    *def = i->def;
    return SU_ERROR_NONE;
}

EXPORT void *SUGroupToEntity(Inst *g) { return g; }
EXPORT void *SUGroupToDrawingElement(Inst *g) { return g; }
EXPORT void *SUGroupToComponentInstance(Inst *g) { return g; }
EXPORT SUResult SUGroupGetDefinition(Inst *g, Def **def) { return as_kind(g, K_GROUP) ? SUComponentInstanceGetDefinition(g, def) : SU_ERROR_INVALID_INPUT; }

/* ---- entities ---- */

#define COUNT_FN(name, field) EXPORT SUResult name(Entities *e, size_t *n) \
    { if (!e) return SU_ERROR_INVALID_INPUT; if (!n) return SU_ERROR_NULL_POINTER_OUTPUT; *n = e->field; return SU_ERROR_NONE; }
COUNT_FN(SUEntitiesGetNumFaces, nf)
COUNT_FN(SUEntitiesGetNumInstances, ni)
COUNT_FN(SUEntitiesGetNumGroups, ng)

EXPORT SUResult SUEntitiesGetFaces(Entities *e, size_t len, Face **out, size_t *copied) { if (!e) return SU_ERROR_INVALID_INPUT; COPY_OUT(e->faces, e->nf, len, out, copied); }
EXPORT SUResult SUEntitiesGetInstances(Entities *e, size_t len, Inst **out, size_t *copied) { if (!e) return SU_ERROR_INVALID_INPUT; COPY_OUT(e->inst, e->ni, len, out, copied); }
EXPORT SUResult SUEntitiesGetGroups(Entities *e, size_t len, Inst **out, size_t *copied) { if (!e) return SU_ERROR_INVALID_INPUT; COPY_OUT(e->groups, e->ng, len, out, copied); }

EXPORT SUResult SUEntitiesGetNumImages(Entities *e, size_t *n)
{
    if (!e) return SU_ERROR_INVALID_INPUT;
    if (!n) return SU_ERROR_NULL_POINTER_OUTPUT;
    *n = 0;
    return SU_ERROR_NONE;
}

EXPORT SUResult SUEntitiesGetImages(Entities *e, size_t len, void **out, size_t *copied)
{
    if (!e) return SU_ERROR_INVALID_INPUT;
    if (!copied) return SU_ERROR_NULL_POINTER_OUTPUT;
    *copied = 0;
    return SU_ERROR_NONE;
}

/* ---- faces and vertices ---- */

EXPORT void *SUFaceToEntity(Face *f) { return f; }
EXPORT void *SUFaceToDrawingElement(Face *f) { return f; }
EXPORT void *SUFaceFromEntity(void *e) { return as_kind(e, K_FACE); }

EXPORT SUResult SUFaceGetNumVertices(Face *f, size_t *n)
{
    if (!f) return SU_ERROR_INVALID_INPUT;
    if (!n) return SU_ERROR_NULL_POINTER_OUTPUT;
    *n = f->n;
    return SU_ERROR_NONE;
}

EXPORT SUResult SUFaceGetVertices(Face *f, size_t len, Vertex **out, size_t *copied)
{
    if (!f) return SU_ERROR_INVALID_INPUT;
    if (!out || !copied) return SU_ERROR_NULL_POINTER_OUTPUT;
    size_t n = f->n < len ? f->n : len;
    for (size_t i = 0; i < n; i++) out[i] = &f->v[i];
    *copied = n;
    return SU_ERROR_NONE;
}

EXPORT SUResult SUFaceGetNormal(Face *f, SUPoint3D *normal)
{
    if (!f) return SU_ERROR_INVALID_INPUT;
    if (!normal) return SU_ERROR_NULL_POINTER_OUTPUT;
    *normal = f->normal;
    return SU_ERROR_NONE;
}

static SUResult face_material(Face *f, Mat *m, Mat **out)
{
    if (!f) return SU_ERROR_INVALID_INPUT;
    if (!out) return SU_ERROR_NULL_POINTER_OUTPUT;
    *out = m;
    return m ? SU_ERROR_NONE : SU_ERROR_NO_DATA;
}
EXPORT SUResult SUFaceGetFrontMaterial(Face *f, Mat **out) { return face_material(f, f ? f->front : NULL, out); }
EXPORT SUResult SUFaceGetBackMaterial(Face *f, Mat **out) { return face_material(f, f ? f->back : NULL, out); }

EXPORT SUResult SUFaceGetUVHelper(Face *f, int front, int back, void *textureWriter, UVHelper **out)
{
    if (!f) return SU_ERROR_INVALID_INPUT;
    if (!out) return SU_ERROR_NULL_POINTER_OUTPUT;
    if (*out) return SU_ERROR_OVERWRITE_VALID;
    *out = calloc(1, sizeof(UVHelper));
    (*out)->face = f;
    return SU_ERROR_NONE;
}

EXPORT SUResult SUVertexGetPosition(Vertex *v, SUPoint3D *p)
{
    if (!v) return SU_ERROR_INVALID_INPUT;
    if (!p) return SU_ERROR_NULL_POINTER_OUTPUT;
    *p = v->p;
    return SU_ERROR_NONE;
}

/* Texture coordinates of a point of a face: its coordinates in the plane the face is most nearly parallel to. */
static SUPoint3D plane_coords(const Face *f, SUPoint3D p)
{
    double ax = fabs(f->normal.x), ay = fabs(f->normal.y), az = fabs(f->normal.z);
    SUPoint3D r = { 0, 0, 1 };
    if (az >= ax && az >= ay) { r.x = p.x; r.y = p.y; }
    else if (ay >= ax) { r.x = p.x; r.y = p.z; }
    else { r.x = p.y; r.y = p.z; }
    return r;
}

/* ---- mesh helper ---- */

EXPORT SUResult SUMeshHelperCreate(MeshHelper **out, Face *f)
{
    if (!f) return SU_ERROR_INVALID_INPUT;
    if (!out) return SU_ERROR_NULL_POINTER_OUTPUT;
    if (*out) return SU_ERROR_OVERWRITE_VALID;
    MeshHelper *h = calloc(1, sizeof(MeshHelper));
    h->face = f;
    h->nv = f->n;
    h->v = malloc(f->n * sizeof(SUPoint3D));
    h->front = malloc(f->n * sizeof(SUPoint3D));
    h->back = malloc(f->n * sizeof(SUPoint3D));
    h->normals = malloc(f->n * sizeof(SUPoint3D));
    for (size_t i = 0; i < f->n; i++) {
        h->v[i] = f->v[i].p;
        h->front[i] = h->back[i] = plane_coords(f, f->v[i].p);
        h->normals[i] = f->normal;
    }
    h->ntri = f->n >= 3 ? f->n - 2 : 0;
    h->idx = malloc(h->ntri * 3 * sizeof(size_t));
    for (size_t t = 0; t < h->ntri; t++) {
        h->idx[t * 3] = 0;
        h->idx[t * 3 + 1] = t + 1;
        h->idx[t * 3 + 2] = t + 2;
    }
    *out = h;
    return SU_ERROR_NONE;
}

EXPORT SUResult SUMeshHelperRelease(MeshHelper **ref)
{
    if (!ref || !*ref) return SU_ERROR_NULL_POINTER_INPUT;
    MeshHelper *h = *ref;
    free(h->v); free(h->front); free(h->back); free(h->normals); free(h->idx); free(h);
    *ref = NULL;
    return SU_ERROR_NONE;
}

EXPORT SUResult SUMeshHelperGetNumTriangles(MeshHelper *h, size_t *n)
{
    if (!h) return SU_ERROR_INVALID_INPUT;
    if (!n) return SU_ERROR_NULL_POINTER_OUTPUT;
    *n = h->ntri;
    return SU_ERROR_NONE;
}

EXPORT SUResult SUMeshHelperGetNumVertices(MeshHelper *h, size_t *n)
{
    if (!h) return SU_ERROR_INVALID_INPUT;
    if (!n) return SU_ERROR_NULL_POINTER_OUTPUT;
    *n = h->nv;
    return SU_ERROR_NONE;
}

EXPORT SUResult SUMeshHelperGetVertexIndices(MeshHelper *h, size_t len, size_t *out, size_t *copied) { if (!h) return SU_ERROR_INVALID_INPUT; COPY_OUT(h->idx, h->ntri * 3, len, out, copied); }
EXPORT SUResult SUMeshHelperGetVertices(MeshHelper *h, size_t len, SUPoint3D *out, size_t *copied) { if (!h) return SU_ERROR_INVALID_INPUT; COPY_OUT(h->v, h->nv, len, out, copied); }
EXPORT SUResult SUMeshHelperGetFrontSTQCoords(MeshHelper *h, size_t len, SUPoint3D *out, size_t *copied) { if (!h) return SU_ERROR_INVALID_INPUT; COPY_OUT(h->front, h->nv, len, out, copied); }
EXPORT SUResult SUMeshHelperGetBackSTQCoords(MeshHelper *h, size_t len, SUPoint3D *out, size_t *copied) { if (!h) return SU_ERROR_INVALID_INPUT; COPY_OUT(h->back, h->nv, len, out, copied); }
EXPORT SUResult SUMeshHelperGetNormals(MeshHelper *h, size_t len, SUPoint3D *out, size_t *copied) { if (!h) return SU_ERROR_INVALID_INPUT; COPY_OUT(h->normals, h->nv, len, out, copied); }

/* ---- materials (colored only) and textures (none) ---- */

EXPORT SUResult SUMaterialGetName(Mat *m, Str **name) { return m ? str_out(name ? *name : NULL, m->name) : SU_ERROR_INVALID_INPUT; }

EXPORT SUResult SUMaterialGetType(Mat *m, int *type)
{
    if (!m) return SU_ERROR_INVALID_INPUT;
    if (!type) return SU_ERROR_NULL_POINTER_OUTPUT;
    *type = 0; /* SUMaterialType_Colored */
    return SU_ERROR_NONE;
}

EXPORT SUResult SUMaterialGetColorizeType(Mat *m, int *type)
{
    if (!m) return SU_ERROR_INVALID_INPUT;
    if (!type) return SU_ERROR_NULL_POINTER_OUTPUT;
    *type = 0; /* SUMaterialColorizeType_Shift */
    return SU_ERROR_NONE;
}

EXPORT SUResult SUMaterialGetColor(Mat *m, SUColor *color)
{
    if (!m) return SU_ERROR_INVALID_INPUT;
    if (!color) return SU_ERROR_NULL_POINTER_OUTPUT;
    *color = m->color;
    return SU_ERROR_NONE;
}

EXPORT SUResult SUMaterialGetTexture(Mat *m, void **texture)
{
    if (!m) return SU_ERROR_INVALID_INPUT;
    if (!texture) return SU_ERROR_NULL_POINTER_OUTPUT;
    *texture = NULL;
    return SU_ERROR_NO_DATA;
}

EXPORT SUResult SUMaterialIsDrawnTransparent(Mat *m, int *transparent)
{
    if (!m) return SU_ERROR_INVALID_INPUT;
    if (!transparent) return SU_ERROR_NULL_POINTER_OUTPUT;
    *transparent = m->transparent || m->color.a < 255;
    return SU_ERROR_NONE;
}

/* No material has a texture, so no texture ref is ever valid. */
EXPORT SUResult SUTextureGetImageRep(void *t, ImageRep **rep) { return SU_ERROR_INVALID_INPUT; }
EXPORT SUResult SUTextureGetColorizedImageRep(void *t, ImageRep **rep) { return SU_ERROR_INVALID_INPUT; }
EXPORT SUResult SUTextureGetDimensions(void *t, size_t *w, size_t *h, double *s, double *tt) { return SU_ERROR_INVALID_INPUT; }
EXPORT SUResult SUTextureGetFileName(void *t, Str **name) { return SU_ERROR_INVALID_INPUT; }

/* ---- image reps (always empty: nothing here has pixels) ---- */

EXPORT SUResult SUImageRepCreate(ImageRep **out)
{
    if (!out) return SU_ERROR_NULL_POINTER_OUTPUT;
    if (*out) return SU_ERROR_OVERWRITE_VALID;
    *out = calloc(1, sizeof(ImageRep));
    return SU_ERROR_NONE;
}

EXPORT SUResult SUImageRepRelease(ImageRep **ref)
{
    if (!ref || !*ref) return SU_ERROR_NULL_POINTER_INPUT;
    free(*ref);
    *ref = NULL;
    return SU_ERROR_NONE;
}

EXPORT SUResult SUImageRepGetPixelDimensions(ImageRep *r, size_t *w, size_t *h)
{
    if (!r) return SU_ERROR_INVALID_INPUT;
    if (!w || !h) return SU_ERROR_NULL_POINTER_OUTPUT;
    *w = *h = 0;
    return SU_ERROR_NONE;
}

EXPORT SUResult SUImageRepGetDataSize(ImageRep *r, size_t *size, size_t *bpp)
{
    if (!r) return SU_ERROR_INVALID_INPUT;
    if (!size || !bpp) return SU_ERROR_NULL_POINTER_OUTPUT;
    *size = 0;
    *bpp = 32;
    return SU_ERROR_NONE;
}

EXPORT SUResult SUImageRepGetDataAsColors(ImageRep *r, SUColor *colors)
{
    if (!r) return SU_ERROR_INVALID_INPUT;
    return colors ? SU_ERROR_NONE : SU_ERROR_NULL_POINTER_OUTPUT;
}

/* ---- UV helper ---- */

EXPORT SUResult SUUVHelperRelease(UVHelper **ref)
{
    if (!ref || !*ref) return SU_ERROR_NULL_POINTER_INPUT;
    free(*ref);
    *ref = NULL;
    return SU_ERROR_NONE;
}

static SUResult uvq(UVHelper *h, const SUPoint3D *p, SUUVQ *out)
{
    if (!h || !p) return SU_ERROR_INVALID_INPUT;
    if (!out) return SU_ERROR_NULL_POINTER_OUTPUT;
    SUPoint3D c = plane_coords(h->face, *p);
    out->u = c.x;
    out->v = c.y;
    out->q = 1;
    return SU_ERROR_NONE;
}
EXPORT SUResult SUUVHelperGetFrontUVQ(UVHelper *h, const SUPoint3D *p, SUUVQ *out) { return uvq(h, p, out); }
EXPORT SUResult SUUVHelperGetBackUVQ(UVHelper *h, const SUPoint3D *p, SUUVQ *out) { return uvq(h, p, out); }

/* ---- images (a model file has none, so no image ref is ever valid) ---- */

EXPORT SUResult SUImageGetTransform(void *i, double *t) { return SU_ERROR_INVALID_INPUT; }
EXPORT SUResult SUImageGetDimensions(void *i, double *w, double *h) { return SU_ERROR_INVALID_INPUT; }
EXPORT SUResult SUImageGetImageRep(void *i, ImageRep **rep) { return SU_ERROR_INVALID_INPUT; }
EXPORT SUResult SUImageGetFileName(void *i, Str **name) { return SU_ERROR_INVALID_INPUT; }
EXPORT void *SUImageToDrawingElement(void *i) { return i; }

/* Stand-in for the project's "WSAssimpHelper": builds an aiScene (nodes, meshes, materials, metadata) from the
 * program for Debian's libassimp to export. Built as lib/libassimp.so, the library name the program imports;
 * it needs the real libassimp.so.5, so aiExportScene, aiGetLegalString and aiGetVersionMajor/Minor resolve there.
 * Everything is allocated with malloc and owned by the scene it is set on; aiSceneFree frees the whole tree. */
#include <stdlib.h>
#include <string.h>
#include <assimp/scene.h>
#include <assimp/material.h>
#include <assimp/metadata.h>

#define EXPORT __attribute__((visibility("default")))

static void set_string(struct aiString *s, const char *text)
{
    size_t n = text ? strlen(text) : 0;
    if (n >= MAXLEN) n = MAXLEN - 1;
    s->length = (ai_uint32)n;
    memcpy(s->data, text ? text : "", n);
    s->data[n] = 0;
}

EXPORT void WildAssimpHelperVersion(unsigned int *major, unsigned int *minor)
{
    *major = 1;
    *minor = 0;
}

/* ---- metadata ---- */

EXPORT struct aiMetadata *aiMetadataAlloc(unsigned int count)
{
    struct aiMetadata *m = calloc(1, sizeof *m);
    if (!m) return NULL;
    m->mNumProperties = count;
    if (count) {
        m->mKeys = calloc(count, sizeof *m->mKeys);
        m->mValues = calloc(count, sizeof *m->mValues);
        if (!m->mKeys || !m->mValues) { free(m->mKeys); free(m->mValues); free(m); return NULL; }
    }
    return m;
}

EXPORT struct aiMetadata *aiMetadataFree(struct aiMetadata *m)
{
    if (!m) return NULL;
    for (unsigned int i = 0; i < m->mNumProperties; i++) free(m->mValues[i].mData);
    free(m->mKeys);
    free(m->mValues);
    free(m);
    return NULL;
}

EXPORT int aiMetadataSetString(struct aiMetadata *m, unsigned int index, const char *key, const char *value)
{
    if (!m || index >= m->mNumProperties || !key) return 0;
    struct aiString *v = malloc(sizeof *v);
    if (!v) return 0;
    set_string(v, value);
    set_string(&m->mKeys[index], key);
    free(m->mValues[index].mData);
    m->mValues[index].mType = AI_AISTRING;
    m->mValues[index].mData = v;
    return 1;
}

EXPORT int aiMetadataAddString(struct aiMetadata *m, const char *key, const char *value)
{
    if (!m || !key) return 0;
    unsigned int n = m->mNumProperties + 1;
    struct aiString *keys = realloc(m->mKeys, n * sizeof *keys);
    if (!keys) return 0;
    m->mKeys = keys;
    struct aiMetadataEntry *values = realloc(m->mValues, n * sizeof *values);
    if (!values) return 0;
    m->mValues = values;
    values[n - 1].mType = AI_AISTRING;
    values[n - 1].mData = NULL;
    m->mNumProperties = n;
    return aiMetadataSetString(m, n - 1, key, value);
}

/* ---- nodes ---- */

EXPORT int aiNodeSize(void) { return (int)sizeof(struct aiNode); }

EXPORT struct aiNode *aiNodeAlloc(void)
{
    struct aiNode *n = calloc(1, sizeof *n);
    if (n) n->mTransformation.a1 = n->mTransformation.b2 = n->mTransformation.c3 = n->mTransformation.d4 = 1;
    return n;
}

EXPORT void aiNodefree(struct aiNode *n)
{
    if (!n) return;
    for (unsigned int i = 0; i < n->mNumChildren; i++) aiNodefree(n->mChildren[i]);
    free(n->mChildren);
    free(n->mMeshes);
    aiMetadataFree(n->mMetaData);
    free(n);
}

EXPORT void aiNodeSetName(struct aiNode *n, const char *name) { set_string(&n->mName, name); }

EXPORT void aiNodeSetMetadata(struct aiNode *n, struct aiMetadata *m)
{
    if (n->mMetaData != m) aiMetadataFree(n->mMetaData);
    n->mMetaData = m;
}

EXPORT void aiNodeAddChildren(struct aiNode *n, int count, struct aiNode **children)
{
    if (count <= 0) return;
    struct aiNode **all = realloc(n->mChildren, (n->mNumChildren + (unsigned int)count) * sizeof *all);
    if (!all) return;
    for (int i = 0; i < count; i++) {
        all[n->mNumChildren + i] = children[i];
        children[i]->mParent = n;
    }
    n->mChildren = all;
    n->mNumChildren += (unsigned int)count;
}

EXPORT int aiNodeSetMeshIndices(struct aiNode *n, int count, const int *indices)
{
    unsigned int *meshes = NULL;
    if (count > 0) {
        meshes = malloc((size_t)count * sizeof *meshes);
        if (!meshes) return 0;
        for (int i = 0; i < count; i++) meshes[i] = (unsigned int)indices[i];
    }
    free(n->mMeshes);
    n->mMeshes = meshes;
    n->mNumMeshes = count > 0 ? (unsigned int)count : 0;
    return 1;
}

EXPORT void aiNodeSetTransform(struct aiNode *n, struct aiMatrix4x4 m) { n->mTransformation = m; }

/* ---- meshes ---- */

EXPORT int aiMeshSize(void) { return (int)sizeof(struct aiMesh); }

EXPORT struct aiMesh *aiMeshAlloc(void) { return calloc(1, sizeof(struct aiMesh)); }

static void free_mesh_data(struct aiMesh *m)
{
    for (unsigned int i = 0; i < m->mNumFaces; i++) free(m->mFaces[i].mIndices);
    free(m->mFaces);
    free(m->mVertices);
    free(m->mNormals);
    for (int i = 0; i < AI_MAX_NUMBER_OF_TEXTURECOORDS; i++) free(m->mTextureCoords[i]);
    for (int i = 0; i < AI_MAX_NUMBER_OF_COLOR_SETS; i++) free(m->mColors[i]);
}

EXPORT void aiMeshFree(struct aiMesh *m)
{
    if (!m) return;
    free_mesh_data(m);
    free(m);
}

EXPORT void aiMeshSetMaterialIndex(struct aiMesh *m, int index) { m->mMaterialIndex = (unsigned int)index; }

EXPORT int aiMeshSetPrimitives(struct aiMesh *m, int primCount, int indicesPerPrim, const int *indices)
{
    if (primCount < 0 || indicesPerPrim <= 0) return 0;
    struct aiFace *faces = calloc(primCount ? (size_t)primCount : 1, sizeof *faces);
    if (!faces) return 0;
    for (int f = 0; f < primCount; f++) {
        faces[f].mNumIndices = (unsigned int)indicesPerPrim;
        faces[f].mIndices = malloc((size_t)indicesPerPrim * sizeof(unsigned int));
        if (!faces[f].mIndices) {
            for (int g = 0; g < f; g++) free(faces[g].mIndices);
            free(faces);
            return 0;
        }
        for (int i = 0; i < indicesPerPrim; i++) faces[f].mIndices[i] = (unsigned int)indices[f * indicesPerPrim + i];
    }
    for (unsigned int i = 0; i < m->mNumFaces; i++) free(m->mFaces[i].mIndices);
    free(m->mFaces);
    m->mFaces = faces;
    m->mNumFaces = (unsigned int)primCount;
    m->mPrimitiveTypes = indicesPerPrim == 1 ? aiPrimitiveType_POINT : indicesPerPrim == 2 ? aiPrimitiveType_LINE
                       : indicesPerPrim == 3 ? aiPrimitiveType_TRIANGLE : aiPrimitiveType_POLYGON;
    return 1;
}

/* positions and normals: 3 floats each; texcoords: 2 floats; colors: 4 floats; any but positions may be NULL */
EXPORT int aiMeshSetVertices(struct aiMesh *m, int count, const float *positions, const float *normals,
                             const float *texcoords, const float *colors)
{
    if (count < 0 || !positions) return 0;
    size_t n = count ? (size_t)count : 1;
    struct aiVector3D *v = malloc(n * sizeof *v), *nrm = normals ? malloc(n * sizeof *nrm) : NULL;
    struct aiVector3D *uv = texcoords ? malloc(n * sizeof *uv) : NULL;
    struct aiColor4D *c = colors ? malloc(n * sizeof *c) : NULL;
    if (!v || (normals && !nrm) || (texcoords && !uv) || (colors && !c)) { free(v); free(nrm); free(uv); free(c); return 0; }
    for (int i = 0; i < count; i++) {
        v[i].x = positions[3 * i]; v[i].y = positions[3 * i + 1]; v[i].z = positions[3 * i + 2];
        if (nrm) { nrm[i].x = normals[3 * i]; nrm[i].y = normals[3 * i + 1]; nrm[i].z = normals[3 * i + 2]; }
        if (uv) { uv[i].x = texcoords[2 * i]; uv[i].y = texcoords[2 * i + 1]; uv[i].z = 0; }
        if (c) { c[i].r = colors[4 * i]; c[i].g = colors[4 * i + 1]; c[i].b = colors[4 * i + 2]; c[i].a = colors[4 * i + 3]; }
    }
    free(m->mVertices); free(m->mNormals); free(m->mTextureCoords[0]); free(m->mColors[0]);
    m->mVertices = v;
    m->mNormals = nrm;
    m->mTextureCoords[0] = uv;
    m->mNumUVComponents[0] = uv ? 2 : 0;
    m->mColors[0] = c;
    m->mNumVertices = (unsigned int)count;
    return 1;
}

/* ---- materials ---- */

EXPORT struct aiMaterial *aiMaterialAlloc(void) { return calloc(1, sizeof(struct aiMaterial)); }

EXPORT void aiMaterialFree(struct aiMaterial *mat)
{
    if (!mat) return;
    for (unsigned int i = 0; i < mat->mNumProperties; i++) {
        free(mat->mProperties[i]->mData);
        free(mat->mProperties[i]);
    }
    free(mat->mProperties);
    free(mat);
}

/* adds the property, or replaces one with the same key, semantic and index (as aiMaterial::AddBinaryProperty) */
EXPORT int aiMaterialAddBinaryProperty(struct aiMaterial *mat, const void *data, int size, const char *key,
                                       int type, int index, int typeInfo)
{
    if (!mat || !key || size <= 0) return 0;
    struct aiMaterialProperty *p = calloc(1, sizeof *p);
    if (!p) return 0;
    p->mData = malloc((size_t)size);
    if (!p->mData) { free(p); return 0; }
    memcpy(p->mData, data, (size_t)size);
    p->mDataLength = (unsigned int)size;
    p->mType = (enum aiPropertyTypeInfo)typeInfo;
    p->mSemantic = (unsigned int)type;
    p->mIndex = (unsigned int)index;
    set_string(&p->mKey, key);

    for (unsigned int i = 0; i < mat->mNumProperties; i++) {
        struct aiMaterialProperty *q = mat->mProperties[i];
        if (q->mSemantic == p->mSemantic && q->mIndex == p->mIndex && strcmp(q->mKey.data, p->mKey.data) == 0) {
            free(q->mData);
            free(q);
            mat->mProperties[i] = p;
            return 1;
        }
    }
    if (mat->mNumProperties == mat->mNumAllocated) {
        unsigned int cap = mat->mNumAllocated ? mat->mNumAllocated * 2 : 8;
        struct aiMaterialProperty **all = realloc(mat->mProperties, cap * sizeof *all);
        if (!all) { free(p->mData); free(p); return 0; }
        mat->mProperties = all;
        mat->mNumAllocated = cap;
    }
    mat->mProperties[mat->mNumProperties++] = p;
    return 1;
}

/* ---- scene ---- */

EXPORT struct aiScene *aiSceneAlloc(void) { return calloc(1, sizeof(struct aiScene)); }

EXPORT void aiSceneFree(struct aiScene *s)
{
    if (!s) return;
    aiNodefree(s->mRootNode);
    for (unsigned int i = 0; i < s->mNumMeshes; i++) aiMeshFree(s->mMeshes[i]);
    free(s->mMeshes);
    for (unsigned int i = 0; i < s->mNumMaterials; i++) aiMaterialFree(s->mMaterials[i]);
    free(s->mMaterials);
    aiMetadataFree(s->mMetaData);
    free(s);
}

EXPORT void aiSceneSetRoot(struct aiScene *s, struct aiNode *root) { s->mRootNode = root; }

EXPORT void aiSceneSetMetadata(struct aiScene *s, struct aiMetadata *m)
{
    if (s->mMetaData != m) aiMetadataFree(s->mMetaData);
    s->mMetaData = m;
}

EXPORT int aiSceneSetMeshes(struct aiScene *s, int count, struct aiMesh **meshes)
{
    if (count < 0) return 0;
    struct aiMesh **all = malloc((count ? (size_t)count : 1) * sizeof *all);
    if (!all) return 0;
    memcpy(all, meshes, (size_t)count * sizeof *all);
    free(s->mMeshes);
    s->mMeshes = all;
    s->mNumMeshes = (unsigned int)count;
    return 1;
}

EXPORT int aiSceneSetMaterials(struct aiScene *s, int count, struct aiMaterial **materials)
{
    if (count < 0) return 0;
    struct aiMaterial **all = malloc((count ? (size_t)count : 1) * sizeof *all);
    if (!all) return 0;
    memcpy(all, materials, (size_t)count * sizeof *all);
    free(s->mMaterials);
    s->mMaterials = all;
    s->mNumMaterials = (unsigned int)count;
    return 1;
}

/* Mirrors the scene along z (Unity's left-handed space <-> assimp's right-handed one): positions and normals get
 * z negated, each node transform M becomes S*M*S with S = diag(1,1,-1), and faces are wound the other way so that
 * they keep facing outwards. */
static void flip_node(struct aiNode *n)
{
    struct aiMatrix4x4 *t = &n->mTransformation;
    t->a3 = -t->a3; t->b3 = -t->b3; t->d3 = -t->d3;
    t->c1 = -t->c1; t->c2 = -t->c2; t->c4 = -t->c4;
    for (unsigned int i = 0; i < n->mNumChildren; i++) flip_node(n->mChildren[i]);
}

EXPORT void aiScene_FlipHandednessZ(struct aiScene *s)
{
    if (!s) return;
    for (unsigned int i = 0; i < s->mNumMeshes; i++) {
        struct aiMesh *m = s->mMeshes[i];
        for (unsigned int v = 0; v < m->mNumVertices; v++) {
            m->mVertices[v].z = -m->mVertices[v].z;
            if (m->mNormals) m->mNormals[v].z = -m->mNormals[v].z;
        }
        for (unsigned int f = 0; f < m->mNumFaces; f++) {
            unsigned int *ix = m->mFaces[f].mIndices, k = m->mFaces[f].mNumIndices;
            for (unsigned int a = 0, b = k ? k - 1 : 0; a < b; a++, b--) { unsigned int t = ix[a]; ix[a] = ix[b]; ix[b] = t; }
        }
    }
    if (s->mRootNode) flip_node(s->mRootNode);
}

/*
 * Stand-in for the native bridge to the DorveLio renderer (a renderer, not rebuilt), built as
 * libdorvelio_rhino_plugin.dylib. Each call it receives becomes one text line, the call's name and
 * its arguments (arrays in brackets, then their count), written to the output that is open:
 * - openFile(path) ... closeFile(): that file, so an exported .bip holds the scene as these lines.
 * - connect(model) ... disconnect(): the running DorveLio is stood in for by the file that the
 *   environment variable DORVELIO_LIVE names; unset, no DorveLio runs and connect fails. Its scene
 *   was empty when that file was absent or empty at connect.
 * Calls made while no output is open (setMeterScale, setActiveCam) are kept and written first when
 * one opens; a failed connect drops them.
 */
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <sys/stat.h>

/* Doubles keep 15 significant digits and floats 7, so a value prints as it was sent. */
#define D "%.15g"
#define F "%.7g"

static FILE *output;
static char *pendingText;
static size_t pendingSize;
static FILE *pending;
static int sceneWasEmpty;

static FILE *sink(void)
{
    if (output != NULL)
        return output;
    if (pending == NULL)
        pending = open_memstream(&pendingText, &pendingSize);
    return pending;
}

static void dropPending(void)
{
    if (pending != NULL) {
        fclose(pending);
        free(pendingText);
        pending = NULL;
        pendingText = NULL;
    }
}

static void emit(const char *format, ...)
{
    va_list args;
    va_start(args, format);
    vfprintf(sink(), format, args);
    va_end(args);
    fputc('\n', sink());
}

/* Opens the output and writes the kept calls first. */
static int openOutput(const char *path, const char *mode)
{
    output = fopen(path, mode);
    if (output == NULL) {
        dropPending();
        return 0;
    }
    if (pending != NULL) {
        fflush(pending);
        fwrite(pendingText, 1, pendingSize, output);
        dropPending();
    }
    return 1;
}

static void closeOutput(const char *call)
{
    emit("%s", call);
    if (output != NULL)
        fclose(output);
    output = NULL;
}

static void emitFloats(const char *call, const float *values, int count)
{
    fprintf(sink(), "%s [", call);
    for (int i = 0; i < count; ++i)
        fprintf(sink(), i ? " " F : F, values[i]);
    fprintf(sink(), "] %d\n", count);
}

static void emitDoubles(const char *call, const double *values, int count, const char *end)
{
    fprintf(sink(), "%s [", call);
    for (int i = 0; i < count; ++i)
        fprintf(sink(), i ? " " D : D, values[i]);
    fprintf(sink(), "] %d%s", count, end);
}

int setActiveCam(const char *name) { emit("setActiveCam %s", name); return 1; }

int connect(const char *modelName)
{
    const char *live = getenv("DORVELIO_LIVE");
    struct stat scene;
    if (live == NULL) {
        dropPending();
        return 0;
    }
    sceneWasEmpty = stat(live, &scene) != 0 || scene.st_size == 0;
    if (!openOutput(live, "a"))
        return 0;
    emit("connect %s", modelName);
    return 1;
}

int wasEmpty(void) { emit("wasEmpty %d", sceneWasEmpty); return sceneWasEmpty; }
void disconnect(void) { closeOutput("disconnect"); }
void openFile(const char *fileName)
{
    if (openOutput(fileName, "w"))
        emit("openFile %s", fileName);
}
void closeFile(void) { closeOutput("closeFile"); }

void beginGroup(const char *name) { emit("beginGroup %s", name); }
void endGroup(void) { emit("endGroup"); }
void setFlags(unsigned int flags) { emit("setFlags 0x%x", flags); }

void beginTriangleObject(const char *name) { emit("beginTriangleObject %s", name); }
void endTriangleObject(void) { emit("endTriangleObject"); }
void addVertices(const float *vertices, int count) { emitFloats("addVertices", vertices, count); }
void addNormals(const float *normals, int count) { emitFloats("addNormals", normals, count); }
void addUvs(const float *uvs, int count) { emitFloats("addUvs", uvs, count); }

void addIndices(const int *indices, int count)
{
    fprintf(sink(), "addIndices [");
    for (int i = 0; i < count; ++i)
        fprintf(sink(), i ? " %d" : "%d", indices[i]);
    fprintf(sink(), "] %d\n", count);
}

void beginNURBSObject(const char *name) { emit("beginNURBSObject %s", name); }
void endNURBSObject(void) { emit("endNURBSObject"); }

void setNURBSParams(double uMin, double uMax, double vMin, double vMax, int uOrder, int vOrder)
{
    emit("setNURBSParams " D " " D " " D " " D " %d %d", uMin, uMax, vMin, vMax, uOrder, vOrder);
}

void addSurfaceKnots(const double *uKnots, int uCount, const double *vKnots, int vCount)
{
    emitDoubles("addSurfaceKnots", uKnots, uCount, "");
    emitDoubles("", vKnots, vCount, "\n");
}

void addSurfaceControlPoint(double x, double y, double z, double w)
{
    emit("addSurfaceControlPoint " D " " D " " D " " D, x, y, z, w);
}

void addTrimCount(int count) { emit("addTrimCount %d", count); }
void addTrimInside(int inside) { emit("addTrimInside %d", inside); }
void addTrimOrder(int order) { emit("addTrimOrder %d", order); }
void addTrimKnots(const double *knots, int count) { emitDoubles("addTrimKnots", knots, count, "\n"); }
void addTrimDomain(double min, double max) { emit("addTrimDomain " D " " D, min, max); }
void addTrimControlPoint(double x, double y, double w) { emit("addTrimControlPoint " D " " D " " D, x, y, w); }

void setMaterialName(const char *name) { emit("setMaterialName %s", name); }
void setDiffuse(float r, float g, float b) { emit("setDiffuse " F " " F " " F, r, g, b); }
void setSpecular(float r, float g, float b) { emit("setSpecular " F " " F " " F, r, g, b); }
void setDiffuseTexture(const char *file) { emit("setDiffuseTexture %s", file); }
void setBumpTexture(const char *file) { emit("setBumpTexture %s", file); }
void setOpacityTexture(const char *file) { emit("setOpacityTexture %s", file); }
void setDiffuseTextureScale(float u, float v) { emit("setDiffuseTextureScale " F " " F, u, v); }
void setBumpTextureScale(float u, float v) { emit("setBumpTextureScale " F " " F, u, v); }
void setOpacityTextureScale(float u, float v) { emit("setOpacityTextureScale " F " " F, u, v); }

void setMeterScale(float scale) { emit("setMeterScale " F, scale); }

void beginCamera(const char *name) { emit("beginCamera %s", name); }
void setLocation(double x, double y, double z) { emit("setLocation " D " " D " " D, x, y, z); }
void setDirection(double x, double y, double z) { emit("setDirection " D " " D " " D, x, y, z); }
void setUp(double x, double y, double z) { emit("setUp " D " " D " " D, x, y, z); }
void setFov(double fov) { emit("setFov " D, fov); }
void setProjection(int ortho) { emit("setProjection %d", ortho); }
void endCamera(void) { emit("endCamera"); }

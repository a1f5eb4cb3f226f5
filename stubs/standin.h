/* Plain stand-in: what the stand-ins for the two native inspection engines, asiCncWrapper.c and
 * torlaViaWrapper.c, both do. The real engines are a CAD system that can't be had here. This one
 * has no geometry: it reads a model file as text, counts its STEP entities, keeps the settings it
 * is given and writes plain files. Each stand-in includes it once and so exports the functions
 * below that both wrappers declare alike; an inspector's result pointer is the inspector itself,
 * whose first member is its Model. */
#ifndef STANDIN_H
#define STANDIN_H

#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

/* The one status code recorded: the model file can't be read or is empty. */
#define STATUS_CANNOT_READ 1

/* OutputSolidFmt flags: STEP, STEP featured, glTF, glTF featured. */
#define SOLID_FMT_ALL 15

#define JSON_BOOL(x) ((x) ? "true" : "false")

/* A model file and what its inspection found. */
typedef struct
{
  char*  filename;
  char*  text;        /* the file's text once read well; NULL before or when bad */
  int    hasDoc;      /* the text stands as the document */
  int    releaseDoc;
  int    updateDoc;
  int    bad;
  char*  badReason;
  int    bodies;
  int    faces;
  double elapsed;
  int    statusCodes[1];
  int    numStatusCodes;
} Model;

/* A growing string. */
typedef struct
{
  char*  s;
  size_t n;
} Buf;

static void put(Buf* b, const char* fmt, ...)
{
  va_list args, again;
  va_start(args, fmt);
  va_copy(again, args);
  int k = vsnprintf(NULL, 0, fmt, args);
  b->s = realloc(b->s, b->n + k + 1);
  vsnprintf(b->s + b->n, k + 1, fmt, again);
  b->n += k;
  va_end(again);
  va_end(args);
}

/* A JSON string, or null. */
static void putString(Buf* b, const char* s)
{
  if (!s)
  {
    put(b, "null");
    return;
  }
  put(b, "\"");
  for (; *s; ++s)
  {
    if (*s == '"' || *s == '\\')
      put(b, "\\%c", *s);
    else if ((unsigned char) *s < 0x20)
      put(b, "\\u%04x", *s);
    else
      put(b, "%c", *s);
  }
  put(b, "\"");
}

static int countWord(const char* text, const char* word)
{
  int n = 0;
  for (const char* p = text; (p = strstr(p, word)); p += strlen(word))
    ++n;
  return n;
}

static int isGood(const Model* m)
{
  return m->text != NULL;
}

static void modelInit(Model* m, const char* filename)
{
  m->filename = strdup(filename ? filename : "");
}

static void modelFree(Model* m)
{
  free(m->filename);
  free(m->text);
  free(m->badReason);
}

/* Reads the model file; false when it can't be read or is empty. */
static int modelPerform(Model* m)
{
  struct timespec start, end;
  clock_gettime(CLOCK_MONOTONIC, &start);
  free(m->text);
  free(m->badReason);
  m->text = m->badReason = NULL;
  m->hasDoc = m->bodies = m->faces = m->numStatusCodes = 0;

  FILE* f = fopen(m->filename, "rb");
  if (f)
  {
    long n = fseek(f, 0, SEEK_END) == 0 ? ftell(f) : -1;
    rewind(f);
    if (n > 0 && (m->text = malloc(n + 1)) && fread(m->text, 1, n, f) == (size_t) n)
      m->text[n] = '\0';
    else
    {
      free(m->text);
      m->text = NULL;
    }
    fclose(f);
  }

  m->bad = !isGood(m);
  if (m->bad)
  {
    Buf reason = {0};
    put(&reason, "cannot read the model file %s", m->filename);
    m->badReason = reason.s;
    m->statusCodes[m->numStatusCodes++] = STATUS_CANNOT_READ;
  }
  else
  {
    m->bodies = countWord(m->text, "MANIFOLD_SOLID_BREP");
    m->faces  = countWord(m->text, "ADVANCED_FACE");
    m->hasDoc = !m->releaseDoc;
  }

  clock_gettime(CLOCK_MONOTONIC, &end);
  m->elapsed = (end.tv_sec - start.tv_sec) + (end.tv_nsec - start.tv_nsec) / 1e9;
  return !m->bad;
}

/* Opens the JSON object with what every result has; the caller adds its settings and closes it. */
static void modelJson(Buf* b, const Model* m)
{
  put(b, "{\"filename\": ");
  putString(b, m->filename);
  put(b, ", \"ok\": %s, \"badReason\": ", JSON_BOOL(!m->bad));
  putString(b, m->badReason);
  put(b, ", \"bodies\": %d, \"statusCodes\": [", m->bodies);
  for (int i = 0; i < m->numStatusCodes; ++i)
    put(b, "%s%d", i ? ", " : "", m->statusCodes[i]);
  put(b, "], \"releaseDocument\": %s, \"updateDocument\": %s", JSON_BOOL(m->releaseDoc), JSON_BOOL(m->updateDoc));
}

static int writeFile(const char* path, const char* data)
{
  FILE* f = fopen(path, "wb");
  if (!f)
    return 0;
  int ok = fputs(data, f) >= 0;
  return (fclose(f) == 0) && ok;
}

/* Writes dir/base+suffix. */
static int writeNamed(const char* dir, const char* base, const char* suffix, const char* data)
{
  Buf path = {0};
  put(&path, "%s/%s%s", dir, base, suffix);
  int ok = writeFile(path.s, data);
  free(path.s);
  return ok;
}

/* One file per flag in fmt: STEP files hold the model text, glTF files a minimal glTF whose one
 * node has the given scale. */
static int dumpSolids(const Model* m, const char* dir, const char* base, int fmt, double scale)
{
  static const char* suffixes[] = { ".step", "_featured.step", ".gltf", "_featured.gltf" };
  Buf gltf = {0};
  put(&gltf, "{\"asset\": {\"version\": \"2.0\"}, \"scene\": 0, \"scenes\": [{\"nodes\": [0]}], \"nodes\": [{\"name\": ");
  putString(&gltf, base);
  put(&gltf, ", \"scale\": [%.15g, %.15g, %.15g]}]}\n", scale, scale, scale);
  int ok = isGood(m) && (fmt & SOLID_FMT_ALL);
  for (int i = 0; ok && i < 4; ++i)
    if (fmt & (1 << i))
      ok = writeNamed(dir, base, suffixes[i], i < 2 ? m->text : gltf.s);
  free(gltf.s);
  return ok;
}

/* dumpSolids for each body, named base_1, base_2, ... */
static int dumpBodies(const Model* m, const char* dir, const char* base, int fmt, double scale)
{
  int ok = isGood(m) && (fmt & SOLID_FMT_ALL);
  for (int i = 1; ok && i <= m->bodies; ++i)
  {
    Buf name = {0};
    put(&name, "%s_%d", base, i);
    ok = dumpSolids(m, dir, name.s, fmt, scale);
    free(name.s);
  }
  return ok;
}

/* A blank (white) w x h binary PPM image. */
static int dumpImage(const char* path, int w, int h)
{
  if (w < 1 || h < 1)
    return 0;
  FILE* f = fopen(path, "wb");
  if (!f)
    return 0;
  fprintf(f, "P6\n%d %d\n255\n", w, h);
  for (long i = 0; i < 3L * w * h; ++i)
    fputc(255, f);
  return fclose(f) == 0;
}

/* ------------------------------------------------------------------------------------------------
 * Exported alike by both stand-ins
 * ------------------------------------------------------------------------------------------------ */

void* Inspector_GetResult(Model* m)          { return m; }
void* Inspector_GetAssemblyDoc(Model* m)     { return m->hasDoc ? m->text : NULL; }
void  Inspector_SetReleaseDocument(Model* m, int on) { m->releaseDoc = on; }
int   Inspector_IsReleaseDocument(Model* m)  { return m->releaseDoc; }
void  Inspector_ReleaseDocument(Model* m)    { m->hasDoc = 0; }
void  Inspector_SetUpdateDocument(Model* m, int on)  { m->updateDoc = on; }
int   Inspector_IsUpdateDocument(Model* m)   { return m->updateDoc; }

int Inspector_DumpImage(Model* m, const char* imgFilename, int width, int height)
{
  (void) m;
  return dumpImage(imgFilename, width, height);
}

/* Both results good, with the same body and face counts; the stand-in has nothing to hold to the
 * tolerances. */
int InspectFileResult_Match(Model* actual, Model* ref, double linToler, double angTolerRad)
{
  (void) linToler;
  (void) angTolerRad;
  return isGood(actual) && isGood(ref) && actual->bodies == ref->bodies && actual->faces == ref->faces;
}

int InspectFileResult_DumpAssembly(Model* m, const char* dirname, const char* basename, int fmt)
{
  return dumpSolids(m, dirname, basename, fmt, 1.0);
}

int         InspectFileResult_IsMultiBody(Model* m) { return m->bodies > 1; }
int         InspectFileResult_IsBad(Model* m)       { return m->bad; }
const char* InspectFileResult_BadReason(Model* m)   { return m->badReason; }
const char* InspectFileResult_Filename(Model* m)    { return m->filename; }

#endif

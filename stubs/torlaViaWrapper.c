/* Plain stand-in for the native library torlaViaWrapper, the sheet-metal inspection engine, which
 * is a CAD system that can't be had here. It exports the functions that torlaVia's Inspector and
 * InspectFileResult declare; it has no geometry and answers from the model file's text and the
 * settings given (see standin.h). */
#include "standin.h"

/* The wrapper's FuncDoubleDoubleDouble: a bend's radius and thickness give its K factor. */
typedef double (*KFactorFunc)(double radius, double thickness);

/* Passed by value; the layout of the wrapper's ProfileParams. */
typedef struct
{
  double Allowance;
  int    SliceSamples;
  int    Bins;
} ProfileParams;

typedef struct
{
  Model         model;   /* first: the result pointer is the inspector */
  int           refSeedFaceId;
  KFactorFunc   kFactorFunc;
  double        kFactor; /* what kFactorFunc returned in the last Perform */
  int           recognizeProfiles;
  ProfileParams profileParams;
  int           recognizeBentPipes;
  int           findWeldings;
  int           simulateBending;
  double        maxEngravingDepth;
  double        parallelBendToler;
  double        angDeviationForPerpendicularCuts;
  int           convertFlatToPolylines;
  int           extractSegmentsInfo;
  const char*   unit;
  double        unitScale;
} Inspector;

/* The first word found in the model text gives its length unit and the scale to millimetres;
 * an inch model names millimetres in its conversion, so INCH comes first. */
static const struct { const char* word; const char* unit; double scale; } units[] =
{
  { "INCH", "inch", 25.4 }, { ".MILLI.", "mm", 1 }, { ".CENTI.", "cm", 10 }, { ".METRE.", "m", 1000 }, { "", "", 1 }
};

static char* dumpJSON(const Inspector* in, int dumpAAG, int dumpSegments)
{
  Buf b = {0};
  modelJson(&b, &in->model);
  put(&b, ", \"refSeedFaceId\": %d, \"recognizeProfiles\": %s"
          ", \"profileParams\": {\"allowance\": %.15g, \"sliceSamples\": %d, \"bins\": %d}"
          ", \"recognizeBentPipes\": %s, \"findWeldings\": %s, \"simulateBending\": %s"
          ", \"maxEngravingDepth\": %.15g, \"parallelBendToler\": %.15g, \"angDeviationForPerpendicularCuts\": %.15g"
          ", \"convertFlatToPolylines\": %s, \"extractSegmentsInfo\": %s",
      in->refSeedFaceId, JSON_BOOL(in->recognizeProfiles),
      in->profileParams.Allowance, in->profileParams.SliceSamples, in->profileParams.Bins,
      JSON_BOOL(in->recognizeBentPipes), JSON_BOOL(in->findWeldings), JSON_BOOL(in->simulateBending),
      in->maxEngravingDepth, in->parallelBendToler, in->angDeviationForPerpendicularCuts,
      JSON_BOOL(in->convertFlatToPolylines), JSON_BOOL(in->extractSegmentsInfo));
  if (in->kFactorFunc)
    put(&b, ", \"kFactor\": %.15g", in->kFactor);
  if (dumpAAG)
    put(&b, ", \"aag\": {\"faces\": %d}", in->model.faces);
  if (dumpSegments)
    put(&b, ", \"segments\": %d", isGood(&in->model) ? countWord(in->model.text, "EDGE_CURVE") : 0);
  put(&b, "}\n");
  return b.s;
}

/* ------------------------------------------------------------------------------------------------
 * Inspector
 * ------------------------------------------------------------------------------------------------ */

Inspector* Inspector_Create(const char* filename)
{
  Inspector* in = calloc(1, sizeof(Inspector));
  modelInit(&in->model, filename);
  return in;
}

void Inspector_Delete(Inspector* in)
{
  modelFree(&in->model);
  free(in);
}

int Inspector_Perform(Inspector* in)
{
  int ok = modelPerform(&in->model);
  const char* text = ok ? in->model.text : "";
  int u = 0;
  while (!strstr(text, units[u].word))
    ++u;
  in->unit      = units[u].unit;
  in->unitScale = units[u].scale;
  if (ok && in->kFactorFunc)
    in->kFactor = in->kFactorFunc(2.0, 1.0);
  return ok;
}

void   Inspector_SetRefSeedFaceId(Inspector* in, int id)               { in->refSeedFaceId = id; }
int    Inspector_GetRefSeedFaceId(Inspector* in)                       { return in->refSeedFaceId; }
void   Inspector_SetKFactorFunc(Inspector* in, KFactorFunc kFunc)      { in->kFactorFunc = kFunc; }
void   Inspector_SetRecognizeProfiles(Inspector* in, int on)           { in->recognizeProfiles = on; }
void   Inspector_SetProfileParams(Inspector* in, ProfileParams params) { in->profileParams = params; }
void   Inspector_SetRecognizeBentPipes(Inspector* in, int on)          { in->recognizeBentPipes = on; }
void   Inspector_SetFindWeldings(Inspector* in, int on)                { in->findWeldings = on; }
void   Inspector_SetSimulateBending(Inspector* in, int on)             { in->simulateBending = on; }
void   Inspector_SetMaxEngravingDepth(Inspector* in, double depth)     { in->maxEngravingDepth = depth; }
void   Inspector_SetParallelBendToler(Inspector* in, double toler)     { in->parallelBendToler = toler; }
double Inspector_GetParallelBendToler(Inspector* in)                   { return in->parallelBendToler; }
void   Inspector_SetAngDeviationForPerpendicularCuts(Inspector* in, double dev) { in->angDeviationForPerpendicularCuts = dev; }
double Inspector_GetAngDeviationForPerpendicularCuts(Inspector* in)    { return in->angDeviationForPerpendicularCuts; }
void   Inspector_SetConvertFlatToPolylines(Inspector* in, int on)      { in->convertFlatToPolylines = on; }
void   Inspector_SetExtractSegmentsInfo(Inspector* in, int on)         { in->extractSegmentsInfo = on; }

/* One blank image per body: base_1.ppm, base_2.ppm, ... */
int Inspector_DumpImageForParts(Inspector* in, const char* outputDir, const char* imgBaseFilename, int width, int height)
{
  int ok = isGood(&in->model);
  for (int i = 1; ok && i <= in->model.bodies; ++i)
  {
    Buf path = {0};
    put(&path, "%s/%s_%d.ppm", outputDir, imgBaseFilename, i);
    ok = dumpImage(path.s, width, height);
    free(path.s);
  }
  return ok;
}

/* ------------------------------------------------------------------------------------------------
 * InspectFileResult
 * ------------------------------------------------------------------------------------------------ */

int InspectFileResult_DumpJSONtoFile(Inspector* in, int dumpAAG, int dumpSegments, const char* filename)
{
  char* json = dumpJSON(in, dumpAAG, dumpSegments);
  int ok = writeFile(filename, json);
  free(json);
  return ok;
}

/* malloc'd: the wrapper hands it back to InspectFileResult_FreeMalloc. */
char* InspectFileResult_DumpJSONtoString(Inspector* in, int dumpAAG, int dumpSegments)
{
  return dumpJSON(in, dumpAAG, dumpSegments);
}

void InspectFileResult_FreeMalloc(void* ptr)
{
  free(ptr);
}

int InspectFileResult_DumpBodies(Inspector* in, const char* dirname, const char* basename, int fmt, double gltfScaleCoeff)
{
  return dumpBodies(&in->model, dirname, basename, fmt, gltfScaleCoeff);
}

/* OutputFlatFmt flags BREP, DXF and SVG; each file is an empty drawing, the stand-in having no
 * flat shape to put in it. */
int InspectFileResult_DumpFlatShapes(Inspector* in, const char* dirname, const char* basename, int fmt)
{
  static const char* suffixes[] = { ".x_t", ".dxf", ".svg" };
  static const char* contents[] =
  {
    "flat shape: no geometry\n",
    "0\nSECTION\n2\nENTITIES\n0\nENDSEC\n0\nEOF\n",
    "<svg xmlns=\"http://www.w3.org/2000/svg\"/>\n"
  };
  int ok = isGood(&in->model) && (fmt & 7);
  for (int i = 0; ok && i < 3; ++i)
    if (fmt & (1 << i))
      ok = writeNamed(dirname, basename, suffixes[i], contents[i]);
  return ok;
}

/* base_slices.csv: one row per bin, its index. */
int InspectFileResult_DumpProfileSlices(Inspector* in, const char* dirname, const char* basename, int numBins)
{
  if (!isGood(&in->model))
    return 0;
  Buf rows = {0};
  put(&rows, "%s", "");
  for (int i = 0; i < numBins; ++i)
    put(&rows, "%d\n", i);
  int ok = writeNamed(dirname, basename, "_slices.csv", rows.s);
  free(rows.s);
  return ok;
}

/* base_welding.json: no welding paths found. */
int InspectFileResult_DumpWeldingPaths(Inspector* in, const char* dirname, const char* basename)
{
  return isGood(&in->model) && writeNamed(dirname, basename, "_welding.json", "{\"paths\": []}\n");
}

int         InspectFileResult_IsOk(Inspector* in)              { return !in->model.bad; }
double      InspectFileResult_UnitScaleFactor(Inspector* in)   { return in->unitScale; }
const char* InspectFileResult_OriginalUnitString(Inspector* in) { return in->unit; }

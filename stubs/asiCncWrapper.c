/* Plain stand-in for the native library asiCncWrapper, the machining inspection engine, which is a
 * CAD system that can't be had here. It exports the functions that asiCnc's Inspector and
 * InspectFileResult declare; it has no geometry and answers from the model file's text and the
 * settings given (see standin.h). */
#include "standin.h"

typedef struct
{
  Model   model;          /* first: the result pointer is the inspector */
  char*   outputFilename;
  char*   json;           /* the last string handed out by InspectFileResult_DumpJSONtoString */
  int     computeVolumes;
  int     autoOrient;
  int     sharpCornerContours;
  double  maxHoleRadius;
  double  maxBlendRadius;
  int     strategy;
  double* faceAccessibilityDirs;
  int     numFaceAccessibilityDirs;
  int     faceAccessibilityCheck;
  int     edgeAccessibilityCheck;
  int     thicknessCheck;
  double  minThickness;
  int     clearanceCheck;
  double  minClearance;
} Inspector;

static char* dumpJSON(const Inspector* in, int dumpAAG)
{
  Buf b = {0};
  modelJson(&b, &in->model);
  put(&b, ", \"outputFilename\": ");
  putString(&b, in->outputFilename);
  put(&b, ", \"computeVolumes\": %s, \"autoOrient\": %s, \"sharpCornerContours\": %s"
          ", \"maxHoleRadius\": %.15g, \"maxBlendRadius\": %.15g, \"inspectionStrategy\": %d"
          ", \"faceAccessibilityDirs\": [",
      JSON_BOOL(in->computeVolumes), JSON_BOOL(in->autoOrient), JSON_BOOL(in->sharpCornerContours),
      in->maxHoleRadius, in->maxBlendRadius, in->strategy);
  for (int i = 0; i < in->numFaceAccessibilityDirs; ++i)
    put(&b, "%s%.15g", i ? ", " : "", in->faceAccessibilityDirs[i]);
  put(&b, "], \"faceAccessibilityCheck\": %s, \"edgeAccessibilityCheck\": %s"
          ", \"thicknessCheck\": %s, \"minThickness\": %.15g, \"clearanceCheck\": %s, \"minClearance\": %.15g",
      JSON_BOOL(in->faceAccessibilityCheck), JSON_BOOL(in->edgeAccessibilityCheck),
      JSON_BOOL(in->thicknessCheck), in->minThickness, JSON_BOOL(in->clearanceCheck), in->minClearance);
  if (dumpAAG)
    put(&b, ", \"aag\": {\"faces\": %d}", in->model.faces);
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
  free(in->outputFilename);
  free(in->json);
  free(in->faceAccessibilityDirs);
  free(in);
}

int Inspector_Perform(Inspector* in)
{
  int ok = modelPerform(&in->model);
  if (in->outputFilename && *in->outputFilename)
  {
    char* json = dumpJSON(in, 0);
    writeFile(in->outputFilename, json);
    free(json);
  }
  return ok;
}

void Inspector_SetOutputFilename(Inspector* in, const char* filename)
{
  free(in->outputFilename);
  in->outputFilename = filename ? strdup(filename) : NULL;
}

void Inspector_SetComputeVolumes(Inspector* in, int on)       { in->computeVolumes = on; }
void Inspector_SetAutoOrient(Inspector* in, int on)           { in->autoOrient = on; }
void Inspector_SetSharpCornerContours(Inspector* in, int on)  { in->sharpCornerContours = on; }
void Inspector_SetMaxHoleRadius(Inspector* in, double value)  { in->maxHoleRadius = value; }
void Inspector_SetMaxBlendRadius(Inspector* in, double value) { in->maxBlendRadius = value; }
void Inspector_SetInspectionStrategy(Inspector* in, int strategy) { in->strategy = strategy; }

/* The buffer is freed right after the call: keep a copy of its size doubles. */
void Inspector_SetFaceAccessibilityDirs(Inspector* in, const double* components, int size)
{
  free(in->faceAccessibilityDirs);
  in->faceAccessibilityDirs = malloc(sizeof(double) * size + 1);
  memcpy(in->faceAccessibilityDirs, components, sizeof(double) * size);
  in->numFaceAccessibilityDirs = size;
}

void Inspector_SetFaceAccessibilityCheck(Inspector* in, int on) { in->faceAccessibilityCheck = on; }
void Inspector_SetEdgeAccessibilityCheck(Inspector* in, int on) { in->edgeAccessibilityCheck = on; }

void Inspector_SetThicknessCheck(Inspector* in, int on, double value)
{
  in->thicknessCheck = on;
  in->minThickness   = value;
}

void Inspector_SetClearanceCheck(Inspector* in, int on, double value)
{
  in->clearanceCheck = on;
  in->minClearance   = value;
}

/* ------------------------------------------------------------------------------------------------
 * InspectFileResult
 * ------------------------------------------------------------------------------------------------ */

int InspectFileResult_DumpJSONtoFile(Inspector* in, int dumpAAG, const char* filename)
{
  char* json = dumpJSON(in, dumpAAG);
  int ok = writeFile(filename, json);
  free(json);
  return ok;
}

/* Owned here until the next call or Inspector_Delete: the wrapper never frees it. */
const char* InspectFileResult_DumpJSONtoString(Inspector* in, int dumpAAG)
{
  free(in->json);
  in->json = dumpJSON(in, dumpAAG);
  return in->json;
}

int InspectFileResult_DumpBodies(Inspector* in, const char* dirname, const char* basename, int fmt, double gltfScaleCoeff)
{
  return dumpBodies(&in->model, dirname, basename, fmt, gltfScaleCoeff);
}

double InspectFileResult_ElapsedTime(Inspector* in)     { return in->model.elapsed; }
int    InspectFileResult_StatusCodesNumber(Inspector* in) { return in->model.numStatusCodes; }

/* The wrapper frees the array with Marshal.FreeCoTaskMem, which is free() here. */
int InspectFileResult_StatusCodes(Inspector* in, int** array)
{
  *array = malloc(sizeof(int) * (in->model.numStatusCodes + 1));
  if (!*array)
    return 0;
  memcpy(*array, in->model.statusCodes, sizeof(int) * in->model.numStatusCodes);
  return 1;
}

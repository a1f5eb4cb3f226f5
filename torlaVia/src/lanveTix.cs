/*
 * Wraps a native inspection library for C# callers through P/Invoke. Inspector owns a native
 * inspector handle created from a file name, forwards option setters and getters to it, runs the
 * inspection with Perform and hands out the native result handle. InspectFileResult takes that
 * result handle from an Inspector once, at construction, and forwards export, JSON and query calls
 * on it, turning returned C strings into managed strings. Neither class checks its handle before a
 * call; after Inspector.Dispose the inspector handle is IntPtr.Zero and any further call passes
 * that value on. Defaults is a separate set of named constants for tolerances, sampling counts and
 * output names.
 */
using System;
using System.Runtime.InteropServices;

namespace torlaVia
{
    // ------------------------------------------
    // Inspector class
    // ------------------------------------------
    public class Inspector : IDisposable
    {
        // ---------------------------------------------
        // Members
        // ---------------------------------------------
        private IntPtr _inspectorPtr;
        /// <summary>
        /// Keeps the k-factor delegate reachable from this object; a second SetKFunction call
        /// replaces it, so only the newest delegate stays referenced here.
        /// </summary>
        private FuncDoubleDoubleDouble _kFunc;

        // ---------------------------------------------
        // static functions wrapping C++ functions
        // ---------------------------------------------
        
        // delegate of external functions to be called
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate double FuncDoubleDoubleDouble(double p1, double p2);

        /// <summary>
        /// Every import here names the same native library and uses the default calling convention
        /// unless one is stated. Strings are marshalled as ANSI, and bool arguments and returns are
        /// marshalled as 4-byte Win32 BOOL values.
        /// </summary>
        [DllImport("torlaViaWrapper")]
        public static extern IntPtr Inspector_Create(string filename);

        /// <summary>
        /// Paired with Inspector_Create; within these classes only Dispose calls it.
        /// </summary>
        [DllImport("torlaViaWrapper")]
        public static extern void Inspector_Delete(IntPtr inspector);

        [DllImport("torlaViaWrapper")]
        public static extern bool Inspector_Perform(IntPtr inspector);

        [DllImport("torlaViaWrapper")]
        public static extern IntPtr Inspector_GetResult(IntPtr inspector);

        [DllImport("torlaViaWrapper")]
        public static extern IntPtr Inspector_GetAssemblyDoc(IntPtr inspector);

        [DllImport("torlaViaWrapper")]
        public static extern void Inspector_SetReleaseDocument(IntPtr inspector, bool on);

        [DllImport("torlaViaWrapper")]
        public static extern bool Inspector_IsReleaseDocument(IntPtr inspector);

        [DllImport("torlaViaWrapper")]
        public static extern void Inspector_ReleaseDocument(IntPtr inspector);

        [DllImport("torlaViaWrapper")]
        public static extern void Inspector_SetUpdateDocument(IntPtr inspector, bool on);

        [DllImport("torlaViaWrapper")]
        public static extern bool Inspector_IsUpdateDocument(IntPtr inspector);

        [DllImport("torlaViaWrapper")]
        public static extern void Inspector_SetRefSeedFaceId(IntPtr inspector, int refSeedFaceId);

        [DllImport("torlaViaWrapper")]
        public static extern int Inspector_GetRefSeedFaceId(IntPtr inspector);

        /// <summary>
        /// The delegate is turned into a native function pointer taking two doubles and returning a
        /// double, with the StdCall convention from the delegate's attribute; that pointer is valid
        /// only while the delegate object is alive.
        /// </summary>
        [DllImport("torlaViaWrapper")]
        public static extern void Inspector_SetKFactorFunc(IntPtr inspector,
            [MarshalAs(UnmanagedType.FunctionPtr)] FuncDoubleDoubleDouble kFunc);

        [DllImport("torlaViaWrapper")]
        public static extern void Inspector_SetRecognizeProfiles(IntPtr inspector, bool on);

        // Profile parameters structure
        public struct ProfileParams {
            /// <summary>
            /// The struct has the default sequential layout and is copied by value to native code,
            /// so the field order double, int, int decides the bytes native code receives;
            /// reordering or adding fields changes them.
            /// </summary>
            public double Allowance;
            public int SliceSamples;
            public int Bins;
        };

        /// <summary>
        /// Declared with Cdecl, unlike the other imports here; the struct is passed by value, so
        /// changing the caller's ProfileParams after the call does not reach native code.
        /// </summary>
        [DllImport("torlaViaWrapper", CallingConvention = CallingConvention.Cdecl)]
        public static extern void Inspector_SetProfileParams(IntPtr inspector, ProfileParams parameters);

        [DllImport("torlaViaWrapper")]
        public static extern void Inspector_SetRecognizeBentPipes(IntPtr inspector, bool on);

        [DllImport("torlaViaWrapper")]
        public static extern void Inspector_SetFindWeldings(IntPtr inspector, bool on);

        [DllImport("torlaViaWrapper")]
        public static extern void Inspector_SetSimulateBending(IntPtr inspector, bool on);

        [DllImport("torlaViaWrapper")]
        public static extern void Inspector_SetMaxEngravingDepth(IntPtr inspector, double depth);

        [DllImport("torlaViaWrapper")]
        public static extern void Inspector_SetParallelBendToler(IntPtr inspector, double parallelBendToler);

        [DllImport("torlaViaWrapper")]
        public static extern double Inspector_GetParallelBendToler(IntPtr inspector);

        [DllImport("torlaViaWrapper")]
        public static extern void Inspector_SetAngDeviationForPerpendicularCuts(IntPtr inspector, double angDevForPerpCuts);

        [DllImport("torlaViaWrapper")]
        public static extern double Inspector_GetAngDeviationForPerpendicularCuts(IntPtr inspector);

        [DllImport("torlaViaWrapper")]
        public static extern void Inspector_SetConvertFlatToPolylines(IntPtr inspector, bool on);

        [DllImport("torlaViaWrapper")]
        public static extern void Inspector_SetExtractSegmentsInfo(IntPtr inspector, bool on);

        /// <summary>
        /// The file name is marshalled as an ANSI string, so characters outside the current code
        /// page may not arrive intact; the native success flag is returned as is.
        /// </summary>
        [DllImport("torlaViaWrapper")]
        public static extern bool Inspector_DumpImage(IntPtr inspector, string imgFilename, int width, int height);

        [DllImport("torlaViaWrapper")]
        public static extern bool Inspector_DumpImageForParts(IntPtr inspector, string outputDir, string imgBaseFilename, int width, int height);

        // --------------------------------------------
        // Member functions
        // --------------------------------------------
        public Inspector(string filename)
        {
            // Stores whatever handle native creation returns, without checking it; every later
            // method passes it on unchanged.
            _inspectorPtr = Inspector_Create(filename);
        }
        
        /// <summary>
        /// Runs only if Dispose has not already deleted the handle, because a Dispose that deletes
        /// it also suppresses finalization.
        /// </summary>
        ~Inspector()
        {
            Dispose();
        }

        /// <summary>
        /// Deletes the native inspector at most once: resetting the handle to IntPtr.Zero makes a
        /// second Dispose, or the finalizer, skip the delete.
        /// </summary>
        public void Dispose()
        {
            if (this._inspectorPtr != IntPtr.Zero) {
                Inspector_Delete(this._inspectorPtr);
                this._inspectorPtr = IntPtr.Zero;
                // Suppression happens only when a handle was actually deleted; if the handle was
                // already zero, finalization stays registered and the finalizer later finds
                // nothing to delete.
                GC.SuppressFinalize(this);
            }
        }

        /// <summary>
        /// Returns the native success flag; what the inspection produced is read afterwards through
        /// GetResults.
        /// </summary>
        public bool Perform()
        {
            return Inspector_Perform(this._inspectorPtr);
        }

        /// <summary>
        /// Returns the raw result handle without taking ownership; InspectFileResult reads it once
        /// in its constructor, so a result object keeps the handle returned at that moment.
        /// </summary>
        public IntPtr GetResults()
        {
            return Inspector_GetResult(this._inspectorPtr);
        }

        public void SetReleaseDocument(bool on)
        {
            Inspector_SetReleaseDocument(this._inspectorPtr, on);
        }

        public bool IsReleaseDocument()
        {
            return Inspector_IsReleaseDocument(this._inspectorPtr);
        }

        public void ReleaseDocument()
        {
            Inspector_ReleaseDocument(this._inspectorPtr);
        }

        public void SetUpdateDocument(bool on)
        {
            Inspector_SetUpdateDocument(this._inspectorPtr, on);
        }

        public bool IsUpdateDocument()
        {
            return Inspector_IsUpdateDocument(this._inspectorPtr);
        }

        public void SetRefSeedFaceId(int refSeedFaceId)
        {
            Inspector_SetRefSeedFaceId(this._inspectorPtr, refSeedFaceId);
        }

        public int GetRefSeedFaceId()
        {
            return Inspector_GetRefSeedFaceId(this._inspectorPtr);
        }

        public double GetParallelBendToler()
        {
            return Inspector_GetParallelBendToler(this._inspectorPtr);
        }

        public void SetParallelBendToler(double parallelBendToler)
        {
            Inspector_SetParallelBendToler(this._inspectorPtr, parallelBendToler);
        }

        public void SetConvertFlatToPolylines(bool on)
        {
            Inspector_SetConvertFlatToPolylines(this._inspectorPtr, on);
        }

        public void SetExtractSegmentsInfo(bool on)
        {
            Inspector_SetExtractSegmentsInfo(this._inspectorPtr, on);
        }

        public void SetRecognizeProfiles(bool on)
        {
            Inspector_SetRecognizeProfiles(this._inspectorPtr, on);
        }

        public void SetRecognizeBentPipes(bool on)
        {
            Inspector_SetRecognizeBentPipes(this._inspectorPtr, on);
        }

        public void SetFindWeldings(bool on)
        {
            Inspector_SetFindWeldings(this._inspectorPtr, on);
        }

        public void SetSimulateBending(bool on)
        {
            Inspector_SetSimulateBending(this._inspectorPtr, on);
        }

        /// <summary>
        /// The depth is passed unchanged; Defaults.engravingRecognitionDepth holds 2.0, whose
        /// comment there gives millimetres.
        /// </summary>
        public void SetMaxEngravingDepth(double depth)
        {
            Inspector_SetMaxEngravingDepth(this._inspectorPtr, depth);
        }

        /// <summary>
        /// The struct is copied at the call, so the same ProfileParams value can be changed and
        /// sent again without affecting what was sent before.
        /// </summary>
        public void SetProfileParams(ProfileParams profileParams)
        {
            Inspector_SetProfileParams(this._inspectorPtr, profileParams);
        }

        public void SetKFunction([MarshalAs(UnmanagedType.FunctionPtr)] FuncDoubleDoubleDouble kFuncCallbackPointer)
        {
            // The marshalled function pointer lives only as long as the delegate, so it is kept
            // referenced for as long as this inspector, which native code may call it through.
            _kFunc = kFuncCallbackPointer;
            Inspector_SetKFactorFunc(this._inspectorPtr, kFuncCallbackPointer);
        }

        public bool DumpImage(string imgFilename, int width, int height)
        {
            return Inspector_DumpImage(this._inspectorPtr, imgFilename, width, height);
        }

        /// <summary>
        /// The directory and base name are both marshalled as ANSI strings; the native success flag
        /// comes back as is.
        /// </summary>
        public bool DumpImageForParts(string outputDir, string imgBaseFilename, int width, int height)
        {
            return Inspector_DumpImageForParts(this._inspectorPtr, outputDir, imgBaseFilename, width, height);
        }
    };

    // ------------------------------------------
    // InspectFileResult class
    // ------------------------------------------
    public class InspectFileResult
    {
        // ------------------------------------------
        // Enums
        // ------------------------------------------

        public enum OutputFlatFmt
        {
            OutputFlatFmt_BREP = 0x1,  // BREP format (Parasolid x_t)
            OutputFlatFmt_DXF = 0x2,  // AutoCAD R11 DXF format
            OutputFlatFmt_SVG = 0x4,  // Scalable Vector Graphics format
            /// <summary>
            /// The values are single bits, so formats can be OR-ed: BREP with SVG gives 0x1 | 0x4 =
            /// 0x5, and All is 0x1 | 0x2 | 0x4 = 0x7.
            /// </summary>
            OutputFlatFmt_All = 0x7
        };

        public enum OutputSolidFmt
        {
            OutputSolidFmt_STEP = 0x1,  // STEP format
            OutputSolidFmt_STEP_FEATURED = 0x2,  // STEP format (with hole/bends/tabs features)
            OutputSolidFmt_GLTF = 0x4,  // glTF format
            OutputSolidFmt_GLTF_FEATURED = 0x8, // glTF format (with hole/bends/tabs features)
            /// <summary>
            /// 0xF is 0x1 | 0x2 | 0x4 | 0x8, every solid format at once.
            /// </summary>
            OutputSolidFmt_All = 0xF
        };

        // ---------------------------------------------
        // Members
        // ---------------------------------------------
        readonly private IntPtr _inspectFileResultPtr;
        /// <summary>
        /// Both fields are readonly, so a result object stays bound to one inspector and one handle
        /// for its whole life.
        /// </summary>
        readonly private Inspector _inspector;

        // ---------------------------------------------
        // static functions wrapping C++ functions
        // ---------------------------------------------
        
        [DllImport("torlaViaWrapper")]
        public extern static bool InspectFileResult_Match(IntPtr actualInspectorFileResult, IntPtr refInspectorFileResult, double linToler, double angTolerRad);

        /// <summary>
        /// The two JSON imports take the same dumpAAG and dumpSegments switches; one writes to a
        /// file, the other returns a native string that the caller releases with
        /// InspectFileResult_FreeMalloc.
        /// </summary>
        [DllImport("torlaViaWrapper")]
        public extern static bool InspectFileResult_DumpJSONtoFile(IntPtr inspectorFileResult, bool dumpAAG, bool dumpSegments, string filename);

        [DllImport("torlaViaWrapper")]
        public extern static IntPtr InspectFileResult_DumpJSONtoString(IntPtr inspectorFileResult, bool dumpAAG, bool dumpSegments);

        /// <summary>
        /// Among the wrappers here, only DumpJSON(bool, bool) calls this, once for each non-zero
        /// string pointer it receives.
        /// </summary>
        [DllImport("torlaViaWrapper")]
        public extern static void InspectFileResult_FreeMalloc(IntPtr ptr);

        [DllImport("torlaViaWrapper")]
        public extern static bool InspectFileResult_DumpAssembly(IntPtr inspectorFileResult, string dirname, string basename, int fmt);

        /// <summary>
        /// gltfScaleCoeff is forwarded unchanged alongside the format bits.
        /// </summary>
        [DllImport("torlaViaWrapper")]
        public extern static bool InspectFileResult_DumpBodies(IntPtr inspectorFileResult, string dirname, string basename, int fmt, double gltfScaleCoeff);

        [DllImport("torlaViaWrapper")]
        public extern static bool InspectFileResult_DumpFlatShapes(IntPtr inspectorFileResult, string dirname, string basename, int fmt);

        [DllImport("torlaViaWrapper")]
        public extern static bool InspectFileResult_DumpProfileSlices(IntPtr inspectorFileResult, string dirname, string basename, int numBins);

        [DllImport("torlaViaWrapper")]
        public extern static bool InspectFileResult_DumpWeldingPaths(IntPtr inspectorFileResult, string dirname, string basename);

        [DllImport("torlaViaWrapper")]
        public extern static bool InspectFileResult_IsMultiBody(IntPtr inspectorFileResult);

        [DllImport("torlaViaWrapper")]
        public extern static bool InspectFileResult_IsOk(IntPtr inspectorFileResult);

        [DllImport("torlaViaWrapper")]
        public extern static bool InspectFileResult_IsBad(IntPtr inspectorFileResult);

        [DllImport("torlaViaWrapper")]
        public extern static IntPtr InspectFileResult_BadReason(IntPtr inspectorFileResult);

        [DllImport("torlaViaWrapper")]
        public extern static IntPtr InspectFileResult_Filename(IntPtr inspectorFileResult);

        [DllImport("torlaViaWrapper")]
        public extern static double InspectFileResult_UnitScaleFactor(IntPtr inspectorFileResult);

        [DllImport("torlaViaWrapper")]
        public extern static IntPtr InspectFileResult_OriginalUnitString(IntPtr inspectorFileResult);

        // --------------------------------------------
        // Member functions
        // --------------------------------------------

        public InspectFileResult(ref Inspector inspector)
        {
            // The result handle comes from the inspector, and InspectFileResult never deletes it;
            // holding the inspector keeps it from being finalized while this object is used.
            _inspector = inspector;
            // The constructor only reads the ref argument; the caller's variable is never
            // reassigned.
            _inspectFileResultPtr = inspector.GetResults();
        }

        /// <summary>
        /// The native side writes the file directly, so no string crosses into managed memory and
        /// nothing has to be freed here.
        /// </summary>
        public bool DumpJSON(bool dumpAAG, bool dumpSegments, String filename)
        {
            return InspectFileResult_DumpJSONtoFile(_inspectFileResultPtr, dumpAAG, dumpSegments, filename);
        }

        /// <summary>
        /// Returns the JSON as a managed string: native code returns a C string, PtrToStringAnsi
        /// copies it, and the finally block hands the native buffer to FreeMalloc.
        /// </summary>
        public String DumpJSON(bool dumpAAG, bool dumpSegments)
        {
            // Starting at IntPtr.Zero lets the finally block tell whether native code returned a
            // buffer at all, even if the call throws.
            IntPtr ptr = IntPtr.Zero;
            try
            {
                ptr = InspectFileResult_DumpJSONtoString(_inspectFileResultPtr, dumpAAG, dumpSegments);
                // PtrToStringAnsi copies up to the terminating NUL into a new managed string, so
                // the native buffer can be freed right after; a zero pointer yields null.
                return Marshal.PtrToStringAnsi(ptr);
            }
            finally
            {
                // The free runs even when the copy throws and is skipped for a zero pointer, so a
                // null result is returned without a native call.
                if (ptr != IntPtr.Zero)
                {
                    InspectFileResult_FreeMalloc(ptr);
                }
            }
        }

        /// <summary>
        /// The enum is cast to int so several formats travel as one bit set, for example STEP with
        /// GLTF sends 0x1 | 0x4 = 5.
        /// </summary>
        public bool DumpAssembly(String dirname, String basename, OutputSolidFmt fmt)
        {
            return InspectFileResult_DumpAssembly(_inspectFileResultPtr, dirname, basename, (int)fmt);
        }

        public bool DumpBodies(String dirname, String basename, OutputSolidFmt fmt, double gltfScaleCoeff)
        {
            return InspectFileResult_DumpBodies(_inspectFileResultPtr, dirname, basename, (int)fmt, gltfScaleCoeff);
        }

        public bool DumpFlatShapes(String dirname, String basename, OutputFlatFmt fmt)
        {
            return InspectFileResult_DumpFlatShapes(_inspectFileResultPtr, dirname, basename, (int)fmt);
        }

        /// <summary>
        /// numBins is given per call here, apart from the Bins field that SetProfileParams sends to
        /// the inspector.
        /// </summary>
        public bool DumpProfileSlices(String dirname, String basename, int numBins)
        {
            return InspectFileResult_DumpProfileSlices(_inspectFileResultPtr, dirname, basename, numBins);
        }

        public bool DumpWeldingPaths(String dirname, String basename)
        {
            return InspectFileResult_DumpWeldingPaths(_inspectFileResultPtr, dirname, basename);
        }

        public bool IsMultiBody()
        {
            return InspectFileResult_IsMultiBody(_inspectFileResultPtr);
        }

        /// <summary>
        /// Copies the native C string into a managed string; a zero pointer from native code yields
        /// null.
        /// </summary>
        public String Filename()
        {
            return Marshal.PtrToStringAnsi(InspectFileResult_Filename(_inspectFileResultPtr));
        }

        public double UnitScaleFactor()
        {
            return InspectFileResult_UnitScaleFactor(_inspectFileResultPtr);
        }

        public String OriginalUnitString()
        {
            return Marshal.PtrToStringAnsi(InspectFileResult_OriginalUnitString(_inspectFileResultPtr));
        }
    };

    // ------------------------------------------
    // Defaults
    // ------------------------------------------

    public static class Defaults
    {
        // K factor
        public const double kFactor = 0.4468;

        // engraving recognition cut-off depth (mm)
        public const double engravingRecognitionDepth = 2.0;

        // bending simulation step (deg)
        public const double bendingSimulationStepDeg = 15.0;

        // hole recognition tolerance
        public const double holeRecognitionLinTol = 0.1;

        // bend cylinder and cone recognition tolerance (mm)
        public const double bendRecognitionAxisCoaxialityTol    = 0.05;

        // bend cylinder and cone recognition tolerance (mm)
        public const double bendRecognitionThicknessTol = 0.1;

        // bend cylinder and cone recognition tolerance (radians)
        public const double bendAlignmentTolRad = 0.001;

        // bent wire tolerance (rad)
        public const double bentWireRecognitionAngTolRad = 1.5707963267948966 / 90.0;

        // bent tube tolerance (mm)
        public const double bentTubeRecognitionLinTol = 0.01;

        // bent tube tolerance (rad)
        public const double bentTubeRecognitionAngTolRad = 1.5707963267948966 / 180.0;

        // to recognize bend lines
        public const double bendLineMinOffset = 0.01;

        // to recognize profiles
        public const double profileRecognitionAllowance     = 95.0;
        /// <summary>
        /// If copied into ProfileParams fields with matching names, these constants give Allowance
        /// 95.0, SliceSamples 15 and Bins 128.
        /// </summary>
        public const int profileRecognitionSlices           = 15;
        public const int profileRecognitionBins             = 128;
        public const double profileRecognitionLinTol        = 0.001;
        public const double profileRecognitionAngTol        = 0.001;
        public const double profileRecognitionPmcOnTol      = 0.25;

        // sheet recognition tools
        public const double sheetRecognitionLinTol          = 0.01;
        public const double sheetRecognitionThicknessTol    = 0.1;
        /// <summary>
        /// 1.5707963267948966 is π/2, so dividing by 180 gives π/360 ≈ 0.0087 rad, which is 0.5
        /// degree; the divisions by 90 elsewhere in this class give π/180 ≈ 0.0175 rad, which is 1
        /// degree.
        /// </summary>
        public const double sheetRecognitionAngTolRad       = 1.5707963267948966 / 180.0;
        
        public const double minIncurableGap                 = 0.03;     // Below this limit a gap is considered as incurable
        public const double maxAllowedContourGap            = 0.00001;  // Below this limit a gap is considered negligible
        public const double lineArcConversionTol            = 0.01;

        // metrics
        /// <summary>
        /// 0.0017453292519943296 rad is 0.1 degree.
        /// </summary>
        public const double drawingDimAngTolRad             = 0.0017453292519943296;
        public const double circDetectionTol                = 0.5;

        // single-bend recognition
        public const double angledCutTolRad                 = 0.08726646259971647;
        public const double minMeaningfulFaceArea           = 0.005;

        // double-bend recognition
        public const double flatHemTolDeg                   = 0.5;

        // rectangular cutouts
        public const double rectCutoutAngTolRad             = 1.5707963267948966 / 90.0;

        // AAG tooltips
        public const double noticableBendAllowanceDev       = 0.001;

        //  unfold-on-graph recognition
        public const double unfoldOnGraphAxialTolRad        = 0.001;
        /// <summary>
        /// The axial tolerance just above, 0.001 rad, is about 0.057 degree (0.001 × 180/π).
        /// </summary>
        public const double unfoldOnGraphAmbiguityTol       = 0.1;

        // BVH deflection for welding joints
        public const double weldingBvhDeflection             = 1.0;

        // Drawing annotations
        public const string drawingModelName                = "model";

        // glTF
        public const string gltfPartName                    = "SOLID";
    };
}

/*
 * Wraps a result pointer taken from an Inspector and forwards each query or export to the native
 * asiCncWrapper library through P/Invoke. The pointer is fetched once in the constructor through
 * Inspector.GetResults, and every instance method passes it unchanged as the first native
 * argument. The Inspector reference is kept only so that its lifetime covers this object. String
 * results arrive as native char pointers and are converted with PtrToStringAnsi, while status
 * codes arrive as a native buffer that StatusCodes copies into a managed array and then frees.
 */
using System;
using System.Runtime.InteropServices;

namespace asiCnc
{
    public class InspectFileResult
    {
        /// <summary>
        /// Values are distinct bits, so formats can be combined with | and passed as one int mask;
        /// STEP | GLTF gives 1 + 4 = 5, and OutputSolidFmt_All is 15, which sets all four bits.
        /// </summary>
        public enum OutputSolidFmt { OutputSolidFmt_STEP = 1
                                   , OutputSolidFmt_STEP_FEATURED = 2
                                   , OutputSolidFmt_GLTF = 4
                                   , OutputSolidFmt_GLTF_FEATURED = 8
                                   , OutputSolidFmt_All = 1 + 2 + 4 + 8
                                   };

        /// <summary>
        /// Borrowed from the inspector, which is held below so that it is not finalized while this
        /// object is used; it must not be used once that Inspector is disposed.
        /// </summary>
        private readonly IntPtr _inspectFileResultPtr;

        private readonly Inspector _inspector;

        /// <summary>
        /// Static and takes raw result pointers rather than wrapper objects, so it can compare any
        /// two results without going through an instance.
        /// </summary>
        [DllImport("asiCncWrapper")]
        public static extern bool InspectFileResult_Match( IntPtr actualInspectorFileResult
                                                         , IntPtr refInspectorFileResult
                                                         , double linToler
                                                         , double angTolerRad);

        [DllImport("asiCncWrapper")]
        public static extern bool InspectFileResult_DumpJSONtoFile(IntPtr inspectorFileResult, bool dumpAAG, string filename);

        /// <summary>
        /// Returns a native char pointer rather than a string, so the managed wrapper has to
        /// convert it into a .NET string.
        /// </summary>
        [DllImport("asiCncWrapper")]
        public static extern IntPtr InspectFileResult_DumpJSONtoString(IntPtr inspectorFileResult, bool dumpAAG);

        [DllImport("asiCncWrapper")]
        public static extern bool InspectFileResult_DumpAssembly(IntPtr inspectorFileResult, string dirname, string basename, int fmt);

        [DllImport("asiCncWrapper")]
        public static extern bool InspectFileResult_DumpBodies(IntPtr inspectorFileResult, string dirname, string basename, int fmt, double gltfScaleCoeff);

        [DllImport("asiCncWrapper")]
        public static extern bool InspectFileResult_IsMultiBody(IntPtr inspectorFileResult);

        [DllImport("asiCncWrapper")]
        public static extern bool InspectFileResult_IsBad(IntPtr inspectorFileResult);

        [DllImport("asiCncWrapper")]
        public static extern IntPtr InspectFileResult_BadReason(IntPtr inspectorFileResult);

        [DllImport("asiCncWrapper")]
        public static extern IntPtr InspectFileResult_Filename(IntPtr inspectorFileResult);

        [DllImport("asiCncWrapper")]
        public static extern double InspectFileResult_ElapsedTime(IntPtr inspectorFileResult);

        [DllImport("asiCncWrapper")]
        public static extern int InspectFileResult_StatusCodesNumber(IntPtr inspectorFileResult);

        /// <summary>
        /// On success, array is set to a native buffer holding StatusCodesNumber ints, which the
        /// caller copies and then releases.
        /// </summary>
        [DllImport("asiCncWrapper", CallingConvention = CallingConvention.Cdecl)]
        public static extern bool InspectFileResult_StatusCodes(IntPtr inspectorFileResult, ref IntPtr array);

        /// <summary>
        /// The inspector is held so that it outlives this object; it must stay undisposed while
        /// this object is used.
        /// </summary>
        public InspectFileResult(ref Inspector inspector)
        {
            // The ref parameter is only read here and the caller's variable is never reassigned,
            // so a plain reference copy is what keeps the inspector reachable.
            _inspector = inspector;
            _inspectFileResultPtr = inspector.GetResults();
        }

        public bool DumpJSON(bool dumpAAG, string filename)
        {
            return InspectFileResult_DumpJSONtoFile(_inspectFileResultPtr, dumpAAG, filename);
        }

        public string DumpJSON(bool dumpAAG)
        {
            // PtrToStringAnsi copies the native characters into a new managed string and returns
            // null when the pointer is zero.
            return Marshal.PtrToStringAnsi(InspectFileResult_DumpJSONtoString(_inspectFileResultPtr, dumpAAG));
        }

        public bool DumpAssembly(string dirname, string basename, OutputSolidFmt fmt)
        {
            // The flag mask crosses the boundary as its int value, so a combined mask such as 3
            // requests both STEP variants in one call.
            return InspectFileResult_DumpAssembly(_inspectFileResultPtr, dirname, basename, (int)fmt);
        }

        public bool DumpBodies(string dirname, string basename, OutputSolidFmt fmt, double gltfScaleCoeff)
        {
            return InspectFileResult_DumpBodies(_inspectFileResultPtr, dirname, basename, (int)fmt, gltfScaleCoeff);
        }

        public bool IsMultiBody()
        {
            return InspectFileResult_IsMultiBody(_inspectFileResultPtr);
        }

        public string Filename()
        {
            return Marshal.PtrToStringAnsi(InspectFileResult_Filename(_inspectFileResultPtr));
        }

        public double ElapsedTime()
        {
            return InspectFileResult_ElapsedTime(_inspectFileResultPtr);
        }

        public int StatusCodesNumber()
        {
            return InspectFileResult_StatusCodesNumber(_inspectFileResultPtr);
        }

        /// <summary>
        /// Returns false without any native call when the array's length does not equal the current
        /// code count, so callers must size it from StatusCodesNumber first. On success the passed
        /// array is replaced by a fresh one of the same length.
        /// </summary>
        public bool StatusCodes(ref int[] array)
        {
            int n = StatusCodesNumber();
            if (array.Length != n)
            {
                return false;
            }

            // Starts as IntPtr.Zero and is filled by the native call through the ref argument.
            IntPtr resultsArrayPtr = new IntPtr();
            bool ok = InspectFileResult_StatusCodes(_inspectFileResultPtr, ref resultsArrayPtr);
            if (ok)
            {
                // n comes from the earlier StatusCodesNumber call, so Copy reads exactly that many
                // ints; with n = 3 it reads 12 bytes.
                array = new int[n];
                Marshal.Copy(resultsArrayPtr, array, 0, n);
                // Freed with FreeCoTaskMem, so the native side must allocate the buffer with a
                // matching allocator. The buffer is freed only when the call reported success.
                Marshal.FreeCoTaskMem(resultsArrayPtr);
            }

            return ok;
        }
    }
}

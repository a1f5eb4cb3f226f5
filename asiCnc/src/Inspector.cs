/*
 * Owns one native inspector handle created from a file name and exposes its settings, its run and
 * its outputs as thin P/Invoke wrappers. The handle stays in _inspectorPtr from construction until
 * Dispose deletes it and resets it to zero. The finalizer routes to that same Dispose, so a later
 * call finds zero and returns early instead of deleting again. Setters, Perform, GetResults and
 * DumpImage all forward the current handle unchanged. InspectFileResult borrows the pointer
 * returned by GetResults and keeps this object referenced, so the finalizer cannot delete the
 * inspector while that result is still in use.
 */
using System;
using System.Runtime.InteropServices;

namespace asiCnc
{
    public class Inspector : IDisposable
    {
        /// <summary>
        /// Sent to native code as its int value, Default 0, Lathing 1 and Milling 2, so the order
        /// of members must match what the native side expects.
        /// </summary>
        public enum InspectionStrategy { Default, Lathing, Milling }
        
        /// <summary>
        /// Zero means either that creation returned no handle or that the object has been disposed;
        /// Dispose treats both cases alike.
        /// </summary>
        private IntPtr _inspectorPtr;
        
        [DllImport("asiCncWrapper")]
        public static extern IntPtr Inspector_Create(string filename);

        [DllImport("asiCncWrapper")]
        public static extern void Inspector_Delete(IntPtr inspector);

        [DllImport("asiCncWrapper")]
        public static extern bool Inspector_Perform(IntPtr inspector);

        [DllImport("asiCncWrapper")]
        public static extern IntPtr Inspector_GetResult(IntPtr inspector);

        [DllImport("asiCncWrapper")]
        public static extern IntPtr Inspector_GetAssemblyDoc(IntPtr inspector);

        [DllImport("asiCncWrapper")]
        public static extern void Inspector_SetReleaseDocument(IntPtr inspector, bool on);

        [DllImport("asiCncWrapper")]
        public static extern bool Inspector_IsReleaseDocument(IntPtr inspector);

        [DllImport("asiCncWrapper")]
        public static extern void Inspector_ReleaseDocument(IntPtr inspector);

        [DllImport("asiCncWrapper")]
        public static extern void Inspector_SetUpdateDocument(IntPtr inspector, bool on);

        [DllImport("asiCncWrapper")]
        public static extern bool Inspector_IsUpdateDocument(IntPtr inspector);

        [DllImport("asiCncWrapper")]
        public static extern void Inspector_SetOutputFilename(IntPtr inspector, string filename);

        [DllImport("asiCncWrapper")]
        public static extern void Inspector_SetComputeVolumes(IntPtr inspector, bool on);

        [DllImport("asiCncWrapper")]
        public static extern void Inspector_SetAutoOrient(IntPtr inspector, bool on);

        [DllImport("asiCncWrapper")]
        public static extern void Inspector_SetSharpCornerContours(IntPtr inspector, bool on);

        [DllImport("asiCncWrapper")]
        public static extern void Inspector_SetMaxHoleRadius(IntPtr inspector, double value);

        [DllImport("asiCncWrapper")]
        public static extern void Inspector_SetMaxBlendRadius(IntPtr inspector, double value);

        [DllImport("asiCncWrapper")]
        public static extern void Inspector_SetInspectionStrategy(IntPtr inspector, int strategy);

        [DllImport("asiCncWrapper")]
        public static extern void Inspector_SetFaceAccessibilityDirs(IntPtr inspector, IntPtr components, int size);

        [DllImport("asiCncWrapper")]
        public static extern void Inspector_SetFaceAccessibilityCheck(IntPtr inspector, bool on);

        [DllImport("asiCncWrapper")]
        public static extern void Inspector_SetEdgeAccessibilityCheck(IntPtr inspector, bool on);

        [DllImport("asiCncWrapper")]
        public static extern void Inspector_SetThicknessCheck(IntPtr inspector, bool on, double value);

        [DllImport("asiCncWrapper")]
        public static extern void Inspector_SetClearanceCheck(IntPtr inspector, bool on, double value);

        [DllImport("asiCncWrapper")]
        public static extern bool Inspector_DumpImage(IntPtr inspector, string imgFilename, int width, int height);

        public Inspector(string filename)
        {
            _inspectorPtr = Inspector_Create(filename);
        }

        /// <summary>
        /// Runs only when Dispose was never called, because a successful Dispose suppresses
        /// finalization.
        /// </summary>
        ~Inspector()
        {
            Dispose();
        }

        public void Dispose()
        {
            // Early return makes Dispose idempotent: repeated calls, or the finalizer after an
            // explicit Dispose, do not delete the handle twice.
            if (_inspectorPtr == IntPtr.Zero)
            {
                return;
            }
            Inspector_Delete(_inspectorPtr);
            // The handle is cleared after deletion so that the guard above sees it as gone.
            _inspectorPtr = IntPtr.Zero;

            // Reached only after the native object is actually deleted, so an instance that never
            // got a handle still stays on the finalization queue.
            GC.SuppressFinalize(this);
        }

        public bool Perform()
        {
            return Inspector_Perform(_inspectorPtr);
        }

        /// <summary>
        /// Returns the native pointer as is; InspectFileResult wraps it and relies on this
        /// Inspector staying alive and undisposed.
        /// </summary>
        public IntPtr GetResults()
        {
            return Inspector_GetResult(_inspectorPtr);
        }

        public void SetReleaseDocument(bool on)
        {
            Inspector_SetReleaseDocument(_inspectorPtr, on);
        }

        public bool IsReleaseDocument()
        {
            return Inspector_IsReleaseDocument(_inspectorPtr);
        }

        /// <summary>
        /// Acts immediately, unlike SetReleaseDocument, which only stores a flag that
        /// IsReleaseDocument reads back.
        /// </summary>
        public void ReleaseDocument()
        {
            Inspector_ReleaseDocument(_inspectorPtr);
        }

        public void SetUpdateDocument(bool on)
        {
            Inspector_SetUpdateDocument(_inspectorPtr, on);
        }

        public bool IsUpdateDocument()
        {
            return Inspector_IsUpdateDocument(_inspectorPtr);
        }

        public void SetOutputFilename(string filename)
        {
            Inspector_SetOutputFilename(_inspectorPtr, filename);
        }

        public void SetComputeVolumes(bool on)
        {
            Inspector_SetComputeVolumes(_inspectorPtr, on);
        }

        public void SetMaxHoleRadius(double maxHoleRadius)
        {
            Inspector_SetMaxHoleRadius(_inspectorPtr, maxHoleRadius);
        }

        public void SetMaxBlendRadius(double maxBlendRadius)
        {
            Inspector_SetMaxBlendRadius(_inspectorPtr, maxBlendRadius);
        }

        public void SetAutoOrient(bool on)
        {
            Inspector_SetAutoOrient(_inspectorPtr, on);
        }

        public void SetInspectionStrategy(InspectionStrategy strategy)
        {
            // The enum is cast to int so the native side receives 0, 1 or 2.
            Inspector_SetInspectionStrategy(_inspectorPtr, (int)strategy);
        }

        /// <summary>
        /// The values are copied to unmanaged memory for the duration of the call. For example, two
        /// directions (0,0,1) and (1,0,0) give six doubles in 48 bytes, and size is passed as 6,
        /// the count of values rather than of directions.
        /// </summary>
        public void SetFaceAccessibilityDirs(double[] components)
        {
            // sizeof(double) is 8, so the block holds exactly components.Length values.
            IntPtr pt = Marshal.AllocHGlobal(components.Length * sizeof(double));
            Marshal.Copy(components, 0, pt, components.Length);
            Inspector_SetFaceAccessibilityDirs(_inspectorPtr, pt, components.Length);
            // The block is freed as soon as the call returns, so the native side must copy the
            // values during the call rather than keep the pointer.
            Marshal.FreeHGlobal(pt);
        }

        public void SetFaceAccessibilityCheck(bool on)
        {
            Inspector_SetFaceAccessibilityCheck(_inspectorPtr, on);
        }

        public void SetEdgeAccessibilityCheck(bool on)
        {
            Inspector_SetEdgeAccessibilityCheck(_inspectorPtr, on);
        }

        /// <summary>
        /// The minimum thickness is sent together with the on flag in a single call, so turning the
        /// check off still passes a value.
        /// </summary>
        public void SetThicknessCheck(bool on, double minThickness)
        {
            Inspector_SetThicknessCheck(_inspectorPtr, on, minThickness);
        }

        public void SetClearanceCheck(bool on, double minClearance)
        {
            Inspector_SetClearanceCheck(_inspectorPtr, on, minClearance);
        }

        public void SetSharpCornerContours(bool on)
        {
            Inspector_SetSharpCornerContours(_inspectorPtr, on);
        }

        /// <summary>
        /// Forwards the file name and pixel size unchanged; the native call's success flag is
        /// returned to the caller.
        /// </summary>
        public bool DumpImage(string imgFilename, int width, int height)
        {
            return Inspector_DumpImage(_inspectorPtr, imgFilename, width, height);
        }
    }
}

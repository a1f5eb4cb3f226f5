/*
 * Exercises the asiCnc wrappers against small generated STEP-like models. The tests cover good and
 * missing files, the echo of every setting into the result JSON, status codes, and dumps of JSON,
 * assemblies, bodies and images. Most tests follow one order: build an Inspector, call Perform,
 * wrap it in an InspectFileResult, check the outputs, then Dispose. Some checks call the native
 * entry points directly with a results or inspector handle, to reach parts the wrapper does not
 * expose; those handles are freed by hand.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using asiCnc;
using Xunit;

namespace tests
{
    public class AsiCncTests
    {
        /// <summary>
        /// Parses the string overload of DumpJSON; dumpAAG adds an "aag" object, which is absent
        /// otherwise.
        /// </summary>
        private static JsonElement Json(InspectFileResult result, bool dumpAAG = false)
        {
            return JsonDocument.Parse(result.DumpJSON(dumpAAG)).RootElement;
        }

        /// <summary>
        /// NoInlining keeps the Inspector local inside this frame, so after the method returns
        /// nothing in the caller references the inspector except the result.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static InspectFileResult ResultOfADroppedInspector(string file)
        {
            var inspector = new Inspector(file);
            inspector.Perform();
            return new InspectFileResult(ref inspector);
        }

        [Fact]
        public void InspectsAModelAndReportsABadFile()
        {
            using var folder = new ModelFolder();
            string file = folder.Model("two.step", 2);
            var inspector = new Inspector(file);
            Assert.True(inspector.Perform());
            var result = new InspectFileResult(ref inspector);
            Assert.Equal(file, result.Filename());
            Assert.True(result.ElapsedTime() > 0);
            Assert.True(result.IsMultiBody());
            // IsBad is a static native call that takes the raw results handle from GetResults, not
            // the wrapper.
            Assert.False(InspectFileResult.InspectFileResult_IsBad(inspector.GetResults()));
            inspector.Dispose();

            // The inspector built in the helper is never disposed and has no other reference, so
            // after a forced collection and finalizers the result must still report its file name.
            var orphan = ResultOfADroppedInspector(file);
            GC.Collect();
            GC.WaitForPendingFinalizers();
            Assert.Equal(file, orphan.Filename());

            string missing = folder.PathOf("missing.step");
            var bad = new Inspector(missing);
            // A nonexistent file makes Perform return false instead of throwing, and the reason
            // text must contain the path.
            Assert.False(bad.Perform());
            Assert.True(InspectFileResult.InspectFileResult_IsBad(bad.GetResults()));
            Assert.Contains(missing, Marshal.PtrToStringAnsi(InspectFileResult.InspectFileResult_BadReason(bad.GetResults())));
            // A failed inspection still carries exactly one status code.
            Assert.Equal(1, new InspectFileResult(ref bad).StatusCodesNumber());
            bad.Dispose();
            // A second Dispose is expected to do nothing rather than throw.
            bad.Dispose();
        }

        [Fact]
        public void EverySettingReachesTheEngine()
        {
            using var folder = new ModelFolder();
            var inspector = new Inspector(folder.Model("two.step", 2));
            string output = folder.PathOf("perform.json");
            // With an output filename set, Perform also writes the result JSON to that file,
            // compared with DumpJSON at the end.
            inspector.SetOutputFilename(output);
            inspector.SetComputeVolumes(true);
            inspector.SetAutoOrient(true);
            inspector.SetSharpCornerContours(true);
            inspector.SetMaxHoleRadius(2.5);
            inspector.SetMaxBlendRadius(1.25);
            inspector.SetInspectionStrategy(Inspector.InspectionStrategy.Milling);
            // Two directions as flat x, y, z triples, +Z and +X; they must come back as the same
            // six numbers in the same order.
            inspector.SetFaceAccessibilityDirs(new[] { 0.0, 0.0, 1.0, 1.0, 0.0, 0.0 });
            inspector.SetFaceAccessibilityCheck(true);
            inspector.SetEdgeAccessibilityCheck(true);
            inspector.SetThicknessCheck(true, 0.5);
            inspector.SetClearanceCheck(true, 0.75);
            Assert.True(inspector.Perform());

            var json = Json(new InspectFileResult(ref inspector));
            Assert.Equal(output, json.GetProperty("outputFilename").GetString());
            foreach (string flag in new[] { "computeVolumes", "autoOrient", "sharpCornerContours", "faceAccessibilityCheck",
                                            "edgeAccessibilityCheck", "thicknessCheck", "clearanceCheck" })
            {
                Assert.True(json.GetProperty(flag).GetBoolean(), flag);
            }
            Assert.Equal(2.5, json.GetProperty("maxHoleRadius").GetDouble());
            Assert.Equal(1.25, json.GetProperty("maxBlendRadius").GetDouble());
            // Milling is expected to appear as the integer 2 in the JSON.
            Assert.Equal(2, json.GetProperty("inspectionStrategy").GetInt32());
            Assert.Equal(new[] { 0.0, 0.0, 1.0, 1.0, 0.0, 0.0 },
                         json.GetProperty("faceAccessibilityDirs").EnumerateArray().Select(d => d.GetDouble()));
            Assert.Equal(0.5, json.GetProperty("minThickness").GetDouble());
            Assert.Equal(0.75, json.GetProperty("minClearance").GetDouble());
            // JsonElement.ToString gives the raw text of an object, so the file written during
            // Perform must match the DumpJSON string, formatting included.
            Assert.Equal(json.ToString(), JsonDocument.Parse(File.ReadAllText(output)).RootElement.ToString());
            inspector.Dispose();
        }

        [Fact]
        public void StatusCodesFillOnlyAnArrayOfTheirCount()
        {
            using var folder = new ModelFolder();
            // A nonexistent file is used because its result holds exactly one status code, 1.
            var inspector = new Inspector(folder.PathOf("missing.step"));
            inspector.Perform();
            var result = new InspectFileResult(ref inspector);

            // Two entries do not match the count of one, so StatusCodes returns false, keeps the
            // same array object and leaves its contents as they were.
            int[] wrong = { 7, 7 };
            int[] kept = wrong;
            Assert.False(result.StatusCodes(ref wrong));
            Assert.Same(kept, wrong);
            Assert.Equal(new[] { 7, 7 }, wrong);

            int[] codes = new int[result.StatusCodesNumber()];
            Assert.True(result.StatusCodes(ref codes));
            Assert.Equal(new[] { 1 }, codes);
            inspector.Dispose();
        }

        [Fact]
        public void DumpsJSONToAStringAndAFile()
        {
            using var folder = new ModelFolder();
            var inspector = new Inspector(folder.Model("two.step", 2));
            inspector.Perform();
            var result = new InspectFileResult(ref inspector);

            var json = Json(result);
            Assert.True(json.GetProperty("ok").GetBoolean());
            Assert.Equal(2, json.GetProperty("bodies").GetInt32());
            Assert.False(json.TryGetProperty("aag", out _));
            // With dumpAAG the JSON gains an "aag" object whose face count is 2, one face for each
            // body of the model.
            Assert.Equal(2, Json(result, true).GetProperty("aag").GetProperty("faces").GetInt32());

            string file = folder.PathOf("result.json");
            Assert.True(result.DumpJSON(true, file));
            Assert.Equal(2, JsonDocument.Parse(File.ReadAllText(file)).RootElement.GetProperty("aag").GetProperty("faces").GetInt32());
            // The file overload returns false rather than throwing when the target directory does
            // not exist.
            Assert.False(result.DumpJSON(false, folder.PathOf("no/such/dir.json")));
            inspector.Dispose();
        }

        [Fact]
        public void DumpsTheAssemblyAndBodiesInTheFormatsAsked()
        {
            using var folder = new ModelFolder();
            string model = folder.Model("two.step", 2);
            var inspector = new Inspector(model);
            inspector.Perform();
            var result = new InspectFileResult(ref inspector);

            // OutputSolidFmt_All writes STEP and glTF files, each as a plain and a _featured
            // variant.
            Assert.True(result.DumpAssembly(folder.Dir, "asm", InspectFileResult.OutputSolidFmt.OutputSolidFmt_All));
            foreach (string name in new[] { "asm.step", "asm_featured.step", "asm.gltf", "asm_featured.gltf" })
            {
                Assert.True(File.Exists(folder.PathOf(name)), name);
            }
            // The plain STEP assembly must have the same text as the generated input model.
            Assert.Equal(File.ReadAllText(model), File.ReadAllText(folder.PathOf("asm.step")));
            // Parsing only checks that the glTF file is valid JSON; Parse throws otherwise.
            JsonDocument.Parse(File.ReadAllText(folder.PathOf("asm.gltf")));

            // DumpBodies writes one file per body, named prefix_n with n counting from 1.
            Assert.True(result.DumpBodies(folder.Dir, "body", InspectFileResult.OutputSolidFmt.OutputSolidFmt_STEP, 1.0));
            Assert.Equal(new[] { "body_1.step", "body_2.step" },
                         Directory.GetFiles(folder.Dir, "body*").Select(Path.GetFileName).Order());
            // The scale argument appears as the first glTF node's scale, 0.001 here.
            Assert.True(result.DumpBodies(folder.Dir, "scaled", InspectFileResult.OutputSolidFmt.OutputSolidFmt_GLTF, 0.001));
            var node = JsonDocument.Parse(File.ReadAllText(folder.PathOf("scaled_2.gltf"))).RootElement.GetProperty("nodes")[0];
            Assert.Equal(0.001, node.GetProperty("scale")[0].GetDouble());
            // With format 0 no format is selected and the dump returns false, as it does for a
            // directory that does not exist.
            Assert.False(result.DumpAssembly(folder.Dir, "none", 0));
            Assert.False(result.DumpAssembly(folder.PathOf("no/such/dir"), "asm", InspectFileResult.OutputSolidFmt.OutputSolidFmt_STEP));
            inspector.Dispose();

            var bad = new Inspector(folder.PathOf("missing.step"));
            bad.Perform();
            // Dumping from a failed inspection returns false even when every format is asked for.
            Assert.False(new InspectFileResult(ref bad).DumpAssembly(folder.Dir, "bad", InspectFileResult.OutputSolidFmt.OutputSolidFmt_All));
            bad.Dispose();
        }

        [Fact]
        public void DumpsABlankImage()
        {
            using var folder = new ModelFolder();
            var inspector = new Inspector(folder.Model("two.step", 2));
            inspector.Perform();
            string image = folder.PathOf("shot.ppm");
            // The image is a binary PPM with the header "P6\n4 3\n255\n" and then three bytes per
            // pixel, so 4 by 3 gives 11 header bytes plus 36 pixel bytes, 47 in all.
            Assert.True(inspector.DumpImage(image, 4, 3));
            byte[] bytes = File.ReadAllBytes(image);
            Assert.StartsWith("P6\n4 3\n255\n", System.Text.Encoding.ASCII.GetString(bytes));
            Assert.Equal("P6\n4 3\n255\n".Length + 4 * 3 * 3, bytes.Length);
            // A zero width makes DumpImage return false.
            Assert.False(inspector.DumpImage(folder.PathOf("empty.ppm"), 0, 3));
            inspector.Dispose();
        }

        [Fact]
        public void KeepsOrReleasesTheDocument()
        {
            // The document is reached only through the native handle, which the Inspector class keeps private.
            using var folder = new ModelFolder();
            // Inspector_Create returns a raw native handle that no wrapper disposes, so
            // Inspector_Delete at the end must free it.
            IntPtr inspector = Inspector.Inspector_Create(folder.Model("two.step", 2));
            // Releasing the document is off by default.
            Assert.False(Inspector.Inspector_IsReleaseDocument(inspector));
            Inspector.Inspector_SetUpdateDocument(inspector, true);
            Assert.True(Inspector.Inspector_IsUpdateDocument(inspector));
            // After Perform with updating on, the assembly document must be non-null until
            // ReleaseDocument clears it.
            Assert.True(Inspector.Inspector_Perform(inspector));
            Assert.NotEqual(IntPtr.Zero, Inspector.Inspector_GetAssemblyDoc(inspector));
            Inspector.Inspector_ReleaseDocument(inspector);
            Assert.Equal(IntPtr.Zero, Inspector.Inspector_GetAssemblyDoc(inspector));

            // With release on, Perform itself drops the document, so none is left afterwards.
            Inspector.Inspector_SetReleaseDocument(inspector, true);
            Assert.True(Inspector.Inspector_IsReleaseDocument(inspector));
            Assert.True(Inspector.Inspector_Perform(inspector));
            Assert.Equal(IntPtr.Zero, Inspector.Inspector_GetAssemblyDoc(inspector));
            Inspector.Inspector_Delete(inspector);
        }

        [Fact]
        public void MatchesResultsOfTheSameModel()
        {
            using var folder = new ModelFolder();
            var first = new Inspector(folder.Model("a.step", 2));
            var second = new Inspector(folder.Model("b.step", 2));
            var other = new Inspector(folder.Model("c.step", 3));
            var bad = new Inspector(folder.PathOf("missing.step"));
            foreach (var inspector in new[] { first, second, other, bad })
            {
                inspector.Perform();
            }
            // Two files with the same generated text match within both 1e-3 tolerances; a
            // three-body model does not, and a failed result does not match even itself.
            Assert.True(InspectFileResult.InspectFileResult_Match(first.GetResults(), second.GetResults(), 1e-3, 1e-3));
            Assert.False(InspectFileResult.InspectFileResult_Match(first.GetResults(), other.GetResults(), 1e-3, 1e-3));
            Assert.False(InspectFileResult.InspectFileResult_Match(bad.GetResults(), bad.GetResults(), 1e-3, 1e-3));
            foreach (var inspector in new[] { first, second, other, bad })
            {
                inspector.Dispose();
            }
        }
    }
}

/*
 * Exercises the torlaVia wrappers against generated STEP-like models, adding unit conversion, the
 * managed k-factor callback, segment output, flat shapes, profile slices, welding paths and
 * per-part images. Tests build an Inspector, call Perform, wrap it in an InspectFileResult, check
 * files or JSON, then Dispose. Where the wrapper exposes no method for a setting or for the
 * document, the tests use the raw native handle. They free that handle, and any native string it
 * returns, by hand. Two non-inlined helpers isolate objects, so that a forced collection can check
 * that results and callbacks outlive their last direct reference.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using torlaVia;
using Xunit;

namespace tests
{
    public class TorlaViaTests
    {
        /// <summary>
        /// dumpAAG adds an "aag" object and dumpSegments a "segments" count; each key is absent
        /// when its flag is false.
        /// </summary>
        private static JsonElement Json(InspectFileResult result, bool dumpAAG = false, bool dumpSegments = false)
        {
            return JsonDocument.Parse(result.DumpJSON(dumpAAG, dumpSegments)).RootElement;
        }

        /// <summary>
        /// NoInlining confines the Inspector to this frame, so the caller holds only the result
        /// before it forces a collection.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static InspectFileResult ResultOfADroppedInspector(string file)
        {
            var inspector = new Inspector(file);
            inspector.Perform();
            return new InspectFileResult(ref inspector);
        }

        /// <summary>
        /// The lambda is created here, outside the test's frame, so after a collection only the
        /// Inspector can still reach it. It records every radius and thickness it is given and
        /// returns the default k-factor.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void SetACountingKFunction(Inspector inspector, List<(double, double)> calls)
        {
            inspector.SetKFunction((radius, thickness) =>
            {
                calls.Add((radius, thickness));
                return Defaults.kFactor;
            });
        }

        [Fact]
        public void InspectsAModelWithItsUnitAndReportsABadFile()
        {
            using var folder = new ModelFolder();
            // The extra unit text declares an inch unit based on millimetres, so the file's
            // lengths need converting.
            string file = folder.Model("inch.step", 2, "CONVERSION_BASED_UNIT('INCH',#2) SI_UNIT(.MILLI.,.METRE.)");
            var inspector = new Inspector(file);
            Assert.True(inspector.Perform());
            var result = new InspectFileResult(ref inspector);
            Assert.Equal(file, result.Filename());
            Assert.True(result.IsMultiBody());
            // Unlike the asiCnc checks, these also use IsOk, which is true here and false for the
            // failed inspection below.
            Assert.True(InspectFileResult.InspectFileResult_IsOk(inspector.GetResults()));
            // The original unit reads "inch", and converting it to millimetres takes a factor of
            // 25.4.
            Assert.Equal("inch", result.OriginalUnitString());
            Assert.Equal(25.4, result.UnitScaleFactor());
            inspector.Dispose();

            // After a forced collection, the result of the undisposed, unreferenced inspector must
            // still answer.
            var orphan = ResultOfADroppedInspector(file);
            GC.Collect();
            GC.WaitForPendingFinalizers();
            Assert.Equal(file, orphan.Filename());

            string missing = folder.PathOf("missing.step");
            var bad = new Inspector(missing);
            // A nonexistent file fails Perform without throwing; the reason names the path, and
            // the second Dispose must do nothing.
            Assert.False(bad.Perform());
            Assert.True(InspectFileResult.InspectFileResult_IsBad(bad.GetResults()));
            Assert.False(InspectFileResult.InspectFileResult_IsOk(bad.GetResults()));
            Assert.Contains(missing, Marshal.PtrToStringAnsi(InspectFileResult.InspectFileResult_BadReason(bad.GetResults())));
            bad.Dispose();
            bad.Dispose();
        }

        [Fact]
        public void EverySettingReachesTheEngine()
        {
            using var folder = new ModelFolder();
            var inspector = new Inspector(folder.Model("two.step", 2));
            // Each setter must be echoed into the result JSON, and the two getters are checked
            // before Perform as well.
            inspector.SetRefSeedFaceId(7);
            inspector.SetRecognizeProfiles(true);
            // The three profile values come back under a nested "profileParams" object.
            inspector.SetProfileParams(new Inspector.ProfileParams { Allowance = 95.5, SliceSamples = 15, Bins = 128 });
            inspector.SetRecognizeBentPipes(true);
            inspector.SetFindWeldings(true);
            inspector.SetSimulateBending(true);
            inspector.SetMaxEngravingDepth(2.5);
            inspector.SetParallelBendToler(0.25);
            inspector.SetConvertFlatToPolylines(true);
            inspector.SetExtractSegmentsInfo(true);
            inspector.SetReleaseDocument(true);
            inspector.SetUpdateDocument(true);
            Assert.Equal(7, inspector.GetRefSeedFaceId());
            Assert.Equal(0.25, inspector.GetParallelBendToler());
            Assert.True(inspector.Perform());

            var json = Json(new InspectFileResult(ref inspector));
            Assert.Equal(7, json.GetProperty("refSeedFaceId").GetInt32());
            foreach (string flag in new[] { "recognizeProfiles", "recognizeBentPipes", "findWeldings", "simulateBending",
                                            "convertFlatToPolylines", "extractSegmentsInfo", "releaseDocument", "updateDocument" })
            {
                Assert.True(json.GetProperty(flag).GetBoolean(), flag);
            }
            var profile = json.GetProperty("profileParams");
            Assert.Equal(95.5, profile.GetProperty("allowance").GetDouble());
            Assert.Equal(15, profile.GetProperty("sliceSamples").GetInt32());
            Assert.Equal(128, profile.GetProperty("bins").GetInt32());
            Assert.Equal(2.5, json.GetProperty("maxEngravingDepth").GetDouble());
            Assert.Equal(0.25, json.GetProperty("parallelBendToler").GetDouble());
            inspector.Dispose();

            // The Inspector class has no method for this setting: it is reached through the native handle.
            IntPtr handle = Inspector.Inspector_Create(folder.Model("one.step", 1));
            // Set and get go through the native handle alone, and the value must also appear in
            // the JSON text.
            Inspector.Inspector_SetAngDeviationForPerpendicularCuts(handle, 0.125);
            Assert.Equal(0.125, Inspector.Inspector_GetAngDeviationForPerpendicularCuts(handle));
            // DumpJSONtoString returns a native buffer, so the text is copied into a managed
            // string first and only then freed with FreeMalloc.
            IntPtr text = InspectFileResult.InspectFileResult_DumpJSONtoString(Inspector.Inspector_GetResult(handle), false, false);
            // The match depends on the JSON having a space after the colon and 0.125 written
            // exactly.
            Assert.Contains("\"angDeviationForPerpendicularCuts\": 0.125", Marshal.PtrToStringAnsi(text));
            InspectFileResult.InspectFileResult_FreeMalloc(text);
            // The handle is not wrapped, so it is deleted by hand.
            Inspector.Inspector_Delete(handle);
        }

        [Fact]
        public void CallsTheKFactorFunctionDuringPerform()
        {
            using var folder = new ModelFolder();
            var inspector = new Inspector(folder.Model("two.step", 2));
            var calls = new List<(double, double)>();
            // The callback is set in the helper and a collection follows, to check that the
            // delegate survives a GC; it is not called before Perform.
            SetACountingKFunction(inspector, calls);
            GC.Collect();
            GC.WaitForPendingFinalizers();
            Assert.Empty(calls);
            inspector.Perform();
            // For the two-body model the engine calls the function once, with radius 2.0 and
            // thickness 1.0, and the returned value is stored as kFactor.
            Assert.Equal(new[] { (2.0, 1.0) }, calls);
            Assert.Equal(Defaults.kFactor, Json(new InspectFileResult(ref inspector)).GetProperty("kFactor").GetDouble());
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
            Assert.False(json.TryGetProperty("segments", out _));
            Assert.Equal(2, Json(result, true, false).GetProperty("aag").GetProperty("faces").GetInt32());
            // Segments are reported as a count: 2 for this model.
            Assert.Equal(2, Json(result, false, true).GetProperty("segments").GetInt32());

            string file = folder.PathOf("result.json");
            // Passing both flags to the file overload writes both extra sections.
            Assert.True(result.DumpJSON(true, true, file));
            var written = JsonDocument.Parse(File.ReadAllText(file)).RootElement;
            Assert.Equal(2, written.GetProperty("aag").GetProperty("faces").GetInt32());
            Assert.Equal(2, written.GetProperty("segments").GetInt32());
            // A target directory that does not exist makes the file overload return false.
            Assert.False(result.DumpJSON(false, false, folder.PathOf("no/such/dir.json")));
            inspector.Dispose();
        }

        [Fact]
        public void DumpsSolidsFlatShapesSlicesAndWeldings()
        {
            using var folder = new ModelFolder();
            var inspector = new Inspector(folder.Model("two.step", 2));
            inspector.Perform();
            var result = new InspectFileResult(ref inspector);

            Assert.True(result.DumpAssembly(folder.Dir, "asm", InspectFileResult.OutputSolidFmt.OutputSolidFmt_All));
            // OutputSolidFmt_All yields four files starting with the prefix.
            Assert.Equal(4, Directory.GetFiles(folder.Dir, "asm*").Length);
            Assert.True(result.DumpBodies(folder.Dir, "body", InspectFileResult.OutputSolidFmt.OutputSolidFmt_GLTF, 0.001));
            Assert.Equal(new[] { "body_1.gltf", "body_2.gltf" },
                         Directory.GetFiles(folder.Dir, "body*").Select(Path.GetFileName).Order());
            var node = JsonDocument.Parse(File.ReadAllText(folder.PathOf("body_2.gltf"))).RootElement.GetProperty("nodes")[0];
            Assert.Equal(0.001, node.GetProperty("scale")[0].GetDouble());
            Assert.False(result.DumpAssembly(folder.Dir, "none", 0));

            // Flat formats are bit flags: combining DXF and SVG yields exactly those two files and
            // nothing else with the prefix.
            Assert.True(result.DumpFlatShapes(folder.Dir, "flat", InspectFileResult.OutputFlatFmt.OutputFlatFmt_DXF | InspectFileResult.OutputFlatFmt.OutputFlatFmt_SVG));
            Assert.Equal(new[] { "flat.dxf", "flat.svg" },
                         Directory.GetFiles(folder.Dir, "flat*").Select(Path.GetFileName).Order());
            // The CSV must hold as many lines as the number passed, 5 here.
            Assert.True(result.DumpProfileSlices(folder.Dir, "profile", 5));
            Assert.Equal(5, File.ReadAllLines(folder.PathOf("profile_slices.csv")).Length);
            // Welding paths go to prefix_welding.json, which must parse as JSON; a directory that
            // does not exist returns false.
            Assert.True(result.DumpWeldingPaths(folder.Dir, "weld"));
            JsonDocument.Parse(File.ReadAllText(folder.PathOf("weld_welding.json")));
            Assert.False(result.DumpWeldingPaths(folder.PathOf("no/such/dir"), "weld"));
            inspector.Dispose();

            var bad = new Inspector(folder.PathOf("missing.step"));
            bad.Perform();
            var badResult = new InspectFileResult(ref bad);
            // Flat shapes and slices from a failed inspection both return false and leave no file
            // with the prefix behind.
            Assert.False(badResult.DumpFlatShapes(folder.Dir, "bad", InspectFileResult.OutputFlatFmt.OutputFlatFmt_All));
            Assert.False(badResult.DumpProfileSlices(folder.Dir, "bad", 5));
            Assert.Empty(Directory.GetFiles(folder.Dir, "bad*"));
            bad.Dispose();
        }

        [Fact]
        public void DumpsAnImageAndOnePerPart()
        {
            using var folder = new ModelFolder();
            var inspector = new Inspector(folder.Model("two.step", 2));
            inspector.Perform();
            Assert.True(inspector.DumpImage(folder.PathOf("shot.ppm"), 4, 3));
            Assert.Equal("P6\n4 3\n255\n".Length + 4 * 3 * 3, new FileInfo(folder.PathOf("shot.ppm")).Length);
            // DumpImageForParts writes prefix_n.ppm for each part, n from 1, at the given size; a
            // zero width returns false.
            Assert.True(inspector.DumpImageForParts(folder.Dir, "part", 2, 2));
            Assert.Equal(new[] { "part_1.ppm", "part_2.ppm" },
                         Directory.GetFiles(folder.Dir, "part*").Select(Path.GetFileName).Order());
            Assert.False(inspector.DumpImageForParts(folder.Dir, "empty", 0, 2));
            inspector.Dispose();
        }

        [Fact]
        public void KeepsOrReleasesTheDocument()
        {
            // The document is reached only through the native handle, which the Inspector class keeps private.
            using var folder = new ModelFolder();
            // The same sequence as the asiCnc test runs here: release is off by default, and
            // ReleaseDocument clears the document kept after Perform. With release on, Perform
            // leaves no document, and the raw handle is deleted by hand.
            IntPtr inspector = Inspector.Inspector_Create(folder.Model("two.step", 2));
            Assert.False(Inspector.Inspector_IsReleaseDocument(inspector));
            Inspector.Inspector_SetUpdateDocument(inspector, true);
            Assert.True(Inspector.Inspector_IsUpdateDocument(inspector));
            Assert.True(Inspector.Inspector_Perform(inspector));
            Assert.NotEqual(IntPtr.Zero, Inspector.Inspector_GetAssemblyDoc(inspector));
            Inspector.Inspector_ReleaseDocument(inspector);
            Assert.Equal(IntPtr.Zero, Inspector.Inspector_GetAssemblyDoc(inspector));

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
            // The second file declares centimetres instead of millimetres yet still matches the
            // first within the tolerances, while the one-body model does not.
            var second = new Inspector(folder.Model("b.step", 2, "SI_UNIT(.CENTI.,.METRE.)"));
            var other = new Inspector(folder.Model("c.step", 1));
            foreach (var inspector in new[] { first, second, other })
            {
                inspector.Perform();
            }
            Assert.True(InspectFileResult.InspectFileResult_Match(first.GetResults(), second.GetResults(), 1e-3, 1e-3));
            Assert.False(InspectFileResult.InspectFileResult_Match(first.GetResults(), other.GetResults(), 1e-3, 1e-3));
            foreach (var inspector in new[] { first, second, other })
            {
                inspector.Dispose();
            }
        }
    }
}

/*
 * Runs a machining inspection and then a sheet-metal inspection of one model, printing a summary
 * and writing JSON, solid, flat and image files into the output folder. Each inspection follows
 * the same order: configure the inspector, call Perform, wrap it in an InspectFileResult, then
 * print the failure reason or dump the outputs. The inspector is disposed on both paths. Main
 * turns the outcome into an exit code.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace example
{
    /// <summary>
    /// Runs both inspectors on one model file and writes what they give into a folder:
    /// dotnet run --project example -- MODEL_FILE OUTPUT_FOLDER
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // Exit code 2 marks a usage error, kept apart from the 1 returned when an inspection
            // or a dump fails.
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: example MODEL_FILE OUTPUT_FOLDER");
                return 2;
            }
            // CreateDirectory also succeeds when the folder already exists, and FullName hands
            // both inspectors an absolute path.
            string outputDir = Directory.CreateDirectory(args[1]).FullName;
            // The && short-circuits, so the sheet-metal inspection runs only when the machining
            // one fully succeeded, dumps included.
            return InspectMachining(args[0], outputDir) && InspectSheetMetal(args[0], outputDir) ? 0 : 1;
        }

        /// <summary>
        /// Prints whether one output was written and returns the flag unchanged, so several calls
        /// can be combined with &amp;.
        /// </summary>
        private static bool Wrote(bool ok, string what)
        {
            Console.WriteLine((ok ? "wrote " : "could not write ") + what);
            return ok;
        }

        private static bool InspectMachining(string model, string outputDir)
        {
            var inspector = new asiCnc.Inspector(model);
            inspector.SetInspectionStrategy(asiCnc.Inspector.InspectionStrategy.Milling);
            inspector.SetThicknessCheck(true, 1.0);
            // Directions are packed as consecutive x, y, z triples: here +Z and then -Z.
            inspector.SetFaceAccessibilityDirs(new[] { 0.0, 0.0, 1.0, 0.0, 0.0, -1.0 });
            bool ok = inspector.Perform();
            var result = new asiCnc.InspectFileResult(ref inspector);
            if (!ok)
            {
                // The reason comes back as a native pointer to an ANSI string, read from the raw
                // results handle rather than through the wrapper.
                Console.WriteLine("asiCnc: " + Marshal.PtrToStringAnsi(asiCnc.InspectFileResult.InspectFileResult_BadReason(inspector.GetResults())));
                inspector.Dispose();
                return false;
            }
            Console.WriteLine($"asiCnc: inspected {result.Filename()} in {result.ElapsedTime():F6} s, multi-body: {result.IsMultiBody()}");
            // The array must have exactly StatusCodesNumber entries; the tests show StatusCodes
            // refuses an array of any other length.
            int[] codes = new int[result.StatusCodesNumber()];
            result.StatusCodes(ref codes);
            Console.WriteLine("asiCnc: status codes [" + string.Join(", ", codes) + "]");

            // The non-short-circuiting & runs all three dumps even when an earlier one fails,
            // while ok still ends false if any of them did.
            ok = Wrote(result.DumpJSON(false, Path.Combine(outputDir, "asiCnc.json")), "asiCnc.json")
               & Wrote(result.DumpAssembly(outputDir, "asiCnc", asiCnc.InspectFileResult.OutputSolidFmt.OutputSolidFmt_STEP), "asiCnc.step")
               & Wrote(inspector.DumpImage(Path.Combine(outputDir, "asiCnc.ppm"), 320, 240), "asiCnc.ppm");
            inspector.Dispose();
            Console.WriteLine("asiCnc: disposed the inspector");
            return ok;
        }

        private static bool InspectSheetMetal(string model, string outputDir)
        {
            var inspector = new torlaVia.Inspector(model);
            inspector.SetProfileParams(new torlaVia.Inspector.ProfileParams
            {
                Allowance    = torlaVia.Defaults.profileRecognitionAllowance,
                SliceSamples = torlaVia.Defaults.profileRecognitionSlices,
                Bins         = torlaVia.Defaults.profileRecognitionBins
            });
            // The k-factor callback receives a radius and a thickness; this one ignores both and
            // always returns the default.
            inspector.SetKFunction((radius, thickness) => torlaVia.Defaults.kFactor);
            bool ok = inspector.Perform();
            var result = new torlaVia.InspectFileResult(ref inspector);
            if (!ok)
            {
                Console.WriteLine("torlaVia: " + Marshal.PtrToStringAnsi(torlaVia.InspectFileResult.InspectFileResult_BadReason(inspector.GetResults())));
                inspector.Dispose();
                return false;
            }
            // UnitScaleFactor converts the file's original length unit to millimetres; an inch
            // model gives 25.4, as the tests check.
            Console.WriteLine($"torlaVia: original unit '{result.OriginalUnitString()}', scale {result.UnitScaleFactor()} to mm");

            // DumpBodies puts a body number after the prefix for each body, as the tests check
            // with body_1 and body_2.
            ok = Wrote(result.DumpJSON(false, false, Path.Combine(outputDir, "torlaVia.json")), "torlaVia.json")
               & Wrote(result.DumpFlatShapes(outputDir, "torlaVia", torlaVia.InspectFileResult.OutputFlatFmt.OutputFlatFmt_All), "torlaVia.x_t, torlaVia.dxf, torlaVia.svg")
               & Wrote(result.DumpBodies(outputDir, "torlaVia", torlaVia.InspectFileResult.OutputSolidFmt.OutputSolidFmt_STEP, 1.0), "torlaVia_<n>.step for each body");
            inspector.Dispose();
            Console.WriteLine("torlaVia: disposed the inspector");
            return ok;
        }
    }
}

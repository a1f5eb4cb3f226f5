using System.Text;

namespace tests
{
    /// <summary>
    /// A fresh folder that the tests write small STEP-like model files into; each body has one
    /// face and one edge.
    /// </summary>
    public sealed class ModelFolder : IDisposable
    {
        public readonly string Dir = Directory.CreateTempSubdirectory("inspect").FullName;

        public string Model(string name, int bodies, string unit = "SI_UNIT(.MILLI.,.METRE.)")
        {
            var text = new StringBuilder("ISO-10303-21;\nDATA;\n#1=(LENGTH_UNIT() NAMED_UNIT(*) " + unit + ");\n");
            for (int i = 1; i <= bodies; i++)
            {
                text.Append($"#{i}0=MANIFOLD_SOLID_BREP('',#{i}1);\n#{i}1=ADVANCED_FACE('',(#{i}2),#1,.T.);\n#{i}2=EDGE_CURVE('',#1,#1,#1,.T.);\n");
            }
            text.Append("ENDSEC;\nEND-ISO-10303-21;\n");
            string path = PathOf(name);
            File.WriteAllText(path, text.ToString());
            return path;
        }

        public string PathOf(string name) => Path.Combine(Dir, name);

        public void Dispose() => Directory.Delete(Dir, true);
    }
}

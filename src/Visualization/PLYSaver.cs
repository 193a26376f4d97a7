/*
 * Writes an incoming array of 3D points to an ASCII PLY file, one vertex per line. Execute takes a
 * new file name from the filename port when the inputs have changed and that port is linked, then
 * writes only while the shared newFile flag is set. Setting FileName also raises that flag, so the
 * next Execute rewrites the file.
 */
using Jaldefen.Mve.Core;

namespace Jaldefen.Mve.Visualization
{
    class PLYSaver : Module
    {
        private string filename = null;

        public string FileName {
            get {
                return this.filename;
            }
            set {
                this.filename = value;
                this.newFile = true;
            }
        }

        private UniformDataArray data = null;

        private bool newFile = false;

        public PLYSaver()
        {
            AddInPort("Point3D array", typeof(UniformDataArray));
            AddInPort("filename", typeof(Strings.MveString), false);
        }

        override public void Execute()
        {
            if (!IsAllDataSame())
            {
                // When the port is unlinked, the name set through FileName is kept.
                if (GetInPort("filename").Link != null)
                {
                    this.FileName = ((Strings.MveString)this.GetInput("filename")).Value;
                }
                // Any input change forces a rewrite, even without a new name.
                newFile = true;
            }
            if (newFile)
            {
                newFile = false;

                this.data = (UniformDataArray)this.GetInput("Point3D array");
                System.IO.StreamWriter file = new System.IO.StreamWriter(this.FileName);
                file.WriteLine("ply");
                file.WriteLine("format ascii 1.0");
                // This count must match the number of vertex lines written below.
                file.WriteLine("element vertex " + this.data.Count);
                file.WriteLine("property float x");
                file.WriteLine("property float y");
                file.WriteLine("property float z");
                file.WriteLine("end_header");

                for (int i = 0; i < this.data.Count; i++)
                {
                    // Invariant culture keeps the decimal separator a period whatever the system
                    // locale.
                    file.Write(((Point3D)this.data[i]).X.ToString(System.Globalization.CultureInfo.InvariantCulture) + " ");
                    file.Write(((Point3D)this.data[i]).Y.ToString(System.Globalization.CultureInfo.InvariantCulture) + " ");
                    file.WriteLine(((Point3D)this.data[i]).Z.ToString(System.Globalization.CultureInfo.InvariantCulture));
                }

                file.Close();
            }
        }
    }
}

/*
 * Reads a list of points from a text file and sends them out as a uniform array of Point3D. The
 * file name is set through FileName, or copied from the linked string input during Execute.
 * Setting it marks the data as new. Execute reads the file again only while that flag is set, then
 * clears it and publishes the array.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Jaldefen.Mve.Core;
using Jaldefen.Mve.Strings;

namespace Jaldefen.Mve.Visualization
{
    class PTSLoader : Module
    {
        private string _filename = null;
        public string FileName
        {
            get { return _filename; }
            set
            {
                // The error box does not stop the assignment, so the name is stored and flagged
                // even when the file is missing.
                if (!File.Exists(value))
                {
                    MessageBox.Show(
                        "Invalid file name!\n\nClick Cancel or choose existing file.",
                        "Error",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error);
                }
                _filename = value;
                _newFile = true;
            }
        }
        private bool _newFile = false;
        private UniformDataArray _output = null;


        public PTSLoader()
        {
            AddInPort("filename", typeof(MveString), false);

            AddOutPort("Point3D array", typeof(UniformDataArray));
        }

        public override void Execute()
        {
            if (GetInPort("filename").Link != null)
            {
                if (!IsAllDataSame())
                {
                    FileName = ((MveString)GetInput("filename")).Value;
                }
            }

            if (_newFile)
            {
                _newFile = false;
                readPoints();
                SetOutput("Point3D array", _output);
            }
        }

        private void readPoints()
        {
            StreamReader sr = new StreamReader(FileName);
            string line = sr.ReadLine();
            string[] elements;
            // The first line holds the point count, which sizes the array and fixes how many more
            // lines are read.
            int count = int.Parse(line);
            _output = new UniformDataArray(typeof(Point3D), count);
            Regex regex = new Regex("\\s+");
            for (int i = 0; i < count; i++)
            {
                // Trimming first stops Split from producing an empty leading field, so for example
                // " 1.5 2 " becomes Point3D(1.5, 2, 0) with z defaulting to zero.
                line = sr.ReadLine().Trim();
                elements = regex.Split(line);

                _output[i] = new Point3D(double.Parse(elements[0], CultureInfo.InvariantCulture), double.Parse(elements[1], CultureInfo.InvariantCulture), elements.Length < 3 ? 0 : double.Parse(elements[2], CultureInfo.InvariantCulture));
            }

            sr.Close();
        }
    }
}

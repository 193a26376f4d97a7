/*
 * Loads vertex positions from a text PLY file into a UniformDataArray of Point3D and publishes it
 * on the module's output port. The file name comes from the FileName property or from the linked
 * "filename" input port. Setting the name marks a pending load, and Execute reads the file only
 * while that flag is set, so unchanged input is not reread.
 */
using System;
using System.Linq;
using System.Globalization;
using Jaldefen.Mve.Core;
using Jaldefen.Mve.Strings;
using System.IO;
using System.Windows.Forms;
using System.Text.RegularExpressions;

namespace Jaldefen.Mve.Visualization
{
    class PLYLoader : Module
    {
        private string filename = null;
        private bool newFile = false;

        public String FileName
        {
            get
            {
                return filename;
            }
            set
            {
                // A missing file only shows a message box; the name is still stored and flagged as
                // new.
                if (!File.Exists(value))
                {
                    MessageBox.Show("Invalid file name!\n\nClick Cancel or choose existing file.", "Error", 
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                
                filename = value;
                newFile = true;

            }
        }

        //output
        private UniformDataArray output = null;

        /// <summary>
        /// Adds input and output ports
        /// </summary>
        public PLYLoader() : base()
        {
            //new input ports
            AddInPort("filename", typeof(MveString), false);

            //new output ports
            AddOutPort("Point3D array", typeof(UniformDataArray));
        }

        public override void Execute()
        {
            if (GetInPort("filename").Link != null)
            {
                // The port value is copied into FileName only when IsAllDataSame returns false,
                // and that copy sets newFile.
                if (IsAllDataSame() == false)
                {
                    this.FileName = ((MveString)GetInput("filename")).Value;
                }
            }

            if (newFile == true)
            {
                // The flag is cleared before reading, so if readPoints throws, later executions do
                // not retry until a new name is set.
                newFile = false;
                readPoints();
                SetOutput("Point3D array", output);
           }
        }

        // reads PLY file
        private void readPoints()
        {
            StreamReader file = new StreamReader(filename);
            string line;

            //read header
            do
            {
                line = file.ReadLine();
            } while (!line.Contains("element vertex"));
           
            // Skips the 14 characters of "element vertex": for "element vertex 8" it leaves " 8",
            // which Int32.Parse accepts despite the leading space.
            line = line.Substring(14);
            int num = Int32.Parse(line);

            // every vertex row takes at least one byte of the file
            if (num < 0 || num > file.BaseStream.Length)
            {
                file.Close();
                throw new InvalidDataException("Invalid vertex count in PLY header.");
            }

            do
            {
                line = file.ReadLine();
            } while (!line.Contains("end_header"));

            output = new UniformDataArray(typeof(Point3D), num);

            Regex regex = new Regex(@"\s+");
            int k = 0;
            //read input points
            while (k < num)
            {
                line = file.ReadLine().Trim();
                string[] numbers = regex.Split(line);
                // Whitespace runs split the row, and the first two tokens give x and y. The third
                // token gives z, or z is 0 when there are only two tokens. Extra tokens are
                // ignored, so "1.5 2 3 255" gives (1.5, 2, 3).
                output[k] = new Point3D(Double.Parse(numbers[0], CultureInfo.InvariantCulture), Double.Parse(numbers[1], CultureInfo.InvariantCulture), (numbers.Length < 3) ? 0 : Double.Parse(numbers[2], CultureInfo.InvariantCulture));
                k++;
            }
            file.Close();
        }
    }
}

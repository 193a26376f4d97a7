/*
 * Reads a fixed-width text elevation grid file into a UniformDataArray of Point3D and publishes it
 * on the module's output port. Execute takes the file name from the linked input when inputs
 * change, and the FileName setter raises newFile so the file is parsed once per change. readPoints
 * loads 1024-character blocks into the shared buffer, and the read* helpers parse fixed offsets of
 * whichever block is current. The header comes from the first block, and each column's data begins
 * in a new block.
 */
using System;
using Jaldefen.Mve.Core;
using Jaldefen.Mve.Strings;
using System.Globalization;
using System.Windows.Forms;
using System.IO;

namespace Jaldefen.Mve.Visualization
{
	class DEMLoader : Module
	{
		char[]		buffer;
		public String FileName
		{
			get
			{
				return filename;
			}
			set
			{
                // A missing path only triggers a warning; it is still stored and newFile is still
                // set, so the next Execute tries to open it.
                if (!File.Exists(value))
                {
                    MessageBox.Show("Invalid file name!\n\nClick Cancel or choose existing file.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
				filename = value;
				newFile = true;
			}
		}

        String		filename = null;
		Boolean		newFile = false;

		UniformDataArray	output = null;

		public DEMLoader()
		{
			AddInPort("filename", typeof(MveString), false);
            AddOutPort("Point3D array", typeof(UniformDataArray));
		}



		public override void Execute()
		{
			if (GetInPort("filename").Link != null)
			{
				if (IsAllDataSame() == false)
				{
					this.FileName = (GetInput("filename") as MveString).Value; 
				}
			}

			if (newFile == true)
			{
				// Cleared before parsing, so a parse that throws is not retried on every Execute.
				newFile = false;
				readPoints();
				SetOutput("Point3D array", output);
			}
		}


		void readPoints()
		{
			StreamReader reader = new StreamReader(FileName);

			buffer = new char[1024];

			reader.ReadBlock(buffer, 0, 1024);

			int GroundUnit = readGroundUnit();
			int ElevationUnit = readElevationUnit();
			double[] Resolution = readResolution();
			int	cols = readCols();

			// The second block holds the row count and the first column's origin and elevations.
			reader.ReadBlock(buffer, 0, 1024);

			int	rows = readRows();

			// every elevation value takes 6 characters of the file
			if (rows < 0 || cols < 0 || (long)rows * cols > reader.BaseStream.Length / 6)
			{
				reader.Close();
				throw new InvalidDataException("Invalid DEM grid dimensions.");
			}

			output = new UniformDataArray(typeof(Point3D), rows * cols);

			for (int i = 0; i < cols; i++)
			{
				// A column's elevations start at offset 144 of its first block; continuation
				// blocks start at 0.
				int pos = 144;

				double[] firstPoint = readFirstPoint();

				for (int j = 0; j < rows; j++)
				{
					// For example, a raw value of 1234 with Resolution[2] = 0.1 gives 123.4.
					double ElevationValue = Resolution[2] * readNextElevation(pos);
					int x = (int)Math.Round(firstPoint[0]);
					// For example, a first y of 1000.0 with Resolution[1] = 30 gives 1060 at j =
					// 2.
					int y = (int)Math.Round(firstPoint[1] + j * Resolution[1]);
					output[i * rows + j] = new Point3D(x, y, ElevationValue);

					pos += 6;

					if (pos >= 1019 && j < rows - 1)
					{
						reader.ReadBlock(buffer, 0, 1024);
						pos = 0;
					}
				}
				reader.ReadBlock(buffer, 0, 1024);
			}

			reader.Close();
		}


		int readGroundUnit()
		{
			return int.Parse(new String(buffer, 529, 6));
		}


		int readElevationUnit()
		{
			return int.Parse(new String(buffer, 535, 6));
		}


		double[] readResolution()
		{
			double[] Resolution = new double[3];

			// using NumberFormatInfo for parsing value without localization
			NumberFormatInfo provider = new CultureInfo("en-US", false).NumberFormat;

			Resolution[0] = Double.Parse(new String(buffer, 816, 12), NumberStyles.Float, provider);
			Resolution[1] = Double.Parse(new String(buffer, 828, 12), NumberStyles.Float, provider);
			Resolution[2] = Double.Parse(new String(buffer, 840, 12), NumberStyles.Float, provider);

			return Resolution;
		}


		int readCols()
		{
			return int.Parse(new String(buffer, 858, 6));
		}


		int readRows()
		{
			return int.Parse(new String(buffer, 12, 6));
		}


		int readNextElevation(int pos)
		{
			return int.Parse(new String(buffer, pos, 6));
		}


		double[] readFirstPoint()
		{
			double[] position = new double[2];

			// using NumberFormatInfo for parsing value without localization
			NumberFormatInfo provider = new CultureInfo("en-US", false).NumberFormat;

			// Each coordinate is a mantissa times 10 to a 3-digit exponent field, so a mantissa of
			// 1.5 with an exponent of 003 gives 1500.
			position[0] = Double.Parse(new String(buffer, 24, 20), NumberStyles.Float, provider) * Math.Pow(10, int.Parse(new String(buffer, 45, 3)));
			position[1] = Double.Parse(new String(buffer, 48, 20), NumberStyles.Float, provider) * Math.Pow(10, int.Parse(new String(buffer, 69, 3)));

			return position;
		}
	}
}

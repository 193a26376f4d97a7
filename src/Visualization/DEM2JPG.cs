/*
 * Converts a fixed-width text elevation grid into a colour-coded JPEG image. Execute takes file
 * names from two input ports and stores them through properties that raise change flags. On a new
 * grid file, readPoints walks the file in 1024-character blocks, and its helpers parse fields at
 * fixed offsets of the shared buffer. The points are stored column by column in output. makeJPG
 * then maps each elevation to a hue, and the HSBColor struct turns that hue into an RGB pixel.
 */
using System;
using System.IO;
using Jaldefen.Mve.Core;
using Jaldefen.Mve.Strings;
using System.Globalization;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace Jaldefen.Mve.Visualization
{
    class DEM2JPG : Module
    {
        /// <summary>
        /// Set from the port or the properties. The two flags record a change that Execute has not
        /// yet handled.
        /// </summary>
        private string DEMfilename = null;
        private string JPGfilename = null;
        private bool newFile = false;
        private bool newJPGFile = false;
        /// <summary>
        /// The current 1024-character block of the file. Every read helper indexes into it, so it
        /// must hold the right block before each call.
        /// </summary>
        private char[] buffer;
        /// <summary>
        /// The grid as Point3D values in column-major order, with the point for column i and row j
        /// at i*rows+j. It stays null until a grid has been read, which keeps makeJPG from running.
        /// </summary>
        private UniformDataArray output = null;
        private int cols;
        private int rows;

        public string DEMFileName
        {
            get { return DEMfilename; }
            set {
                // When the file is missing, this shows an error dialog. The name is then stored
                // and the reload flag is set.
                if (!File.Exists(value))
                {
                    MessageBox.Show("Invalid file name!\n\nClick Cancel or choose existing file.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }

                DEMfilename = value;
                    newFile = true;
            }
        }

        public string JPGFileName
        {
            get { return JPGfilename; }
            set
            {
                JPGfilename = value;
                newJPGFile = true;
            }
        }

        public DEM2JPG()
        {
            AddInPort("DEM filename", typeof(MveString), false);
            AddInPort("JPG filename", typeof(MveString), false);
        }

        public override void Execute()
        {
            bool findNewFile = false;

            // A port is read only when it is linked and its data has changed, so an unchanged
            // input does not trigger a reload.
            if (GetInPort("DEM filename").Link != null)
            {
                if (!IsDataSame("DEM filename"))
                {
                    DEMFileName = ((MveString)GetInput("DEM filename")).Value;
                    
                }
            }

            if (GetInPort("JPG filename").Link != null)
            {
                if (!IsDataSame("JPG filename"))
                {
                    JPGFileName = ((MveString)GetInput("JPG filename")).Value;
                    
                }
            }

            if (newFile)
            {
                findNewFile = true;
                newFile = false;
                readPoints();
            }

            // A new JPG name alone redraws from the points already in output, without rereading
            // the grid.
            if((findNewFile == true || newJPGFile) && output != null && JPGFileName != null)
            {
                newJPGFile = false;
                makeJPG();
            }
        }

        private void readPoints()
        {
            /* otevrit soubor */
            StreamReader reader = new StreamReader(DEMFileName);
            buffer = new char[1024];
            reader.ReadBlock(buffer, 0, 1024);
            
            // The header block supplies units, the three resolution values at offsets 816, 828 and
            // 840, and the column count at offset 858.
            int groundU = readGroundUnit();          
         
            int elevationU = readElevationUnit();
            
            double[] resolution = readResolution();

            cols = readCols(); // number of colomns

            // The second block starts the first column. The row count is taken from it once and
            // used for every column.
            reader.ReadBlock(buffer, 0, 1024);
            
            rows = readRows(); // number of rows
            output = new UniformDataArray(typeof(Point3D), rows*cols);
            
            for (int i = 0; i < cols; i++)
            {
                // The first elevation of a column sits at offset 144. Each elevation is a
                // 6-character integer.
                int buffer_pos = 144; // aktualni pozice v bufferu                
                double[] firstPoint = readFirstPoint();

                for (int j = 0; j < rows; j++)
                {
                    // The raw integer is scaled by the third resolution value. y advances by the
                    // second resolution value per row, while x is the column's truncated
                    // first-point x.
                    double elevation = resolution[2] * readNextElevation(buffer_pos); 
                    int x_coord = (int)firstPoint[0];
                    int y_coord = (int)(firstPoint[1] + (j) * resolution[1]);
                    output[i*rows+j] = new Point3D(x_coord, y_coord, elevation);
                    buffer_pos += 6;
                    
                    // Starting at 144, the position reaches 1020 after 146 values and a new block
                    // is loaded. From offset 0 a block then holds 170 values. The check is skipped
                    // after the last row.
                    if(buffer_pos>=1019 && j < rows - 1)
                    {
                        reader.ReadBlock(buffer, 0, 1024);
                        buffer_pos = 0;
                    }
                }

                // Each column's data is followed by one more block read, so the next column's
                // first point is parsed from a fresh buffer.
                reader.ReadBlock(buffer, 0, 1024);
            }

            reader.Close();

        }

        private int readGroundUnit()
        {
            return int.Parse(new string(buffer, 529, 6));
        }

        private int readElevationUnit()
        {
            return int.Parse(new string(buffer, 535, 6));
        }

        private double[] readResolution()
        {
            double[] retval = new double[3];
            NumberFormatInfo numInfo = new CultureInfo("en-US", false).NumberFormat;

            retval[0] = double.Parse(new string(buffer, 816, 12), System.Globalization.NumberStyles.Float, numInfo);
            retval[1] = double.Parse(new string(buffer, 828, 12), System.Globalization.NumberStyles.Float, numInfo);
            retval[2] = double.Parse(new string(buffer, 840, 12), System.Globalization.NumberStyles.Float, numInfo);

            return retval;
        }

        private int readCols()
        {
            return int.Parse(new string(buffer, 858, 6));
        }
        private int readRows()
        {
            return int.Parse(new string(buffer, 12, 6));
        }

        private int readNextElevation(int pos)
        {
            return int.Parse(new string(buffer, pos, 6));
        }

        private double[] readFirstPoint()
        {
            double[] retval = new double[2];
            NumberFormatInfo numInfo = new CultureInfo("en-US", false).NumberFormat;
            // Each coordinate is a 20-character mantissa multiplied by 10 raised to a 3-character
            // exponent that follows one character later.
            retval[0] = double.Parse(new string(buffer, 24, 20), System.Globalization.NumberStyles.Float, numInfo) * Math.Pow(10, int.Parse(new string(buffer, 45, 3)));            
            retval[1] = double.Parse(new string(buffer, 48, 20), System.Globalization.NumberStyles.Float, numInfo) * Math.Pow(10, int.Parse(new string(buffer, 69, 3)));
            return retval;
        }

        private void makeJPG()
        {
            // The image is cols pixels wide and rows pixels high, so pixel (i, j) is column i and
            // row j.
            Bitmap jpg_tmp = new Bitmap(cols, rows);

            for (int i = 0; i < cols; ++i)
            {
                for (int j = 0; j < rows; ++j)
                {
                    // Hue falls 1 step per 50 elevation units from 150. For example, Z=0 gives
                    // 150, Z=2500 gives 100 and Z=7500 gives 0.
                    byte hue = (byte)(-0.02 * ((Point3D)output[i*rows+j]).Z + 150);
                    // The first argument is alpha. Full saturation and brightness leave hue as the
                    // only varying channel, and the implicit operator converts the colour for
                    // SetPixel.
                    HSBColor c = new HSBColor(255, hue, 255, 255);
                    jpg_tmp.SetPixel(i, j, c);                    
                }
            }
            jpg_tmp.Save(JPGFileName, ImageFormat.Jpeg);
        }
    }

    [Serializable]
    public struct HSBColor
    {
        public byte H; // 0~255
        public byte S; // 0~255
        public byte B; // 0~255
        public byte A; // 0~255

        public HSBColor(int h, int s, int b)
        {
            H = (byte)h;
            S = (byte)s;
            B = (byte)b;
            A = 255;
        }

        /// <summary>
        /// The alpha value comes first. This differs from the three-argument form, which fixes
        /// alpha at 255.
        /// </summary>
        public HSBColor(int a, int h, int s, int b)
            : this(h, s, b)
        {
            A = (byte)a;
        }

        public HSBColor(Color color)
        {
            this = FromRGB(color);
        }

        public static implicit operator Color(HSBColor hsbColor)
        {
            return ToRGB(hsbColor);
        }

        public static Color ToRGB(HSBColor hsbColor)
        {
            Color retval = Color.Black;
            // The 0–255 hue range is split into six sections of 42.5. H=255 gives section 6, which
            // is handled as section 0.
            int nSection = (int)Math.Floor(hsbColor.H / 42.5);
            double dDistance = hsbColor.H / 42.5 - nSection;
            double dSaturation = hsbColor.S / 255.0d;
            byte byR0 = (byte)(hsbColor.B * (1 - dSaturation) + 0.5);
            byte byR1 = (byte)(hsbColor.B * (1 - dSaturation * dDistance) + 0.5);
            // Worked example with H=150, S=255 and B=255. 150/42.5 is 3.529, so the section is 3
            // and the distance is 0.529. This gives R0=0, R1=120 and R2=135, and section 3 yields
            // RGB (0,120,255).
            byte byR2 = (byte)(hsbColor.B * (1 - dSaturation * (1 - dDistance)) + 0.5);

            switch (nSection)
            {
                case 6:
                case 0:
                    retval = Color.FromArgb(hsbColor.A, hsbColor.B, byR2, byR0);
                    break;
                case 1:
                    retval = Color.FromArgb(hsbColor.A, byR1, hsbColor.B, byR0);
                    break;
                case 2:
                    retval = Color.FromArgb(hsbColor.A, byR0, hsbColor.B, byR2);
                    break;
                case 3:
                    retval = Color.FromArgb(hsbColor.A, byR0, byR1, hsbColor.B);
                    break;
                case 4:
                    retval = Color.FromArgb(hsbColor.A, byR2, byR0, hsbColor.B);
                    break;
                case 5:
                default:
                    retval = Color.FromArgb(hsbColor.A, hsbColor.B, byR0, byR1);
                    break;
            }

            return retval;
        }

        public Color ToRGB()
        {
            return HSBColor.ToRGB(this);
        }

        public HSBColor FromRGB()
        {
            // Here this is converted to Color by the implicit operator and then back, so the
            // result is a round trip through RGB.
            return HSBColor.FromRGB(this);
        }

        public static HSBColor FromRGB(Color rgbColor)
        {
            double dR = rgbColor.R / 255.0d;
            double dG = rgbColor.G / 255.0d;
            double dB = rgbColor.B / 255.0d;
            double dMin = Math.Min(Math.Min(dR, dG), dB);
            double dMax = Math.Max(Math.Max(dR, dG), dB);
            double dH;
            HSBColor retval = new HSBColor(rgbColor.A, 0, 0, 0);

            // get B
            retval.B = (byte)(dMax * 255.0d + 0.5d);

            // get S
            double dDistance = dMax - dMin;
            // Black has no defined hue, so it returns with H and S set to 0.
            if (dMax != 0)
            {
                retval.S = (byte)((dDistance / dMax) * 255.0d + 0.5d);
            }
            else
            {
                retval.S = 0;
                retval.H = 0;
                return retval;
            }

            // Whichever channel is largest picks a base of 0, 2 or 4 sixths. The other two
            // channels' difference over the spread adds an offset between -1 and 1.
            if (dR == dMax)
                dH = (dG - dB) / dDistance;
            else if (dG == dMax)
                dH = 2.0d + (dB - dR) / dDistance;
            else
                dH = 4.0d + (dR - dG) / dDistance;

            // get H
            retval.H = (byte)(dH * 42.5d);

            // Red-dominant colours with blue above green give a negative dH. Adding 255 wraps
            // these into the top of the hue range. For example, dH=-0.2 gives 246.5, stored as
            // 246.
            if (dH < 0)
                retval.H = (byte)(dH * 42.5d + 255);

            return retval;
        }
    }
}

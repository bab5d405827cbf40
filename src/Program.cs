/*
 * Scans a folder tree for images with the given extension and turns each into a normalized 2-D DFT
 * magnitude, keeping only a low-frequency patch centered on the zero frequency. The patches are
 * averaged into a mean spectrum. Each image is scored by its sum of squared differences from that
 * mean. Scores go to an unsorted CSV, a descending CSV and an HTML table of links, so files whose
 * spectrum departs most from the set come first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using OpenCvSharp;
using System.IO;

namespace Anomalies
{
    class Program
    {
        /// <summary>
        /// Starting values only; the first image read replaces both radii.
        /// </summary>
        static int radius_x = 80;
        static int radius_y = 80;

        /// <summary>
        /// The patch half-size is one eighth of the first image's size: a 640x480 image gives
        /// radius_x 80 and radius_y 60, so the patch is 160x120.
        /// </summary>
        const int image_to_ROI = 8;

        static void Main(string[] args)
        {
            if (args.Length < 2)
            {
                CW("Please provide folder name and image file extension");
                return;
            }

            Dictionary<string, Mat> fft_repo = new Dictionary<string, Mat>();
            bool isFirstImage = true;
            // All images are cut with the radii taken from the first image.
            foreach (string file in Directory.EnumerateFiles(args[0], "*." + args[1], SearchOption.AllDirectories))
            {
                Mat img = new Mat(file, ImreadModes.Grayscale);
                if (isFirstImage)
                {
                    radius_x = (img.Width / image_to_ROI);
                    radius_y = (img.Height / image_to_ROI);
                    isFirstImage = false;
                }

                // get optimal fft size
                Mat padded = new Mat();
                // Pads to sizes the DFT handles fast, adding zeros only at the bottom and right so
                // the image keeps its origin.
                int opt_row = Cv2.GetOptimalDFTSize(img.Rows);
                int opt_col = Cv2.GetOptimalDFTSize(img.Cols);
                Cv2.CopyMakeBorder(img, padded, 0, (opt_row - img.Rows), 0, (opt_col - img.Cols), BorderTypes.Constant, new Scalar(0));

                // setup complex input for fft
                Mat mReal = new Mat();
                padded.ConvertTo(mReal, MatType.CV_64FC1, 1, 0);
                // A zero imaginary plane makes the two-channel input represent the real image.
                Mat mImag = new Mat(mReal.Size(), MatType.CV_64FC1);
                mImag.SetTo(0);
                Mat[] fft_arr = new Mat[] { mReal, mImag };
                Mat mFFT = new Mat();
                Cv2.Merge(fft_arr, mFFT);

                // get fft - real & imag arr
                Cv2.Dft(mFFT, mFFT);
                Cv2.Split(mFFT, out fft_arr);
                // The magnitude overwrites the real plane, which then becomes mag.
                Cv2.Magnitude(fft_arr[0], fft_arr[1], fft_arr[0]);

                Mat mag = fft_arr[0];
                // normalize mag to 0~1
                Cv2.Normalize(mag, mag, 0, 1, NormTypes.MinMax);

                // *** quadrant extraction
                Mat slice = new Mat(radius_y * 2, radius_x * 2, MatType.CV_64FC1);
                // The DFT places low frequencies at the corners; copying each corner block into
                // the opposite quadrant of slice brings them together at its center.
                Mat top_left = new Mat(slice, new Rect(0, 0, radius_x, radius_y));
                Mat top_right = new Mat(slice, new Rect(radius_x, 0, radius_x, radius_y));
                Mat bottom_left = new Mat(slice, new Rect(0, radius_y, radius_x, radius_y));
                Mat bottom_right = new Mat(slice, new Rect(radius_x, radius_y, radius_x, radius_y));
                Mat tl = new Mat(mag, new Rect(0, 0, radius_x, radius_y));
                // Right and bottom blocks start at Cols-(radius_x+1) and Rows-(radius_y+1), so
                // they end one column and one row short of the edge.
                Mat tr = new Mat(mag, new Rect(mag.Cols - (radius_x + 1), 0, radius_x, radius_y));
                Mat bl = new Mat(mag, new Rect(0, mag.Rows - (radius_y + 1), radius_x, radius_y));
                Mat br = new Mat(mag, new Rect(mag.Cols - (radius_x + 1), mag.Rows - (radius_y + 1), radius_x, radius_y));
                tl.CopyTo(bottom_right);
                tr.CopyTo(bottom_left);
                bl.CopyTo(top_right);
                br.CopyTo(top_left);

                // slice is kept for the averaging pass, so it is not released with the other mats.
                fft_repo.Add(file, slice);

                img.Release();
                padded.Release();
                mReal.Release();
                mImag.Release();
                mag.Release();
            }

            Mat img_fft = new Mat(radius_y * 2, radius_x * 2, MatType.CV_64FC1);
            img_fft.SetTo(0);
            foreach (KeyValuePair<string, Mat> kvp in fft_repo)
            {
                Cv2.Add(img_fft, kvp.Value, img_fft);
            }
            // Dividing the summed patches by the image count gives the mean spectrum.
            img_fft /= fft_repo.Count;

            StringBuilder strSB = new StringBuilder();
            StringBuilder strSBsorted = new StringBuilder();

            Dictionary<string, double> comp = new Dictionary<string, double>();
            foreach (KeyValuePair<string, Mat> kvp in fft_repo)
            {
                Mat tmp = new Mat();
                // Squaring and summing the difference gives a squared Euclidean distance; a larger
                // value means a less typical spectrum.
                Cv2.Subtract(kvp.Value, img_fft, tmp);
                Cv2.Multiply(tmp, tmp, tmp);

                Scalar result = tmp.Sum();
                tmp.Release();

                comp.Add(kvp.Key, result[0]);

                strSB.AppendFormat("{0},{1}\n", result[0], kvp.Key);
            }

            StringBuilder sb = new StringBuilder();
            sb.Append("<html><body><table>\n");
            // Descending order lists the highest-scoring files first.
            foreach (KeyValuePair<string, double> kvp in comp.OrderByDescending(x => x.Value))
            {
                strSBsorted.AppendFormat("{0},{1}\n", kvp.Value, kvp.Key);
                sb.AppendFormat("<tr><td>{0}</td><td><a href='{1}' target='new'>{2}</a></td></tr>\n", kvp.Value, kvp.Key, kvp.Key);
            }
            sb.Append("</table></body></html>\n");
            File.WriteAllText("result_unsorted.csv", strSB.ToString());
            File.WriteAllText("result_sorted.csv", strSBsorted.ToString());
            File.WriteAllText("result.htm", sb.ToString());
        }

        static void CW(string msg)
        {
            Console.WriteLine(msg);
        }
    }
}

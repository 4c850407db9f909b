using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Resources;
using System.Text.RegularExpressions;
using MelneTia.Components.AuditoryHardware.HiRes;

/// <summary>
/// Writes the eight INI filter folders that HiResDriver.WriteFilterResources reads (32 files NNCH.INI each) into a
/// temporary folder, then runs WriteFilterResources on them to write the .resources file named by the argument.
/// Bands: log-spaced from the low corner in the folder's name up to 5500 Hz. Each band: a 6th-order Butterworth
/// band-pass for 17400 Hz (bilinear, pre-warped), three second-order sections b0,b1,b2,a1,a2 in Q14
/// (value * 16384, rounded), for y[n] = b0 x[n] + b1 x[n-1] + b2 x[n-2] - a1 y[n-1] - a2 y[n-2];
/// each section has unit gain at the band's centre frequency.
/// </summary>
internal static class Program
{
    private const double SampleRate = 17400;
    private const double HighCorner = 5500;

    private static readonly string[] Folders =
    {
        "BUTTERWORTH_LOG350Hz-5500Hz_6_17400Hz", "BUTTERWORTH_LOG250Hz-5500Hz_6_17400Hz",
        "Pantera_EAS_520Hz-5500Hz", "Pantera_EAS_690Hz-5500Hz", "Pantera_EAS_850Hz-5500Hz",
        "Pantera_EAS_1010Hz-5500Hz", "Pantera_EAS_1190Hz-5500Hz", "Pantera_EAS_1540Hz-5500Hz"
    };

    private static int Main(string[] args)
    {
        if (args.Length != 1)
        {
            Console.Error.WriteLine("usage: FilterGen.exe OUTPUT.resources");
            return 2;
        }

        string root = Path.Combine(Path.GetTempPath(), "FilterGen" + Guid.NewGuid().ToString("N"));
        foreach (string folder in Folders)
        {
            double low = double.Parse(Regex.Match(folder, @"(\d+)Hz-").Groups[1].Value, CultureInfo.InvariantCulture);
            Directory.CreateDirectory(Path.Combine(root, folder));
            for (int n = 1; n <= 32; n++)
            {
                File.WriteAllText(Path.Combine(root, folder, n.ToString("d2") + "CH.INI"), Ini(low, n));
            }
        }

        HiResDriver.WriteFilterResources(root + Path.DirectorySeparatorChar, new ResourceWriter(args[0]));
        Directory.Delete(root, true);
        return 0;
    }

    private static string Ini(double low, int channels)
    {
        var corners = new int[channels + 1];
        for (int i = 0; i <= channels; i++)
        {
            corners[i] = (int)Math.Round(low * Math.Pow(HighCorner / low, (double)i / channels));
        }

        string coefficients = "", bands = "";
        for (int c = 1; c <= 32; c++)
        {
            bool used = c <= channels;
            int[] q = used ? BandPass(corners[c - 1], corners[c]) : new int[15];
            coefficients += c + "=" + string.Join(",", q) + "\r\n";
            bands += c + "=" + (used ? corners[c - 1] + "," + corners[c] : "0,0") + "\r\n";
        }

        return "[Filter Coefficients]\r\n" + coefficients + "\r\n[Filter Corners]\r\n" + bands;
    }

    private static int[] BandPass(double low, double high)
    {
        double wl = 2 * SampleRate * Math.Tan(Math.PI * low / SampleRate);
        double wh = 2 * SampleRate * Math.Tan(Math.PI * high / SampleRate);
        double w0 = Math.Sqrt(wl * wh), bw = wh - wl;

        // Low-pass prototype poles -1 and e^(j2pi/3) (its conjugate gives the conjugate poles); s^2 - p*bw*s + w0^2 = 0.
        Complex p = Complex.FromPolarCoordinates(1, 2 * Math.PI / 3);
        Complex d1 = Complex.Sqrt(bw * bw / 4 - w0 * w0), d2 = Complex.Sqrt(p * p * bw * bw / 4 - w0 * w0);
        Complex[][] sections =
        {
            new[] { -bw / 2 + d1, -bw / 2 - d1 },
            new[] { p * bw / 2 + d2, Complex.Conjugate(p * bw / 2 + d2) },
            new[] { p * bw / 2 - d2, Complex.Conjugate(p * bw / 2 - d2) }
        };

        Complex zc = Complex.FromPolarCoordinates(1, -2 * Math.Atan(w0 / (2 * SampleRate))); // e^-jw at the centre
        return sections.SelectMany(s =>
        {
            Complex za = (2 * SampleRate + s[0]) / (2 * SampleRate - s[0]);
            Complex zb = (2 * SampleRate + s[1]) / (2 * SampleRate - s[1]);
            double a1 = -(za + zb).Real, a2 = (za * zb).Real;
            double g = Complex.Abs((1 + a1 * zc + a2 * zc * zc) / (1 - zc * zc));
            return new[] { g, 0, -g, a1, a2 }.Select(Q14);
        }).ToArray();
    }

    private static int Q14(double value)
    {
        int q = (int)Math.Round(value * 16384);
        if (q < short.MinValue || q > short.MaxValue)
        {
            throw new OverflowException("Coefficient out of Int16 range: " + value);
        }

        return q;
    }
}

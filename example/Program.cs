using System.Globalization;
using OpenCvSharp;
using StarMetrics;

// Fits one star in a grayscale 8- or 16-bit PNG or TIFF and prints its PSF model.
if (args.Length < 11)
{
    Console.Error.WriteLine("usage: IMAGE LEFT TOP WIDTH HEIGHT CENTERX CENTERY BACKGROUND PSFRESOLUTION PIXELSCALE THRESHOLD");
    return 1;
}

int Int(int i) => int.Parse(args[i], CultureInfo.InvariantCulture);
double Double(int i) => double.Parse(args[i], CultureInfo.InvariantCulture);

using Mat raw = Cv2.ImRead(args[0], ImreadModes.Grayscale | ImreadModes.AnyDepth);
using var image = new Mat();
// Scaled to 0..1 by the depth's full scale, as FitStar's bounds expect.
raw.ConvertTo(image, MatType.CV_32FC1, 1.0 / (raw.Depth() == MatType.CV_16U ? 65535 : 255));

var star = new Star
{
    StarBoundingBox = new Rect(Int(1), Int(2), Int(3), Int(4)),
    Center = new Point2d(Double(5), Double(6)),
    Background = Double(7)
};

PSFModel? model = GaussianPSF.FitStar(star, image, Int(8), Double(9), Double(10));
Console.WriteLine(model?.ToString() ?? "No fit was accepted.");
return 0;

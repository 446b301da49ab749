using OpenCvSharp;

namespace StarMetrics;

public static class CvImageUtility
{
    /// <summary>
    /// Bilinear interpolation of a single-channel 32-bit float image at the sub-pixel point (x, y).
    /// The neighbour pixels are clamped to the image, so a point in the last row or column still
    /// samples.
    /// </summary>
    public static double BilinearSamplePixelValue(Mat image, double y, double x)
    {
        int x0 = (int)Math.Floor(x), y0 = (int)Math.Floor(y);
        int x1 = Math.Min(x0 + 1, image.Cols - 1), y1 = Math.Min(y0 + 1, image.Rows - 1);
        double fx = x - x0, fy = y - y0;

        double top = image.At<float>(y0, x0) * (1 - fx) + image.At<float>(y0, x1) * fx;
        double bottom = image.At<float>(y1, x0) * (1 - fx) + image.At<float>(y1, x1) * fx;
        return top * (1 - fy) + bottom * fy;
    }
}

using OpenCvSharp;

namespace StarMetrics;

/// <summary>
/// A detected star, as GaussianPSF.FitStar measures it.
/// </summary>
public class Star
{
    /// <summary>The pixels to fit.</summary>
    public Rect StarBoundingBox { get; set; }

    /// <summary>The centroid, in image pixels.</summary>
    public Point2d Center { get; set; }

    /// <summary>The sky level under the star, in the image's units.</summary>
    public double Background { get; set; }
}

namespace StarMetrics;

/// <summary>
/// The result of a PSF fit. The centre is an offset from the star's centroid in pixels, the
/// sigmas and FWHMs are in pixels and theta is in radians.
/// </summary>
public record PSFModel(
    StarDetectorPSFFitType FitType,
    double CenterX,
    double CenterY,
    double Amplitude,
    double Background,
    double SigmaMajor,
    double SigmaMinor,
    double FWHMMajor,
    double FWHMMinor,
    double Theta,
    double RSquared,
    double PixelScale);

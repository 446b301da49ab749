namespace StarMetrics;

/// <summary>
/// The PSF model types a star can be fitted with.
/// </summary>
public enum StarDetectorPSFFitType
{
    Gaussian
}

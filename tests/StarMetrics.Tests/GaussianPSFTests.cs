/*
 * Tests GaussianPSF.FitStar on synthetic 32-bit float images. DrawStar paints a rotated elliptical
 * Gaussian on top of a constant Background, and StarAt builds a Star with the same background, so
 * the fitted background and amplitude have known answers. Each test passes a box, a centroid and
 * fit arguments, then checks either the fitted model or a null result.
 */
using OpenCvSharp;
using StarMetrics;
using Xunit;

namespace StarMetrics.Tests;

public class GaussianPSFTests
{
    private const double Background = 0.1;

    /// <summary>
    /// Draws a rotated elliptical Gaussian in the model's own frame: sigmaX lies along theta.
    /// </summary>
    private static Mat DrawStar(int size, double cx, double cy, double amplitude,
        double sigmaX, double sigmaY, double theta)
    {
        var image = new Mat(size, size, MatType.CV_32FC1, new Scalar(Background));
        double cos = Math.Cos(theta), sin = Math.Sin(theta);
        for (int row = 0; row < size; row++)
        {
            for (int col = 0; col < size; col++)
            {
                // Rotates the pixel offset into the star's frame, so dx runs along theta; at theta
                // 0, dx is col - cx and dy is row - cy.
                double dx = (col - cx) * cos + (row - cy) * sin;
                double dy = -(col - cx) * sin + (row - cy) * cos;
                // Peaks at amplitude at (cx, cy), then Background is added on top, so the
                // brightest pixel is near 0.7 for the first test.
                double value = amplitude * Math.Exp(-(dx * dx / (2 * sigmaX * sigmaX) + dy * dy / (2 * sigmaY * sigmaY)));
                image.Set(row, col, (float)(Background + value));
            }
        }
        return image;
    }

    private static Star StarAt(Rect box, double cx, double cy) =>
        new() { StarBoundingBox = box, Center = new Point2d(cx, cy), Background = Background };

    [Fact]
    public void FitStar_MeasuresRotatedElongatedStarAtImageEdge()
    {
        // Drawn at 2.0 rad, which folds to 2.0 - pi and is then negated. The box reaches the
        // image's right and bottom edges.
        using Mat image = DrawStar(40, 23.37, 24.62, 0.6, 3.0, 1.8, 2.0);

        PSFModel? model = GaussianPSF.FitStar(StarAt(new Rect(8, 8, 32, 32), 23.37, 24.62), image, 20, 1.5, 0.9);

        Assert.NotNull(model);
        Assert.Equal(StarDetectorPSFFitType.Gaussian, model.FitType);
        // 2.3548 is 2√(2 ln 2), the ratio of a Gaussian's FWHM to its sigma.
        Assert.Equal(3.0, model.SigmaMajor, 0.1);
        Assert.Equal(1.8, model.SigmaMinor, 0.1);
        Assert.Equal(model.SigmaMajor * 2.3548, model.FWHMMajor, 0.001);
        Assert.Equal(model.SigmaMinor * 2.3548, model.FWHMMinor, 0.001);
        Assert.Equal(Math.PI - 2.0, model.Theta, 0.02);
        // The centre is an offset from the given centroid, so passing the true centre should give
        // zero.
        Assert.Equal(0, model.CenterX, 0.05);
        Assert.Equal(0, model.CenterY, 0.05);
        Assert.Equal(0.6, model.Amplitude, 0.05);
        Assert.Equal(Background, model.Background, 0.01);
        Assert.True(model.RSquared > 0.99);
        // The pixel scale is passed through unchanged.
        Assert.Equal(1.5, model.PixelScale);
    }

    [Fact]
    public void FitStar_SwapsAxesWhenLongAxisLiesAlongY()
    {
        // The fit keeps the long axis as its sigmaY, so theta -0.3 turns by 90 degrees.
        using Mat image = DrawStar(48, 24.2, 23.8, 0.5, 1.5, 3.0, 0.3);

        PSFModel? model = GaussianPSF.FitStar(StarAt(new Rect(12, 12, 24, 24), 24.2, 23.8), image, 20, 1.0, 0.9);

        Assert.NotNull(model);
        Assert.Equal(3.0, model.SigmaMajor, 0.1);
        Assert.Equal(1.5, model.SigmaMinor, 0.1);
        Assert.Equal(Math.PI / 2 - 0.3, model.Theta, 0.02);
    }

    [Fact]
    public void FitStar_ReturnsNullWhenBoxGivesFewerThanSevenSamples()
    {
        using Mat image = DrawStar(32, 16, 16, 0.5, 2.0, 2.0, 0);

        // The 2x2 box covers only four pixels, so no model is expected.
        Assert.Null(GaussianPSF.FitStar(StarAt(new Rect(15, 15, 2, 2), 16, 16), image, 2, 1.0, 0));
    }

    [Fact]
    public void FitStar_RejectsFlatPatchWhoseStrideEndsJustShortOfEdge()
    {
        // Stride 1.2: the repeated sum reaches 13.999..., just short of the right edge at 14.
        using var image = new Mat(64, 64, MatType.CV_32FC1, new Scalar(Background));

        // Only Background fills the patch, so there is no star to accept.
        Assert.Null(GaussianPSF.FitStar(StarAt(new Rect(2, 2, 12, 12), 8, 8), image, 10, 1.0, 0.5));
    }
}

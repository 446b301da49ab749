/*
 * Fits an elliptical, rotated 2D Gaussian plus a constant background to one star and turns the fit
 * into a PSFModel. FitStar samples the source image bilinearly on a regular grid inside the star's
 * bounding box and hands the offsets and values to a bounded Levenberg-Marquardt solver. The
 * solver builds its Jacobian from GaussianGradient and solves each damped step with SolveLinear.
 * FitStar then folds the angle into a half-turn range, puts the larger sigma first, scores the fit
 * by R-squared and rejects it below the caller's threshold.
 */
using OpenCvSharp;

namespace StarMetrics;

public static class GaussianPSF
{
    /// <summary>
    /// Converts a Gaussian sigma to full width at half maximum, about 2.3548.
    /// </summary>
    private static readonly double SIGMA_TO_FWHM = 2 * Math.Sqrt(2 * Math.Log(2));

    /// <summary>
    /// Fits a 2D Gaussian to a star's pixel data using Levenberg-Marquardt least squares.
    /// Parameters: [amplitude, background, centerX, centerY, sigmaX, sigmaY, theta]
    /// </summary>
    public static PSFModel? FitStar(
        Star star,
        Mat srcImage,
        int psfResolution,
        double pixelScale,
        double goodnessThreshold)
    {
        Rect bb = star.StarBoundingBox;
        double background = star.Background;

        // Sub-pixel sampling stride
        double stride = Math.Sqrt((double)bb.Width * bb.Height) / psfResolution;
        // The grid is anchored so that a sample falls exactly on the star center, and the first
        // sample is in [Left, Left + stride). The stride is sqrt(Width * Height) / psfResolution.
        // With Left = 10, center X = 13.7 and stride 1.5: floor(3.7 / 1.5) = 2, so startX = 10.7.
        double startX = star.Center.X - stride * Math.Floor((star.Center.X - bb.Left) / stride);
        double startY = star.Center.Y - stride * Math.Floor((star.Center.Y - bb.Top) / stride);
        int endX = bb.Right;
        int endY = bb.Bottom;

        // Counts the grid points up to Right, and the small epsilon drops a sample landing exactly
        // on Right. Continuing the example with Right = 20: floor((20 - 10.7 - 0.0001) / 1.5) + 1
        // = 7 samples, 10.7 through 19.7.
        int xLen = (int)Math.Floor((endX - startX - 0.0001) / stride) + 1;
        int yLen = (int)Math.Floor((endY - startY - 0.0001) / stride) + 1;
        int totalPoints = xLen * yLen;

        // Seven parameters are fitted, so fewer samples than that cannot determine them.
        if (totalPoints < 7) return null;

        // Only the initial amplitude guess uses this center sample.
        double peakValue = CvImageUtility.BilinearSamplePixelValue(srcImage, star.Center.Y, star.Center.X);

        // Build input (x,y offsets from centroid) and output (pixel values) arrays
        double[][] inputs = new double[totalPoints][];
        double[] outputs = new double[totalPoints];
        int idx = 0;

        // The loops run on the counts, not on a repeatedly added stride that could reach one
        // sample more or fewer than xLen * yLen predicted.
        for (int row = 0; row < yLen; row++)
        {
            double y = startY + row * stride;
            for (int col = 0; col < xLen; col++)
            {
                double x = startX + col * stride;
                // Coordinates are offsets from the centroid, so the fitted centerX and centerY are
                // offsets from star.Center, not image positions.
                inputs[idx] = [x - star.Center.X, y - star.Center.Y];
                outputs[idx] = CvImageUtility.BilinearSamplePixelValue(srcImage, y, x);
                idx++;
            }
        }

        // Half the box diagonal is the upper bound for both sigmas.
        double halfDiagonal = Math.Sqrt(bb.Width * bb.Width + bb.Height * bb.Height) / 2.0;
        double amplitudeGuess = Math.Max(0, peakValue - background);
        // The fitted center may drift at most an eighth of the box size from the centroid on each
        // axis.
        double deltaX = bb.Width / 8.0;
        double deltaY = bb.Height / 8.0;
        double tolerance = 1e-8;
        int maxIter = 200;

        // Initial guess: [amplitude, background, centerX, centerY, sigmaX, sigmaY, theta]
        double[] x0 = [amplitudeGuess, background, 0, 0, bb.Width / 3.0, bb.Height / 3.0, 0];
        // Amplitude is bounded to [0, 2] and background to [0, 1]. Theta is limited to one
        // half-turn.
        double[] lower = [0, 0, -deltaX, -deltaY, 0, 0, -Math.PI / 2];
        double[] upper = [2, 1, deltaX, deltaY, halfDiagonal, halfDiagonal, Math.PI / 2];
        // These factors weight the damping term per parameter as lambda * scale^2. Amplitude and
        // background are damped 10^4 times less than the sigmas and theta, and the centers 100
        // times less.
        double[] scale = [0.01, 0.01, 0.1, 0.1, 1.0, 1.0, 1.0];

        double[]? result = LevenbergMarquardt(inputs, outputs, x0, lower, upper, scale, tolerance, maxIter);

        if (result == null) return null;

        double fittedSigmaX = result[4];
        double fittedSigmaY = result[5];

        if (double.IsNaN(fittedSigmaX) || double.IsNaN(fittedSigmaY)) return null;

        // Folds theta into [0, pi), then into (-pi/2, pi/2], then flips its sign. For example, 2.0
        // becomes 2.0 - pi = -1.1416 and then 1.1416.
        double fittedTheta = EuclidianModulus(result[6], Math.PI);
        if (fittedTheta > Math.PI / 2) fittedTheta -= Math.PI;
        fittedTheta = -fittedTheta;

        // Ensure bigSigma >= smallSigma
        if (fittedSigmaY > fittedSigmaX)
        {
            // Swapping the axes turns the ellipse by a quarter turn. The direction is chosen so
            // that theta stays in range: 1.1416 becomes -0.4292.
            if (fittedTheta < 0) fittedTheta += Math.PI / 2;
            else fittedTheta -= Math.PI / 2;
            (fittedSigmaX, fittedSigmaY) = (fittedSigmaY, fittedSigmaX);
        }

        // Goodness uses the raw result, which describes the same surface as the swapped and
        // rotated values.
        double goodness = ComputeRSquared(inputs, outputs, result);

        if (goodness < goodnessThreshold) return null;

        // Because of the swap, the major FWHM always comes from the larger sigma.
        double fwhmMajor = fittedSigmaX * SIGMA_TO_FWHM;
        double fwhmMinor = fittedSigmaY * SIGMA_TO_FWHM;

        // The center values passed here are the fitted offsets from star.Center.
        return new PSFModel(
            StarDetectorPSFFitType.Gaussian,
            result[2],
            result[3],
            result[0],
            result[1],
            fittedSigmaX,
            fittedSigmaY,
            fwhmMajor,
            fwhmMinor,
            fittedTheta,
            goodness,
            pixelScale);
    }

    /// <summary>
    /// In C#, % keeps the dividend's sign, so adding y and taking the remainder again maps
    /// negatives into [0, y). For example, -1 mod pi gives 2.1416.
    /// </summary>
    private static double EuclidianModulus(double x, double y)
    {
        // For a NaN input, both remainders are NaN.
        double mod = x % y;
        return (mod + y) % y;
    }

    /// <summary>
    /// Gaussian model: p = [amplitude, background, centerX, centerY, sigmaX, sigmaY, theta]
    /// </summary>
    private static double GaussianValue(double[] p, double[] input)
    {
        double amplitude = p[0], background = p[1], cx = p[2], cy = p[3];
        double sigmaX = p[4], sigmaY = p[5], theta = p[6];
        double x = input[0], y = input[1];

        // Rotates the offset from the fitted center by theta, so sigmaX acts along the rotated x
        // axis.
        double cosT = Math.Cos(theta), sinT = Math.Sin(theta);
        double dx = (x - cx) * cosT + (y - cy) * sinT;
        double dy = -(x - cx) * sinT + (y - cy) * cosT;

        double exponent = dx * dx / (2 * sigmaX * sigmaX) + dy * dy / (2 * sigmaY * sigmaY);
        return background + amplitude * Math.Exp(-exponent);
    }

    /// <summary>
    /// Partial derivatives of the Gaussian w.r.t. each parameter.
    /// </summary>
    private static void GaussianGradient(double[] p, double[] input, double[] grad)
    {
        double amplitude = p[0], background = p[1], cx = p[2], cy = p[3];
        double sigmaX = p[4], sigmaY = p[5], theta = p[6];
        double x = input[0], y = input[1];

        double cosT = Math.Cos(theta), sinT = Math.Sin(theta);
        double dx = (x - cx) * cosT + (y - cy) * sinT;
        double dy = -(x - cx) * sinT + (y - cy) * cosT;

        double sx2 = sigmaX * sigmaX, sy2 = sigmaY * sigmaY;
        double sx3 = sx2 * sigmaX, sy3 = sy2 * sigmaY;
        double exponent = dx * dx / (2 * sx2) + dy * dy / (2 * sy2);
        double expVal = Math.Exp(-exponent);

        // The residuals are model minus data, so these partials are also the Jacobian row of the
        // residuals. The center terms carry the chain rule through both rotated coordinates. The
        // theta term uses d(dx)/dtheta = dy and d(dy)/dtheta = -dx.
        grad[0] = expVal;                                                          // d/d(amplitude)
        grad[1] = 1.0;                                                              // d/d(background)
        grad[2] = amplitude * (cosT * dx / sx2 - sinT * dy / sy2) * expVal;         // d/d(cx)
        grad[3] = amplitude * (sinT * dx / sx2 + cosT * dy / sy2) * expVal;         // d/d(cy)
        grad[4] = amplitude * dx * dx / sx3 * expVal;                               // d/d(sigmaX)
        grad[5] = amplitude * dy * dy / sy3 * expVal;                               // d/d(sigmaY)
        grad[6] = amplitude * dx * dy * (1.0 / sy2 - 1.0 / sx2) * expVal;           // d/d(theta)
    }

    // ---- R-squared goodness ----

    private static double ComputeRSquared(double[][] inputs, double[] outputs, double[] p)
    {
        // R-squared is 1 - SSR/SST against the mean of the samples. It goes negative when the fit
        // is worse than that mean.
        double avg = 0;
        for (int i = 0; i < outputs.Length; i++) avg += outputs[i];
        avg /= outputs.Length;

        double ssr = 0, sst = 0;
        for (int i = 0; i < inputs.Length; i++)
        {
            double diff = GaussianValue(p, inputs[i]) - outputs[i];
            double diffAvg = outputs[i] - avg;
            ssr += diff * diff;
            sst += diffAvg * diffAvg;
        }

        // Flat data gives SST = 0, and such data scores 0 instead of dividing by zero.
        return sst > 0 ? 1.0 - ssr / sst : 0;
    }

    // ---- Levenberg-Marquardt solver ----

    private static double[]? LevenbergMarquardt(
        double[][] inputs,
        double[] outputs,
        double[] x0,
        double[] lower,
        double[] upper,
        double[] scale,
        double tolerance,
        int maxIter)
    {
        int m = inputs.Length; // data points
        int n = x0.Length;     // parameters

        // The caller's initial guess is copied, so x0 is never modified.
        double[] x = (double[])x0.Clone();

        // Clamp initial guess
        for (int i = 0; i < n; i++)
            x[i] = Clamp(x[i], lower[i], upper[i]);

        // Compute initial residuals and Jacobian
        double[] fi = new double[m];   // residuals
        double[,] jac = new double[m, n]; // Jacobian
        double[] grad = new double[n];

        // The fi and jac arrays always describe the current point x. They are refreshed only after
        // an accepted step.
        ComputeResidualsAndJacobian(inputs, outputs, x, fi, jac, grad, m, n);

        double sumSq = SumOfSquares(fi, m);
        // Lambda starts small, shrinks by 3 on each accepted step down to 1e-15, and grows on
        // rejection. The rejection factor itself doubles after each failed try, so it goes 2, 4, 8
        // and so on, and resets to 2 after an accepted step.
        double lambda = 1e-3;
        double lambdaUp = 2.0;
        double lambdaDown = 3.0;

        double[,] JtJ = new double[n, n];
        double[] Jtfi = new double[n];
        double[,] augmented = new double[n, n];
        double[] rhs = new double[n];
        double[] delta = new double[n];
        double[] xNew = new double[n];
        double[] fiNew = new double[m];

        for (int iter = 0; iter < maxIter; iter++)
        {
            // Compute J^T * J and J^T * fi
            for (int i = 0; i < n; i++)
            {
                Jtfi[i] = 0;
                for (int j = 0; j < n; j++)
                    JtJ[i, j] = 0;
            }

            // Only the upper triangle is accumulated because J^T J is symmetric. The next loop
            // mirrors it.
            for (int row = 0; row < m; row++)
            {
                for (int i = 0; i < n; i++)
                {
                    double ji = jac[row, i];
                    Jtfi[i] += ji * fi[row];
                    for (int j = i; j < n; j++)
                        JtJ[i, j] += ji * jac[row, j];
                }
            }

            // The lower triangle must be filled, because SolveLinear reads the full matrix.
            for (int i = 0; i < n; i++)
                for (int j = 0; j < i; j++)
                    JtJ[i, j] = JtJ[j, i];

            // Check convergence: ||J^T fi|| < tolerance * sumSq
            double gradNorm = 0;
            for (int i = 0; i < n; i++)
                gradNorm += Jtfi[i] * Jtfi[i];
            // Stops when the gradient norm is small relative to the current sum of squares, so a
            // perfect fit with sumSq = 0 never meets this test.
            if (Math.Sqrt(gradNorm) < tolerance * sumSq)
                break;

            // Try with damping
            for (int attempt = 0; attempt < 20; attempt++)
            {
                // Build augmented system: (J^T J + lambda * diag(scale^2)) * delta = -J^T fi
                for (int i = 0; i < n; i++)
                {
                    for (int j = 0; j < n; j++)
                        augmented[i, j] = JtJ[i, j];
                    // The damping goes only on the diagonal, and the matrix is rebuilt from JtJ on
                    // every attempt, so earlier damping does not accumulate.
                    augmented[i, i] += lambda * (scale[i] * scale[i]);
                    rhs[i] = -Jtfi[i];
                }

                // Solve augmented * delta = rhs via Gaussian elimination
                if (!SolveLinear(augmented, rhs, delta, n))
                {
                    // A singular system raises lambda but does not double lambdaUp. At most 20
                    // attempts are made per outer iteration, and the next iteration retries from
                    // the same point with the larger lambda.
                    lambda *= lambdaUp;
                    continue;
                }

                // Apply update with clamping
                for (int i = 0; i < n; i++)
                    xNew[i] = Clamp(x[i] + delta[i], lower[i], upper[i]);

                // Evaluate new residuals
                for (int row = 0; row < m; row++)
                    fiNew[row] = GaussianValue(xNew, inputs[row]) - outputs[row];

                // A step is accepted only when it strictly lowers the sum of squares, measured
                // after clamping to the bounds.
                double newSumSq = SumOfSquares(fiNew, m);

                if (newSumSq < sumSq)
                {
                    // Accepted
                    double improvement = (sumSq - newSumSq) / sumSq;
                    // The accepted parameters and residuals are copied into the persistent arrays,
                    // so the scratch buffers can be reused.
                    Array.Copy(xNew, x, n);
                    Array.Copy(fiNew, fi, m);
                    sumSq = newSumSq;
                    // The floor keeps lambda positive, so the damped matrix never loses its
                    // diagonal term entirely.
                    lambda = Math.Max(lambda / lambdaDown, 1e-15);
                    lambdaUp = 2.0;

                    // Recompute Jacobian at new point
                    ComputeResidualsAndJacobian(inputs, outputs, x, fi, jac, grad, m, n);

                    // A relative improvement below tolerance ends the fit. For example, 1e-9 with
                    // tolerance 1e-8 returns here.
                    if (improvement < tolerance)
                        return x;

                    break;
                }
                else
                {
                    // Escalates the damping with a growing factor: from 1e-3, consecutive
                    // rejections give 2e-3, 8e-3, 6.4e-2 and so on.
                    lambda *= lambdaUp;
                    lambdaUp *= 2.0;
                    if (lambda > 1e16) return x;
                }
            }
        }

        // Reaching maxIter returns the last accepted point, not a failure.
        return x;
    }

    /// <summary>
    /// Fills fi and jac row by row. The grad array is scratch that is overwritten for each sample.
    /// </summary>
    private static void ComputeResidualsAndJacobian(
        double[][] inputs, double[] outputs, double[] x,
        double[] fi, double[,] jac, double[] grad, int m, int n)
    {
        for (int row = 0; row < m; row++)
        {
            // The sign convention, model minus data, matches the rhs = -J^T fi used for the step.
            fi[row] = GaussianValue(x, inputs[row]) - outputs[row];
            GaussianGradient(x, inputs[row], grad);
            for (int j = 0; j < n; j++)
                jac[row, j] = grad[j];
        }
    }

    private static double SumOfSquares(double[] fi, int m)
    {
        double sum = 0;
        for (int i = 0; i < m; i++)
            sum += fi[i] * fi[i];
        return sum;
    }

    /// <summary>
    /// If v is NaN, both comparisons are false, so NaN passes through. FitStar checks the sigmas
    /// for NaN afterwards.
    /// </summary>
    private static double Clamp(double v, double lo, double hi) =>
        v < lo ? lo : (v > hi ? hi : v);

    /// <summary>
    /// Solves A * x = b for x, where A is n x n (row-major array) using Gaussian elimination with partial pivoting.
    /// </summary>
    private static bool SolveLinear(double[,] A, double[] b, double[] x, int n)
    {
        // Work on copies to preserve original matrix for re-use
        double[,] Ac = new double[n, n];
        double[] bc = new double[n];
        // Array.Copy on the 2D arrays copies all n * n elements in row-major order.
        Array.Copy(A, Ac, n * n);
        Array.Copy(b, bc, n);

        // Forward elimination with partial pivoting
        for (int k = 0; k < n; k++)
        {
            // Find pivot
            int maxRow = k;
            // Partial pivoting picks the largest entry in column k at or below the diagonal to
            // limit round-off.
            double maxVal = Math.Abs(Ac[k, k]);
            for (int i = k + 1; i < n; i++)
            {
                double absVal = Math.Abs(Ac[i, k]);
                if (absVal > maxVal)
                {
                    maxVal = absVal;
                    maxRow = i;
                }
            }

            // A pivot under 1e-30 counts as singular. The caller then increases the damping.
            if (maxVal < 1e-30) return false;

            // Swap rows
            if (maxRow != k)
            {
                // The swap starts at column k because the earlier columns of both rows are already
                // zero.
                for (int j = k; j < n; j++)
                {
                    double tmp = Ac[k, j];
                    Ac[k, j] = Ac[maxRow, j];
                    Ac[maxRow, j] = tmp;
                }
                double tmpB = bc[k];
                bc[k] = bc[maxRow];
                bc[maxRow] = tmpB;
            }

            // Eliminate below
            double pivot = Ac[k, k];
            // Subtracting multiples of the pivot row zeroes column k below the diagonal, and b is
            // updated in step.
            for (int i = k + 1; i < n; i++)
            {
                double factor = Ac[i, k] / pivot;
                for (int j = k; j < n; j++)
                    Ac[i, j] -= factor * Ac[k, j];
                bc[i] -= factor * bc[k];
            }
        }

        // Back substitution
        for (int i = n - 1; i >= 0; i--)
        {
            // Runs from the last row upward, so every x[j] with j > i has already been solved.
            double sum = bc[i];
            for (int j = i + 1; j < n; j++)
                sum -= Ac[i, j] * x[j];
            // The solution is written into the caller's array, which is delta in the solver.
            x[i] = sum / Ac[i, i];
        }

        return true;
    }
}

/*
 * Checks the downscale ladder of image sizes used for blurring. Each step halves the source with
 * integer division until the last step, which is the blurred target size rather than a halving,
 * and a non-positive source size throws.
 */
using Snipper.Domain.Services;

namespace Snipper.Domain.Tests
{
    public class BlurStrengthCalculatorTests
    {
        [Fact]
        public void LadderHalvesDownToTheBlockedTarget()
        {
            // 1920x1080 halves three times to 240x135; the final 142x80 is the target, not another
            // halving.
            Assert.Equal(
                new[] { (960, 540), (480, 270), (240, 135), (142, 80) },
                BlurStrengthCalculator.GetDownscaleLadder(1920, 1080, 10));
        }

        [Fact]
        public void AnAxisThatReachesItsTargetFirstStaysThere()
        {
            // The width halves 5 to 2 to 1 by integer division and stays at 1, while the height
            // keeps going down to its own target of 74.
            Assert.Equal(
                new[] { (2, 500), (1, 250), (1, 125), (1, 74) },
                BlurStrengthCalculator.GetDownscaleLadder(5, 1000, 10));
        }

        [Theory]
        [InlineData(0, 100)]
        [InlineData(100, -1)]
        public void NonPositiveSourceSizeIsRefused(int width, int height)
        {
            // A zero width or a negative height are both refused with ArgumentOutOfRangeException.
            Assert.Throws<ArgumentOutOfRangeException>(() => BlurStrengthCalculator.GetDownscaleLadder(width, height, 10));
        }
    }
}

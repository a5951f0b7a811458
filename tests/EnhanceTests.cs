/*
 * Checks the Enhance filters against small bitmaps built pixel by pixel with Make. The per-pixel
 * colour adjustments are checked against exact channel values, and the neighbourhood filters
 * against thresholds. NoisyStep and Noise work as a pair: the first gives a flat area with known
 * noise beside a sharp edge, and the second measures how much of that noise survives. Together
 * they let the smoothing tests check both the noise and the edge.
 */
using System;
using System.Drawing;
using Xunit;

namespace LibHelper.Tests
{
    public class EnhanceTests
    {
        private static Bitmap Make(int w, int h, Func<int, int, Color> color)
        {
            var bmp = new Bitmap(w, h);
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    bmp.SetPixel(x, y, color(x, y));
            return bmp;
        }

        /// <summary>
        /// All three channels are equal and the colour is opaque, so reading any one channel gives
        /// the same value.
        /// </summary>
        private static Color Grey(int v) => Color.FromArgb(v, v, v);

        // Left half flat grey 60 with +-20 checker noise, right half 200: a step edge at x = 20.
        private static Bitmap NoisyStep() => Make(40, 20, (x, y) => x < 20 ? Grey(60 + ((x + y) % 2 == 0 ? 20 : -20)) : Grey(200));

        // Mean absolute deviation from 60 inside the noisy flat area, away from the edge.
        private static double Noise(Bitmap bmp)
        {
            // Samples 9 columns by 10 rows, 90 pixels, away from the border and well left of the
            // edge at x = 20. On NoisyStep every sample is 20 off, so the source measures exactly
            // 20.
            double sum = 0;
            for (int y = 5; y < 15; y++)
                for (int x = 3; x < 12; x++)
                    sum += Math.Abs(bmp.GetPixel(x, y).G - 60);
            return sum / 90;
        }

        [Fact]
        public void BrightContrastAdjustShiftsAndStretchesAroundMidGrey()
        {
            var src = Make(2, 1, (x, y) => Grey(x == 0 ? 64 : 192));
            var bright = Enhance.BrightContrastAdjust(src, 20, 0);
            // Brightness 20 adds 20 to each channel, so 64 becomes 84 and 192 becomes 212.
            Assert.Equal(84, bright.GetPixel(0, 0).R);
            Assert.Equal(212, bright.GetPixel(1, 0).B);
            var contrast = Enhance.BrightContrastAdjust(src, 0, 50);
            // Contrast 50 stretches each value's distance from 128 by half again: 64 sits 64 below
            // 128, ends 96 below and lands at 32, while 192 lands at 224.
            Assert.Equal(32, contrast.GetPixel(0, 0).G);
            Assert.Equal(224, contrast.GetPixel(1, 0).G);
            // The input bitmap must not be modified in place.
            Assert.Equal(64, src.GetPixel(0, 0).R);
        }

        [Fact]
        public void SaturationAdjustMovesColoursFromTheirGreyAndKeepsGrey()
        {
            var src = Make(2, 1, (x, y) => x == 0 ? Color.FromArgb(200, 100, 50) : Grey(128));
            var grey = Enhance.SaturationAdjust(src, -1200).GetPixel(0, 0);
            // A large negative amount must collapse the colour to one grey near 124, with one step
            // of rounding allowed.
            Assert.True(grey.R == grey.G && grey.G == grey.B && Math.Abs(grey.R - 124) <= 1, grey.ToString());
            var vivid = Enhance.SaturationAdjust(src, 600);
            Assert.Equal(Color.FromArgb(238, 88, 13), vivid.GetPixel(0, 0));
            // A grey pixel must stay at 128 even at high saturation.
            Assert.Equal(Grey(128), vivid.GetPixel(1, 0));
        }

        [Fact]
        public void HSVAdjustShiftsHueAndScalesValue()
        {
            var src = Make(2, 1, (x, y) => x == 0 ? Color.FromArgb(255, 0, 0) : Grey(200));
            var dst = Enhance.HSVAdjust(src, 20, 0, -30);
            // Value -30 scales value by 0.7, so 255 becomes 179 and grey 200 becomes 140. The 20
            // degree hue shift first raises red's green to 85, and 85 times 0.7 gives 60.
            Assert.Equal(Color.FromArgb(179, 60, 0), dst.GetPixel(0, 0));
            Assert.Equal(Grey(140), dst.GetPixel(1, 0));
            Assert.Equal(Color.FromArgb(255, 85, 0), Enhance.HSVAdjust(src, 20, 0, 0).GetPixel(0, 0));
        }

        [Fact]
        public void GuidedFilterSmoothsNoiseAndKeepsTheEdge()
        {
            var dst = Enhance.GuidedFilter(NoisyStep(), 3, 0.01f);
            Assert.True(Noise(dst) < 10, Noise(dst).ToString());
            // The last dark column and the first bright column must each stay on their own side of
            // the step.
            Assert.True(dst.GetPixel(19, 10).G < 100 && dst.GetPixel(20, 10).G > 160);
        }

        [Fact]
        public void SoftSkinSmoothsByRatioAndKeepsTextureByTextureRatio()
        {
            var src = NoisyStep();
            // With the first settings, noise must fall below half its source level of 20, while
            // the other two settings must leave the flat area exactly as it was.
            Assert.True(Noise(Enhance.SoftSkin_HPMethod(src, 0, 50)) < 10);
            Assert.Equal(Noise(src), Noise(Enhance.SoftSkin_HPMethod(src, 0, 0)));
            Assert.Equal(Noise(src), Noise(Enhance.SoftSkin_HPMethod(src, 100, 50)));
        }

        [Fact]
        public void USMFilterRaisesEdgeContrastAboveTheThreshold()
        {
            var src = Make(20, 4, (x, y) => Grey(x < 10 ? 100 : 150));
            var sharp = Enhance.USMFilter(src, 2, 100, 0);
            // With threshold 0, the 50-level step overshoots on both sides, below 100 and above
            // 150, while a pixel far from the edge keeps 100.
            Assert.True(sharp.GetPixel(9, 1).G < 90 && sharp.GetPixel(10, 1).G > 160);
            Assert.Equal(100, sharp.GetPixel(2, 1).G);
            // Threshold 60 is above the step's difference of 50, so the edge pixels must come back
            // unchanged.
            var kept = Enhance.USMFilter(src, 2, 100, 60);
            Assert.Equal(100, kept.GetPixel(9, 1).G);
            Assert.Equal(150, kept.GetPixel(10, 1).G);
        }

        [Fact]
        public void HazeRemovalRaisesContrastAndKeepsTheSize()
        {
            // A dark and a bright area, each blended 60% toward a bright grey haze.
            Func<int, int, int> hazy = (v, haze) => (int)(0.4 * v + 0.6 * haze);
            // Blending pulls the halves close together, near 150 on the dark side and 200 on the
            // bright side; the dark red, for example, is 0.4*40 + 0.6*220 = 148.
            var src = Make(60, 30, (x, y) => x < 30 ? Color.FromArgb(hazy(40, 220), hazy(60, 220), hazy(50, 220)) : Color.FromArgb(hazy(200, 220), hazy(180, 220), hazy(160, 220)));
            var dst = Enhance.HazeRemovalFunction(src, 7, 4, 240, 95);
            Assert.Equal(src.Size, dst.Size);
            Func<Bitmap, float> contrast = b => b.GetPixel(45, 15).GetBrightness() - b.GetPixel(15, 15).GetBrightness();
            // The brightness gap between the halves must grow by more than 0.2 on GetBrightness's
            // 0 to 1 scale.
            Assert.True(contrast(dst) > contrast(src) + 0.2f, contrast(src) + " -> " + contrast(dst));
        }
    }
}

/* Stand-in for the native image filters that src/Enhance.cs imports and that can't be had here:
 * Libengine.dll (f_GuidedFilter), lib_bc.dll (f_BrightContrast), lib_skin.dll (f_Softskin_HP),
 * lib_hsv.dll (f_HSVAdjust), lib_sa.dll (f_Saturation), lib_sharpen.dll (f_USM) and
 * lib_haze.dll (HazeRemovalUseDarkChannelPrior). Native.targets builds this one file under
 * each of those names. The f_ functions work in place on 32bpp B,G,R,A rows, alpha kept. */
#include <math.h>
#include <stdlib.h>

static unsigned char clamp255(float v)
{
    return v < 0 ? 0 : v > 255 ? 255 : (unsigned char)(v + 0.5f);
}

/* Mean of in over the (2r+1)x(2r+1) window around each pixel, clipped at the borders,
 * through an integral image so that r does not multiply the cost. */
static void box_mean(const float *in, float *out, int w, int h, int r)
{
    double *sum = calloc((size_t)(w + 1) * (h + 1), sizeof(double));
    for (int y = 0; y < h; y++)
        for (int x = 0; x < w; x++)
            sum[(y + 1) * (w + 1) + x + 1] = in[y * w + x] + sum[y * (w + 1) + x + 1]
                + sum[(y + 1) * (w + 1) + x] - sum[y * (w + 1) + x];
    for (int y = 0; y < h; y++)
    {
        int y0 = y - r < 0 ? 0 : y - r, y1 = y + r + 1 > h ? h : y + r + 1;
        for (int x = 0; x < w; x++)
        {
            int x0 = x - r < 0 ? 0 : x - r, x1 = x + r + 1 > w ? w : x + r + 1;
            double s = sum[y1 * (w + 1) + x1] - sum[y0 * (w + 1) + x1] - sum[y1 * (w + 1) + x0] + sum[y0 * (w + 1) + x0];
            out[y * w + x] = (float)(s / ((y1 - y0) * (x1 - x0)));
        }
    }
    free(sum);
}

/* Guided filter of p with guide I (values in [0,1]), box windows of radius r, eps the regularising variance. */
static void guided(const float *I, const float *p, float *q, int w, int h, int r, float eps)
{
    size_t n = (size_t)w * h;
    float *buf = malloc(n * 6 * sizeof(float));
    float *mI = buf, *mp = buf + n, *mII = buf + 2 * n, *mIp = buf + 3 * n, *a = buf + 4 * n, *b = buf + 5 * n;
    for (size_t i = 0; i < n; i++)
    {
        a[i] = I[i] * I[i];
        b[i] = I[i] * p[i];
    }
    box_mean(I, mI, w, h, r);
    box_mean(p, mp, w, h, r);
    box_mean(a, mII, w, h, r);
    box_mean(b, mIp, w, h, r);
    for (size_t i = 0; i < n; i++)
    {
        a[i] = (mIp[i] - mI[i] * mp[i]) / (mII[i] - mI[i] * mI[i] + eps);
        b[i] = mp[i] - a[i] * mI[i];
    }
    box_mean(a, mI, w, h, r);
    box_mean(b, mp, w, h, r);
    for (size_t i = 0; i < n; i++)
        q[i] = mI[i] * I[i] + mp[i];
    free(buf);
}

/* Copies channel c of a 32bpp image into plane, scaled by scale. */
static void get_plane(const unsigned char *src, int w, int h, int stride, int c, float scale, float *plane)
{
    for (int y = 0; y < h; y++)
        for (int x = 0; x < w; x++)
            plane[y * w + x] = src[y * stride + x * 4 + c] * scale;
}

/* Each colour channel of a 32bpp image smoothed by the guided filter with itself as guide, in [0,255]. */
static float *guided_smooth(const unsigned char *src, int w, int h, int stride, int radius, float eps)
{
    size_t n = (size_t)w * h;
    float *out = malloc(n * 3 * sizeof(float)), *plane = malloc(n * sizeof(float));
    for (int c = 0; c < 3; c++)
    {
        get_plane(src, w, h, stride, c, 1 / 255.0f, plane);
        guided(plane, plane, out + c * n, w, h, radius, eps);
        for (size_t i = 0; i < n; i++)
            out[c * n + i] *= 255;
    }
    free(plane);
    return out;
}

int f_GuidedFilter(unsigned char *src, int width, int height, int stride, int radius, float delta)
{
    size_t n = (size_t)width * height;
    float *q = guided_smooth(src, width, height, stride, radius, delta);
    for (int c = 0; c < 3; c++)
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
                src[y * stride + x * 4 + c] = clamp255(q[c * n + y * width + x]);
    free(q);
    return 0;
}

/* bright: levels added to each channel; contrast: percent of stretch (>0) or squeeze (<0) around mid grey. */
int f_BrightContrast(unsigned char *src, int width, int height, int stride, int bright, int contrast)
{
    float k = (100 + contrast) / 100.0f;
    for (int y = 0; y < height; y++)
        for (int x = 0; x < width; x++)
            for (int c = 0; c < 3; c++)
            {
                unsigned char *v = src + y * stride + x * 4 + c;
                *v = clamp255((*v + bright - 128) * k + 128);
            }
    return 0;
}

/* Detail (original minus guided smoothing) stronger than textureRatio allows is kept;
 * elsewhere the pixel moves toward the smoothed one by ratio/50. */
int f_Softskin_HP(unsigned char *src, int width, int height, int stride, int textureRatio, int ratio)
{
    size_t n = (size_t)width * height;
    float *s = guided_smooth(src, width, height, stride, 4, 0.01f);
    for (int y = 0; y < height; y++)
        for (int x = 0; x < width; x++)
        {
            unsigned char *p = src + y * stride + x * 4;
            size_t i = (size_t)y * width + x;
            float detail = 0;
            for (int c = 0; c < 3; c++)
                detail = fmaxf(detail, fabsf(p[c] - s[c * n + i]));
            float keep = fminf(1, detail * textureRatio / 1000.0f);
            float k = ratio / 50.0f * (1 - keep);
            for (int c = 0; c < 3; c++)
                p[c] = clamp255(p[c] + (s[c * n + i] - p[c]) * k);
        }
    free(s);
    return 0;
}

/* hIntensity: degrees added to the hue; sIntensity, vIntensity: percent change of saturation and value. */
int f_HSVAdjust(unsigned char *src, int width, int height, int stride, float hIntensity, float sIntensity, float vIntensity)
{
    for (int y = 0; y < height; y++)
        for (int x = 0; x < width; x++)
        {
            unsigned char *p = src + y * stride + x * 4;
            float b = p[0] / 255.0f, g = p[1] / 255.0f, r = p[2] / 255.0f;
            float max = fmaxf(r, fmaxf(g, b)), min = fminf(r, fminf(g, b)), d = max - min, hue = 0;
            if (d > 0)
                hue = max == r ? 60 * fmodf((g - b) / d + 6, 6) : max == g ? 60 * ((b - r) / d + 2) : 60 * ((r - g) / d + 4);
            hue = fmodf(hue + hIntensity + 360, 360);
            float s = fminf(1, (max > 0 ? d / max : 0) * (1 + sIntensity / 100));
            float v = fminf(1, max * (1 + vIntensity / 100));
            float chroma = v * s, m = v - chroma, xc = chroma * (1 - fabsf(fmodf(hue / 60, 2) - 1));
            int sector = (int)(hue / 60) % 6;
            float rgb[6][3] = { { chroma, xc, 0 }, { xc, chroma, 0 }, { 0, chroma, xc }, { 0, xc, chroma }, { xc, 0, chroma }, { chroma, 0, xc } };
            p[2] = clamp255((rgb[sector][0] + m) * 255);
            p[1] = clamp255((rgb[sector][1] + m) * 255);
            p[0] = clamp255((rgb[sector][2] + m) * 255);
        }
    return 0;
}

/* saturation: -1200 turns colours to their grey, 0 keeps them, 1200 doubles their distance from grey. */
int f_Saturation(unsigned char *src, int width, int height, int stride, int saturation)
{
    float k = 1 + saturation / 1200.0f;
    for (int y = 0; y < height; y++)
        for (int x = 0; x < width; x++)
        {
            unsigned char *p = src + y * stride + x * 4;
            float grey = 0.114f * p[0] + 0.587f * p[1] + 0.299f * p[2];
            for (int c = 0; c < 3; c++)
                p[c] = clamp255(grey + (p[c] - grey) * k);
        }
    return 0;
}

/* Unsharp mask: where the original differs from its box blur by more than threshold, amount/100 of the difference is added. */
int f_USM(unsigned char *src, int width, int height, int stride, int radius, int amount, int threshold)
{
    size_t n = (size_t)width * height;
    float *plane = malloc(n * sizeof(float)), *blur = malloc(n * sizeof(float));
    for (int c = 0; c < 3; c++)
    {
        get_plane(src, width, height, stride, c, 1, plane);
        box_mean(plane, blur, width, height, radius);
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
            {
                float diff = plane[y * width + x] - blur[y * width + x];
                if (fabsf(diff) > threshold)
                    src[y * stride + x * 4 + c] = clamp255(plane[y * width + x] + amount / 100.0f * diff);
            }
    }
    free(plane);
    free(blur);
    return 0;
}

/* Minimum over the 2r+1 neighbours along each of lines lines of len values, elem apart, the lines line apart. */
static void min_pass(const float *in, float *out, int lines, int len, int line, int elem, int r)
{
    for (int l = 0; l < lines; l++)
        for (int i = 0; i < len; i++)
        {
            float m = in[l * line + i * elem];
            for (int j = i - r < 0 ? 0 : i - r; j <= i + r && j < len; j++)
                m = fminf(m, in[l * line + j * elem]);
            out[l * line + i * elem] = m;
        }
}

/* Minimum over the (2r+1)x(2r+1) window, one direction at a time. */
static void min_filter(float *v, int w, int h, int r)
{
    float *t = malloc((size_t)w * h * sizeof(float));
    min_pass(v, t, h, w, w, 1, r);
    min_pass(t, v, w, h, 1, w, r);
    free(t);
}

/* Dark channel prior haze removal from 24bpp Src into Dest. */
void HazeRemovalUseDarkChannelPrior(unsigned char *Src, unsigned char *Dest, int Width, int Height, int Stride,
    int Radius, int GuideRadius, int MaxAtom, float Omega, float Epsilon, float T0)
{
    size_t n = (size_t)Width * Height, count[256] = { 0 };
    float *dark = malloc(n * sizeof(float)), *grey = malloc(n * sizeof(float)), *t = malloc(n * sizeof(float));
    for (int y = 0; y < Height; y++)
        for (int x = 0; x < Width; x++)
        {
            unsigned char *p = Src + y * Stride + x * 3;
            dark[y * Width + x] = fminf(p[0], fminf(p[1], p[2]));
            grey[y * Width + x] = (0.114f * p[0] + 0.587f * p[1] + 0.299f * p[2]) / 255;
        }
    min_filter(dark, Width, Height, Radius);

    /* Atmospheric light: the brightest source pixel among the brightest 0.1% of the dark channel. */
    for (size_t i = 0; i < n; i++)
        count[(int)dark[i]]++;
    size_t top = n / 1000 > 0 ? n / 1000 : 1, seen = 0;
    int level = 255;
    while (level > 0 && (seen += count[level]) < top)
        level--;
    float A[3] = { 0, 0, 0 }, best = -1;
    for (int y = 0; y < Height; y++)
        for (int x = 0; x < Width; x++)
        {
            unsigned char *p = Src + y * Stride + x * 3;
            if (dark[y * Width + x] >= level && p[0] + p[1] + p[2] > best)
            {
                best = p[0] + p[1] + p[2];
                for (int c = 0; c < 3; c++)
                    A[c] = fmaxf(1, fminf(p[c], MaxAtom));
            }
        }

    for (int y = 0; y < Height; y++)
        for (int x = 0; x < Width; x++)
        {
            unsigned char *p = Src + y * Stride + x * 3;
            dark[y * Width + x] = fminf(p[0] / A[0], fminf(p[1] / A[1], p[2] / A[2]));
        }
    min_filter(dark, Width, Height, Radius);
    for (size_t i = 0; i < n; i++)
        dark[i] = 1 - Omega * dark[i];
    guided(grey, dark, t, Width, Height, GuideRadius, Epsilon);

    for (int y = 0; y < Height; y++)
        for (int x = 0; x < Width; x++)
        {
            float tx = fmaxf(t[y * Width + x], T0);
            for (int c = 0; c < 3; c++)
                Dest[y * Stride + x * 3 + c] = clamp255((Src[y * Stride + x * 3 + c] - A[c]) / tx + A[c]);
        }
    free(dark);
    free(grey);
    free(t);
}

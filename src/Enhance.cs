using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace LibHelper
{
    /// <summary>
    /// Wrappers over native image filters. Each method except HazeRemovalFunction copies the input,
    /// lets the native code change the copy in place and returns the copy, so the caller's bitmap
    /// is left unchanged and the caller owns and disposes the result.
    /// </summary>
    public class Enhance
    {
        /// <summary>
        ///  导入美容算子相关的导向滤波函数
        /// </summary>
        /// <param name="srcData"></param>
        /// <param name="width"></param>
        /// <param name="height"></param>
        /// <param name="stride"></param>
        /// <param name="radius"></param>
        /// <param name="delta"></param>
        /// <returns></returns>
        [DllImport("Libengine.dll", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private static extern unsafe int f_GuidedFilter(void* srcData, int width, int height, int stride, int radius, float delta);

        /// <summary>
        ///  导入亮度对比度API函数,第2个参数为亮度,范围为[-80,80]第三个参数为对比度,范围为[-80,80]
        /// </summary>
        /// <param name="srcData"></param>
        /// <param name="width"></param>
        /// <param name="height"></param>
        /// <param name="stride"></param>
        /// <param name="bright"></param>
        /// <param name="contrast"></param>
        /// <returns></returns>
        [DllImport("lib_bc.dll", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        private static extern unsafe int f_BrightContrast(void* srcData, int width, int height, int stride, int bright, int contrast);

        /// <summary>
        /// 导入磨皮API函数 
        /// </summary>
        /// <param name="srcData"></param>
        /// <param name="width"></param>
        /// <param name="height"></param>
        /// <param name="stride"></param>
        /// <param name="textureRatio"></param>
        /// <param name="ratio"></param>
        /// <returns></returns>
        [DllImport("lib_skin.dll", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private static extern unsafe int f_Softskin_HP(void* srcData, int width, int height, int stride, int textureRatio, int ratio);

        /// <summary>
        ///  导入HSV调节API函数
        /// </summary>
        /// <param name="srcData"></param>
        /// <param name="width"></param>
        /// <param name="height"></param>
        /// <param name="stride"></param>
        /// <param name="hIntensity"></param>
        /// <param name="sIntensity"></param>
        /// <param name="vIntensity"></param>
        /// <returns></returns>
        [DllImport("lib_hsv.dll", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        private static extern unsafe int f_HSVAdjust(void* srcData, int width, int height, int stride, float hIntensity, float sIntensity, float vIntensity);

        /// <summary>
        ///  导入饱和度API函数
        /// </summary>
        /// <param name="srcData"></param>
        /// <param name="width"></param>
        /// <param name="height"></param>
        /// <param name="stride"></param>
        /// <param name="saturation"></param>
        /// <returns></returns>
        [DllImport("lib_sa.dll", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        private static extern unsafe int f_Saturation(void* srcData, int width, int height, int stride, int saturation);

        /// <summary>
        /// 导入USM滤波API函数,第三个参数为radius滤波半径,范围[1,250];第四个参数为amount锐化强度,范围[0,500];第五个参数为threshold进行锐化的阈值,范围[0,255]
        /// </summary>
        /// <param name="srcData"></param>
        /// <param name="width"></param>
        /// <param name="height"></param>
        /// <param name="stride"></param>
        /// <param name="radius"></param>
        /// <param name="amount"></param>
        /// <param name="threshold"></param>
        /// <returns></returns>
        [DllImport("lib_sharpen.dll", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        private static extern unsafe int f_USM(void* srcData, int width, int height, int stride, int radius, int amount, int threshold);

        /// <summary>
        /// 暗通道先验算法去雾
        /// </summary>
        /// <param name="Src"></param>
        /// <param name="Dest"></param>
        /// <param name="Width"></param>
        /// <param name="Height"></param>
        /// <param name="Stride"></param>
        /// <param name="Radius"></param>
        /// <param name="GuideRadius"></param>
        /// <param name="MaxAtom"></param>
        /// <param name="Omega"></param>
        /// <param name="Epsilon"></param>
        /// <param name="T0"></param>
        [DllImport(@"lib_haze.dll", ExactSpelling = true, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private static extern unsafe void HazeRemovalUseDarkChannelPrior(void* Src, void* Dest, Int32 Width, Int32 Height, Int32 Stride, Int32 Radius, Int32 GuideRadius, Int32 MaxAtom, float Omega, float Epsilon, float T0);

        /// <summary>
        /// 释放GDI位图句柄
        /// </summary>
        /// <param name="hObject"></param>
        /// <returns></returns>
        [DllImport("gdi32.dll")]
        private static extern bool DeleteObject(IntPtr hObject);

        /// <summary>
        /// 导向滤波包装接口
        /// </summary>
        /// <param name="src">待处理图像</param>
        /// <param name="radius">导向滤波半径,[1,100]</param>
        /// <param name="delta">导向滤波方差, [0.001f,1.0f]</param>
        /// <returns>返回导向滤波后的结果</returns>
        public static unsafe Bitmap GuidedFilter(Bitmap src, int radius, float delta)
        {
            // The native routine writes into the buffer it is given, so it must work on this copy
            // and never on src.
            Bitmap dstBmp = new Bitmap(src);//拷贝图像
            // The lock asks for 32bpp ARGB whatever the source format is, so the native code
            // always gets 4 bytes per pixel. For a width of 100 the stride is 400. ReadWrite makes
            // the changes go back to the bitmap on UnlockBits.
            BitmapData dstData = dstBmp.LockBits(new Rectangle(0, 0, dstBmp.Width, dstBmp.Height), ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
            // The pointer is valid only while the bitmap is locked. Width, height and stride must
            // all come from the same locked bitmap.
            f_GuidedFilter(dstData.Scan0.ToPointer(), dstBmp.Width, dstBmp.Height, dstData.Stride, radius, delta);
            // Unlock only after the native call returns. A bitmap left locked throws on later
            // drawing or saving.
            dstBmp.UnlockBits(dstData);
            return dstBmp;
        }

        /// <summary>
        /// 亮度对比度包装接口
        /// </summary>
        /// <param name="src">待处理图像</param>
        /// <param name="bright">亮度参数，范围为[-80,80]</param>
        /// <param name="contrast">对比度 参数，范围为[-80,80]</param>
        /// <returns>返回亮度对比度处理后的图像</returns>
        public static unsafe Bitmap BrightContrastAdjust(Bitmap src, int bright, int contrast)
        {
            Bitmap dstBmp = new Bitmap(src);//拷贝图像
            // Width and height are read before the lock and match the rectangle that was locked.
            int w = dstBmp.Width, h = dstBmp.Height;
            BitmapData dstData = dstBmp.LockBits(new Rectangle(0, 0, dstBmp.Width, dstBmp.Height), ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
            f_BrightContrast(dstData.Scan0.ToPointer(), w, h, dstData.Stride, bright, contrast);
            dstBmp.UnlockBits(dstData);
            return dstBmp;
        }

        /// <summary>
        /// 磨皮包装接口
        /// </summary>
        /// <param name="src">待处理图像</param>
        /// <param name="textureRatio">细节区域(纹理)是否进行磨皮,范围[0,100],值越大说明图像的孤立点越多;为0时则全部磨皮</param>
        /// <param name="ratio">磨皮系数,[0,50]之间,值越大磨皮效果越明显</param>
        /// <returns>返回磨皮后的结果</returns>
        public static unsafe Bitmap SoftSkin_HPMethod(Bitmap src, int textureRatio, int ratio)
        {
            Bitmap dstBmp = new Bitmap(src);//拷贝图像
            BitmapData dstData = dstBmp.LockBits(new Rectangle(0, 0, dstBmp.Width, dstBmp.Height), ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
            f_Softskin_HP(dstData.Scan0.ToPointer(), dstBmp.Width, dstBmp.Height, dstData.Stride, textureRatio, ratio);
            dstBmp.UnlockBits(dstData);
            return dstBmp;
        }

        /// <summary>
        /// HSV调节包装接口
        /// </summary>
        /// <param name="src">待处理图像</param>
        /// <param name="hIntensity">色相 参数，范围为[-20,20]</param>
        /// <param name="sIntensity">饱和度 参数，范围为[-30,30]</param>
        /// <param name="vIntensity">亮度 参数，范围为[-30,30]</param>
        /// <returns>返回HSV调节处理后的图像</returns>
        public static unsafe Bitmap HSVAdjust(Bitmap src, float hIntensity, float sIntensity, float vIntensity)
        {
            Bitmap dstBmp = new Bitmap(src);//拷贝图像
            int w = dstBmp.Width, h = dstBmp.Height;
            BitmapData dstData = dstBmp.LockBits(new Rectangle(0, 0, dstBmp.Width, dstBmp.Height), ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
            f_HSVAdjust(dstData.Scan0.ToPointer(), w, h, dstData.Stride, hIntensity, sIntensity, vIntensity);
            dstBmp.UnlockBits(dstData);
            return dstBmp;
        }

        /// <summary>
        /// 饱和度调节包装接口
        /// </summary>
        /// <param name="src">待处理图像</param>
        /// <param name="saturation">饱和度参数,范围为[-1200,1200]</param>
        /// <returns>返回饱和度处理后的图像</returns>
        public static unsafe Bitmap SaturationAdjust(Bitmap src, int saturation)
        {
            Bitmap dstBmp = new Bitmap(src);//拷贝图像
            int w = dstBmp.Width, h = dstBmp.Height;
            BitmapData dstData = dstBmp.LockBits(new Rectangle(0, 0, dstBmp.Width, dstBmp.Height), ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
            f_Saturation(dstData.Scan0.ToPointer(), w, h, dstData.Stride, saturation);
            dstBmp.UnlockBits(dstData);
            return dstBmp;
        }

        /// <summary>
        /// USM滤波包装接口，调用非常方便
        /// </summary>
        /// <param name="src">锐化的图像</param>
        /// <param name="radius">滤波半径,范围[0,200]</param>
        /// <param name="amount">锐化强度,范围[0,500],值越大锐化效果越明显</param>
        /// <param name="threshold">进行锐化的阈值,[0,255]</param>
        public static unsafe Bitmap USMFilter(Bitmap src, int radius, int amount, int threshold)
        {
            Bitmap dstBmp = new Bitmap(src);//拷贝图像
            int w = dstBmp.Width, h = dstBmp.Height;
            BitmapData dstData = dstBmp.LockBits(new Rectangle(0, 0, dstBmp.Width, dstBmp.Height), ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
            f_USM(dstData.Scan0.ToPointer(), w, h, dstData.Stride, radius, amount, threshold);
            dstBmp.UnlockBits(dstData);
            return dstBmp;
        }
        /// <summary>
        /// 暗通道先验算法去雾
        /// </summary>
        /// <param name="src">原图像</param>
        /// <param name="size">滤波半径，范围[5,25]</param>
        /// <param name="guideradius">导向滤波半径，范围[2,10]</param>
        /// <param name="atom">大气光照系数，范围[1,255]</param>
        /// <param name="strength">去雾强度，范围[1,100]</param>
        /// <returns>返回去雾后的图像</returns>
        public static unsafe Bitmap HazeRemovalFunction(Bitmap src, int size, int guideradius, int atom, int strength)
        {
            // Clone keeps the source size and pixel format. The native call writes its result into
            // dest and reads from src.
            Bitmap dest = (Bitmap)src.Clone();

            // Both bitmaps are locked as 24bpp, 3 bytes per pixel, with each row padded to a
            // multiple of 4 bytes. For a width of 101, 303 bytes become a stride of 304.
            BitmapData srcData = src.LockBits(new Rectangle(0, 0, src.Width, src.Height), ImageLockMode.ReadWrite, PixelFormat.Format24bppRgb);
            // Only src's stride is passed to the native call. It also fits dest, because dest has
            // the same size and is locked in the same format.
            BitmapData destData = dest.LockBits(new Rectangle(0, 0, dest.Width, dest.Height), ImageLockMode.ReadWrite, PixelFormat.Format24bppRgb);

            Stopwatch sw = new Stopwatch();
            sw.Start();
            // Strength in [1,100] is scaled to Omega in [0.01,1.0], so 95 gives 0.95. Epsilon 0.01
            // and T0 0.1 are fixed here. This import is declared StdCall while the others are
            // Cdecl, and each must match its DLL.
            HazeRemovalUseDarkChannelPrior(srcData.Scan0.ToPointer(), destData.Scan0.ToPointer(), srcData.Width, srcData.Height, srcData.Stride, size, guideradius, atom, strength * 0.01f, 0.01f, 0.1f);
            sw.Stop();
            // Both unlocks must come before GetHbitmap, since GDI+ cannot use a locked bitmap.
            src.UnlockBits(srcData);
            dest.UnlockBits(destData);

            // The result is rebuilt from a GDI handle, so the returned bitmap does not depend on
            // dest, which is disposed next.
            IntPtr hBitmap = dest.GetHbitmap();
            dest.Dispose();
            Bitmap res = Bitmap.FromHbitmap(hBitmap);//用内存里面的图片
            // FromHbitmap copies the pixels, so the GDI handle can be freed here. Without
            // DeleteObject every call would leak a GDI object.
            DeleteObject(hBitmap);
            return res;
        }


    }
}

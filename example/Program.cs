/*
 * Runs each Enhance filter on one input picture with fixed sample settings and writes each result
 * as a PNG named after its filter into the output folder. It then sends an activation request and
 * a check request through LibHelper.Reg and prints the flag and message each one returns.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace LibHelper.Example
{
    class Program
    {
        static void Main(string[] args)
        {
            // Both the input image and the output folder are required, and the licence URL is
            // optional.
            if (args.Length < 2)
            {
                Console.WriteLine("Usage: Example.exe <input image> <output folder> [licence URL]");
                return;
            }
            Bitmap src = new Bitmap(args[0]);
            Directory.CreateDirectory(args[1]);
            Save(Enhance.GuidedFilter(src, 8, 0.02f), args[1], "GuidedFilter");
            Save(Enhance.BrightContrastAdjust(src, 20, 20), args[1], "BrightContrastAdjust");
            Save(Enhance.SoftSkin_HPMethod(src, 50, 25), args[1], "SoftSkin_HPMethod");
            Save(Enhance.HSVAdjust(src, 10, 15, 15), args[1], "HSVAdjust");
            Save(Enhance.SaturationAdjust(src, 600), args[1], "SaturationAdjust");
            Save(Enhance.USMFilter(src, 5, 150, 10), args[1], "USMFilter");
            Save(Enhance.HazeRemovalFunction(src, 15, 6, 220, 90), args[1], "HazeRemovalFunction");

            // Without a third argument, both requests go to the local machine on the default HTTP
            // port.
            string url = args.Length > 2 ? args[2] : "http://localhost/";
            foreach (string requestType in new[] { "activation", "check" })
            {
                var (ok, message) = LibHelper.Reg("YOUR-LICENCE-KEY", "you@example.com", requestType, "1", url, "software");
                Console.WriteLine(requestType + ": " + ok + ", " + message);
            }
        }

        static void Save(Bitmap bmp, string folder, string name)
        {
            bmp.Save(Path.Combine(folder, name + ".png"), ImageFormat.Png);
            Console.WriteLine("saved " + name + ".png");
        }
    }
}

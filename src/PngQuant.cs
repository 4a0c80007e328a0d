using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace Elrozo.Mobile.Raster2KOTiles
{
    /// <summary>
    /// 调用外部的 pngquant 压缩PNG瓦片
    /// </summary>
    public static class PngQuant
    {
        /// <summary>
        /// 将图片的PNG交给 pngquant（从标准输入读，向标准输出写），压缩后的PNG写入流
        /// </summary>
        public static void Run(Image image, Stream stream, string quantPath)
        {
            // Mono turns every "\" of a program's name into "/", and this name holds one
            // (pngquant\pngquant.exe): there env starts it by its name as it is.
            bool unix = Environment.OSVersion.Platform == PlatformID.Unix;
            ProcessStartInfo info = new ProcessStartInfo(unix ? "/usr/bin/env" : quantPath, unix ? "\"" + quantPath + "\" -" : "-")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            using (Process process = Process.Start(info))
            using (MemoryStream png = new MemoryStream())
            {
                image.Save(png, ImageFormat.Png);
                // 在其他线程写入，避免两端缓冲区都满时互相等待
                var writer = process.StandardInput.BaseStream.WriteAsync(png.GetBuffer(), 0, (int)png.Length)
                    .ContinueWith(t => process.StandardInput.Close());
                process.StandardOutput.BaseStream.CopyTo(stream);
                writer.Wait();
                process.WaitForExit();
            }
        }
    }
}

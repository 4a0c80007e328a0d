/*
 * Reads the embedded database templates by manifest resource name and returns a new byte array on
 * every property access. A missing name makes GetManifestResourceStream return null, so CopyTo
 * throws.
 */
using System.IO;

namespace Elrozo.Mobile.Raster2KOTiles.Properties
{
    /// <summary>
    /// 嵌入的空数据库模板：Template 为分级瓦片库（metadata、tiles），model 为按分辨率保存的瓦片库
    /// </summary>
    internal static class Resources
    {
        internal static byte[] Template
        {
            get { return Read("Template"); }
        }

        internal static byte[] model
        {
            get { return Read("model"); }
        }

        private static byte[] Read(string name)
        {
            using (Stream stream = typeof(Resources).Assembly.GetManifestResourceStream(name))
            using (MemoryStream ms = new MemoryStream())
            {
                stream.CopyTo(ms);
                return ms.ToArray();
            }
        }
    }
}

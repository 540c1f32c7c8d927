// Stand-in for the Experlogix configurator's SDK: its imaging renderer. A renderer is not rebuilt here:
// Render hands back a blank white placeholder image (a binary PPM) that Magick.NET can read.
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web;

namespace Experlogix.MPC.Common.Imaging
{
    public class ImagingQuery
    {
        public static ImagingQuery FromHttpRequest(HttpRequest request)
        {
            return new ImagingQuery();
        }
    }

    public class ImagingContent { public Stream Data { get; set; } }

    public class ImagingComposition { public List<ImagingContent> Contents { get; } = new List<ImagingContent>(); }

    public class ImagingResult { public List<ImagingComposition> Compositions { get; } = new List<ImagingComposition>(); }

    public static class ImagingRenderer
    {
        public static ImagingResult Render(ImagingQuery query, bool cache, bool watermark)
        {
            const int width = 64, height = 64;
            var data = new MemoryStream();
            var header = Encoding.ASCII.GetBytes(string.Format("P6\n{0} {1}\n255\n", width, height));
            data.Write(header, 0, header.Length);
            for (int i = 0; i < width * height * 3; i++)
            {
                data.WriteByte(255);
            }
            data.Position = 0;

            var composition = new ImagingComposition();
            composition.Contents.Add(new ImagingContent { Data = data });
            var result = new ImagingResult();
            result.Compositions.Add(composition);
            return result;
        }
    }
}

using Aspose.Slides;

namespace SolmeRen.Core.Tools
{
    /// <summary>
    /// The trial watermark of PowerPoint output: a tilted text shape across each slide.
    /// </summary>
    internal static class PptWatermark
    {
        public static void AddWatermarkShape(Presentation pres, string text)
        {
            var size = pres.SlideSize.Size;
            foreach (ISlide slide in pres.Slides)
            {
                var shape = slide.Shapes.AddAutoShape(ShapeType.Rectangle, size.Width / 8, size.Height / 3, size.Width * 3 / 4, size.Height / 3);
                shape.TextFrame.Text = text;
                shape.Rotation = -40;
            }
        }
    }
}

/*
 * Preview source: a writable bitmap, an enable flag, a need-preview flag and a time span, drawn
 * through RenderPreview with render arguments.
 */
using System;
using System.Windows.Media.Imaging;

namespace TorveRia.Common.Interfaces
{
    public interface IPreview
    {
        public WriteableBitmap ImageData { get; }

        bool RenderEnable { get; set; }

        bool NeedPreview { get; }

        TimeSpan PreviewTimeSpan { get; }


        void RenderPreview(IRenderArgs args);
    }
}

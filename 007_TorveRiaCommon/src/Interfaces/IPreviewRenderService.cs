/*
 * Queue of IPreview objects: enqueue, flush that yields previews, and clear.
 */
using System.Collections.Generic;

namespace TorveRia.Common.Interfaces
{
    public interface IPreviewRenderService
    {
        void Enqueue(IPreview preview);

        IEnumerable<IPreview> Flush();

        void Clear();
    }
}

/*
 * Declares a named element that can be switched on or off and rendered on demand.
 */
using NorraNia.Data.Components;
using NorraNia.Data.Controls;

namespace ValdeZa
{
    public interface IRenderControl
    {
        string Name { get; set; }
        void Render();
        bool Enable { get; set; }
    }
}

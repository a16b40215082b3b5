/*
 * An immutable display row for one fixture patch element. It keeps the element and the owner used
 * for projection, and formats start address, universe and number once, at construction, as
 * strings.
 */
namespace TorveRia.Common.Patch
{
    using TorveRia.Common.Interfaces;
    using System.Globalization;

    public class BasePatchElementInfoHelper
    {
        public BasePatchElementInfoHelper(
            IBaseFixturePatchElement basePatchElement,
            int startAddress,
            int universe,
            int number,
            bool visible,
            IBaseFixturePatchElement? projectionOwner = null,
            int projectionPointIndex = 0)
        {
            BasePatchElement = basePatchElement;
            // With no owner given, the element acts as its own projection owner, so
            // ProjectionOwner is non-null whenever basePatchElement is.
            ProjectionOwner = projectionOwner ?? basePatchElement;
            ProjectionPointIndex = projectionPointIndex;
            // Invariant culture keeps the text independent of the current culture. For example,
            // start 1, universe 3 and number 12 become "1", "U3" and "#12".
            StartAddress = startAddress.ToString(CultureInfo.InvariantCulture);
            Universe = "U" + universe.ToString(CultureInfo.InvariantCulture);
            Number = "#" + number.ToString(CultureInfo.InvariantCulture);
            Visible = visible;
        }

        public IBaseFixturePatchElement BasePatchElement { get; }

        public IBaseFixturePatchElement ProjectionOwner { get; }

        public int ProjectionPointIndex { get; }

        public string StartAddress { get; }

        public string Universe { get; }

        public string Number { get; }

        public bool Visible { get; }
    }
}

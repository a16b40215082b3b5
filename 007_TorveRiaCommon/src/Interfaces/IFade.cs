/*
 * A cloneable set of three decimal timings: fade in, fade out and transition, persisted through
 * ISaveLoad.
 */
using System;

namespace TorveRia.Common.Interfaces
{
    public interface IFade : ISaveLoad, ICloneable
    {

        public decimal FadeIn { get; set; }

        public decimal FadeOut { get; set; }

        public decimal TransitionTime { get; set; }
    }
}

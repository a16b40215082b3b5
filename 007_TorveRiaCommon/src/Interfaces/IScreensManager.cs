/*
 * Disposable set of output screens with add, remove, render, close and clear.
 */
using System;
using System.Collections.Generic;

namespace TorveRia.Common.Interfaces
{
    public interface IScreensManager : IDisposable
    {
        public IEnumerable<IOutScreen> Screens { get; }

        public void Render();

        public void Close();

        public void Clear();

        public void Remove(IOutScreen screen);

        public void Add(IOutScreen outScreen);


    }
}

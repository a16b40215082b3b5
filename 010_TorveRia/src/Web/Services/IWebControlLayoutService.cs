/*
 * Contract to load, save and reset a list of tile layouts.
 */
using System.Collections.Generic;

namespace TorveRia.Web.Services;

public interface IWebControlLayoutService
{
    IReadOnlyList<TileLayout> Load();

    void Save(IEnumerable<TileLayout> tiles);

    void Reset();
}

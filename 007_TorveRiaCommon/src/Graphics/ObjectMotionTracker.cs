using OpenTK.Mathematics;

namespace TorveRia.Common.Graphics;

/// <summary>
/// Per-object motion for the upscaler's motion vectors: remembers each object's model matrix from
/// the frame before, keyed by a stable slot key, and lists the objects whose matrix changed.
/// Each <see cref="Note"/> in a frame gets the next note number.
/// </summary>
public sealed class ObjectMotionTracker
{
    /// <summary>An object noted this frame whose model matrix differs from the frame before.</summary>
    public readonly record struct Moved(int Note, Matrix4 PrevModel);

    private Dictionary<long, Matrix4> _previous = new();
    private Dictionary<long, Matrix4> _current = new();
    private readonly List<Moved> _moved = new();
    private int _nextNote;
    private bool _open;

    public void BeginFrame()
    {
        if (_open) EndFrame();
        _open = true;
        _nextNote = 0;
        _moved.Clear();
    }

    /// <summary>
    /// Records the object's matrix for this frame and returns its note number; <paramref name="moved"/>
    /// is true when the object was seen the frame before with another matrix.
    /// </summary>
    public int Note(long slotKey, in Matrix4 model, out bool moved)
    {
        int note = _nextNote++;
        moved = _previous.TryGetValue(slotKey, out var prev) && !prev.Equals(model);
        _current[slotKey] = model;
        if (moved) _moved.Add(new Moved(note, prev));
        return note;
    }

    /// <summary>Hands over the moved objects in note order and ends the frame.</summary>
    public void Resolve(List<Moved> moved)
    {
        moved.Clear();
        moved.AddRange(_moved);
        EndFrame();
    }

    /// <summary>This frame's matrices become the previous ones; objects not noted this frame are forgotten.</summary>
    public void EndFrame()
    {
        if (!_open) return;
        _open = false;
        (_previous, _current) = (_current, _previous);
        _current.Clear();
        _moved.Clear();
    }

    public void Reset()
    {
        _open = false;
        _previous.Clear();
        _current.Clear();
        _moved.Clear();
        _nextNote = 0;
    }

    /// <summary>
    /// The object's clip matrix in the previous frame: its previous model matrix, then this frame's
    /// view-projection (model⁻¹ · mvp), then back to the previous frame's clip space through the
    /// inverse of <paramref name="reprojection"/> (previous clip → this clip, 16 floats by rows;
    /// null when the camera did not move). False when a matrix cannot be inverted.
    /// </summary>
    public static bool TryPrevClipMatrix(in Matrix4 prevModel, in Matrix4 model, in Matrix4 mvp, float[]? reprojection, out Matrix4 prevClip)
    {
        prevClip = mvp;
        try
        {
            Matrix4 viewProjection = model.Inverted() * mvp;
            prevClip = prevModel * viewProjection;
            if (reprojection is { Length: >= 16 } r)
            {
                var toCurrent = new Matrix4(r[0], r[1], r[2], r[3], r[4], r[5], r[6], r[7],
                    r[8], r[9], r[10], r[11], r[12], r[13], r[14], r[15]);
                prevClip *= toCurrent.Inverted();
            }
            return true;
        }
        catch (InvalidOperationException)
        {
            prevClip = mvp;
            return false;
        }
    }
}

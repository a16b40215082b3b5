namespace TorveRia.Common.Enums.Graphics;

/// <summary>Describes the intended usage pattern of a GPU buffer.</summary>
public enum BufferUsage
{
	/// <summary>Static buffers are those whose contents will be modified once and used very often.</summary>
	Static,

	/// <summary>Dynamic buffers are those whose contents will be modified repeatedly and used very often.</summary>
	Dynamic,

	/// <summary>Stream buffers are those whose contents will be modified once and used a few times.</summary>
	Stream,

	/// <summary>Stream read buffers are those whose contents will be read once by the application and used a few times.</summary>
	StreamRead
}

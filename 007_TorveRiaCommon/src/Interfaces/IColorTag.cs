/*
 * Lets an object carry a color tag held as a string.
 */
namespace TorveRia.Common.Interfaces;

public interface IColorTag
{
	string Color { get; set; }
}

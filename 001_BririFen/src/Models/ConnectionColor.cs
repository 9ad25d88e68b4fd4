/*
 * Fixed set of eight color values, written to and read from JSON by member name rather than by
 * number.
 */
using System.Text.Json.Serialization;

namespace BririFen.Models;

[JsonConverter(typeof(JsonStringEnumConverter<ConnectionColor>))]
public enum ConnectionColor
{
    Red,
    Orange,
    Yellow,
    Green,
    Teal,
    Blue,
    Purple,
    Gray
}

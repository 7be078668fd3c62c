/*
 * Record pairing a schema number with a string-to-string override map.
 */
using System.Text.Json;
namespace DalraTra.Core;

public sealed record KeymapFile(int Schema, Dictionary<string, string> Overrides);

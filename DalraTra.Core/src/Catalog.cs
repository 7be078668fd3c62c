/*
 * Positional records for an asset catalog: a manifest holds a version number and its assets, each
 * asset lists files with a size and SHA-256 string, and an installed asset pairs an entry with
 * paths.
 */
using System.Text.Json.Serialization;

namespace DalraTra.Core;

public sealed record CatalogFile(string Name, string Url, long Size, string Sha256, string? Style = null, int? Weight = null);
public sealed record CatalogAsset(string Id, string Name, string Version, string Category, string Description, string License, string LicenseUrl, CatalogFile[] Files, string? Family = null, double? Duration = null, string? Format = null, string? PreviewText = null, string[]? Tags = null, CatalogFile? Preview = null, string? MinimumVersion = null);
public sealed record AssetManifest(int Version, CatalogAsset[] Assets);
public sealed record InstalledAsset(CatalogAsset Asset, string[] Paths);

using System.Globalization;

namespace DalraTra.Core;

/// <summary>Parameters for a kinetic-text effect.</summary>
public sealed record KineticSettings(
    KineticMode Mode = KineticMode.Assemble, int Seed = 17, int Columns = 2, int Rows = 3,
    double BuildStart = 3, double BuildDuration = 4, double Travel = 1, double Speed = 0.15,
    double Acceleration = 0.45, int Count = 96, double FirstPass = 4, double PassInterval = 6,
    double Depth = 1, double Glow = .85, bool VariedFlight = false, double SpeedSpread = .7,
    bool LateFragment = false, bool Trails = true)
{
    /// <summary>Fragment text and the energy orbit both move by these settings.</summary>
    public static bool IsKinetic(GraphicSettings? g) => g?.Kind is GraphicKind.KineticText or GraphicKind.EnergyOrbit;

    public static void Validate(KineticSettings? s)
    {
        // Null means the effect has no kinetic settings, so there is nothing to check.
        if (s is null) return;
        // Returns true when the value is outside [min, max] or is NaN or infinite, so any true result
        // marks the settings invalid.
        static bool OutOfRange(double value, double min, double max) => !double.IsFinite(value) || value < min || value > max;
        bool bad = !Enum.IsDefined(s.Mode) || s.Seed is < 0 or > 1_000_000 || s.Columns is < 1 or > 8 || s.Rows is < 1 or > 8
            || OutOfRange(s.BuildStart, 0, 600) || OutOfRange(s.BuildDuration, .1, 600) || OutOfRange(s.Travel, .1, 4) || OutOfRange(s.Speed, 0, 4)
            || OutOfRange(s.Acceleration, 0, 4) || s.Count is < 16 or > 192 || OutOfRange(s.FirstPass, 2, 600) || OutOfRange(s.PassInterval, 1, 60)
            || OutOfRange(s.Depth, .5, 2.5) || OutOfRange(s.Glow, 0, 2) || OutOfRange(s.SpeedSpread, 0, 1);
        if (bad) throw new InvalidDataException("Ungültige Fragment-/Orbitbewegung / Invalid fragment/orbit motion.");
    }
    /// <summary>
    /// Any of these features needs project format 12 or later.
    /// </summary>
    public static bool RequiresVersion12(GraphicSettings? g) => g?.Kinetic is { } k && (k.Mode == KineticMode.PixelStream3D || k.Columns > 2 || k.Rows > 4);
    public static bool RequiresVersion13(GraphicSettings? g) => g?.Kinetic is { } k && k.Mode == KineticMode.PixelStream3D && (k.VariedFlight || k.LateFragment);
    public static bool RequiresVersion14(GraphicSettings? g) => g?.Kinetic is { } k && k.Mode == KineticMode.PixelStream3D && !k.Trails;
    public static void ValidateText(GraphicSettings? g, string text)
    {
        if (g?.Kind != GraphicKind.KineticText) return;
        // Counts text elements, so a combining sequence or an emoji counts as one character. Null
        // text counts as zero.
        var n = new StringInfo(text ?? "").LengthInTextElements;
        if (n > 60) throw new InvalidDataException("Fragment-Schrift: maximal 60 Zeichen / maximum 60 characters.");
        var k = g.Kinetic ?? new KineticSettings();
        // FlyAndAssemble draws each fragment twice, so it halves the text and grid size allowed.
        int passes = k.Mode == KineticMode.FlyAndAssemble ? 2 : 1; // flight + assembly
        // Multiplies in long so the product cannot overflow. Example: 60 characters in an 8 by 8
        // grid with two passes gives 7680 fragments, which is over the 960 limit. With the default
        // 2 by 3 grid, 60 characters give 360.
        if ((long)n * k.Columns * k.Rows * passes > 960) throw new InvalidDataException("Zu viele Fragmente: weniger Zeichen, Spalten oder Zeilen wählen / Too many fragments: reduce text or grid size.");
    }

    /// <summary>Deterministic [0,1) hash for per-fragment variation.</summary>
    public static double Noise(int index, int seed)
    {
        int x = index + seed * 7919 + 1;
        // The unsigned shift pulls in zeros, so a negative x does not spread its sign bit through
        // the mix.
        x = (x ^ (x >>> 16)) * 0x7feb352d;
        x = (x ^ (x >>> 15)) * unchecked((int)0x846ca68b);
        // Keeps the low 24 bits and divides by 2^24. The largest result is 16777215 / 16777216, so
        // the value stays below 1.
        return ((x ^ (x >>> 16)) & 0xffffff) / 16_777_216.0;
    }
}

/// <summary>A sound selected from the library, fixed to its exact published bytes.</summary>
public sealed record LibrarySoundReference(CatalogAsset Asset, string FileName)
{
    /// <summary>Self-contained, portable path: nothing machine-local.</summary>
    public string PortablePath => $"catalog://sounds/{Asset.Id}/{Asset.Version}/{FileName}";
    public static bool IsPortable(MediaAsset source)
        => source.LibrarySound is { } r && source.FilePath == r.PortablePath;
    /// <summary>Fail closed: the portable path must be the canonical one, and the cached file
    /// must still match the referenced bytes.</summary>
    public static void Validate(MediaAsset source)
    {
        if (source.LibrarySound is not { } reference) return;
        // Checks the asset entry itself before any of its file records are used.
        AssetCatalog.Validate(new AssetManifest(1, [reference.Asset]), CatalogKind.Sounds);
        // Verify the exact file the reference names, not merely any single-file catalogue.
        var file = reference.Asset.Files.SingleOrDefault(f => f.Name == reference.FileName);
        // A relative path is accepted only when it equals the canonical catalog path.
        if (source.Kind != MediaKind.Audio || file is null
            || source.FileSize != file.Size
            || !string.Equals(source.ContentHash, file.Sha256, StringComparison.OrdinalIgnoreCase)
            || (!Path.IsPathFullyQualified(source.FilePath) && !IsPortable(source)))
            throw new InvalidDataException("Invalid library sound reference.");
    }
}

/*
 * Describes a text animation's kind, granularity, strength and color, checks it, and splits a
 * clip's text into timed spans at the chosen granularity. Whether a level can be used depends on
 * the clip's cue: line always works, while word and character need LyricsTiming to report matching
 * or ready timing. Records for gradient stops, per-letter colors and shader fills follow.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Collections.Concurrent;
using System.Transactions;
using System.Numerics;
using System.Security.Cryptography;
using System.Threading.Channels;
using System.IO.Compression;
using System.Runtime.CompilerServices;

namespace DalraTra.Core;

public sealed record TextAnimation(
        TextAnimationKind Kind = TextAnimationKind.None,
        TextAnimationLevel Level = TextAnimationLevel.Line,
        double Strength = .3,
        string Color = "#FFCF70")
    {
        public static void Validate(TextAnimation? value)
        {
            if (value == null) return;
            // Strength must be finite and within 0–1, and both enum values must be defined.
            if (!Enum.IsDefined(value.Kind) || !Enum.IsDefined(value.Level) ||
                !double.IsFinite(value.Strength) || value.Strength is < 0 or > 1)
                throw new InvalidDataException("Invalid text animation.");
            // The color is checked by passing it through LyricsTiming.Validate inside a
            // KaraokeStyle whose other colors are fixed.
            LyricsTiming.Validate(new KaraokeStyle(KaraokeMode.Fill, "#C8D2E3", value.Color,
                "#79DDFF"));
        }

        public static TextAnimation Read(TimelineClip clip) =>
            SubtitleAppearance.Read(clip, true).TimingAnimation;
        public static bool Ready(TimelineClip clip, TextAnimationLevel level) =>
            clip.Cue != null && (level switch {
                TextAnimationLevel.Line => true,
                TextAnimationLevel.Word => LyricsTiming.Matches(clip),
                TextAnimationLevel.Character => LyricsTiming.Ready(clip),
                _ => false,
            });
        public static bool Enabled(TimelineClip clip)
        {
            var animation = Read(clip);
            // Disabled when no animation is set, its kind is None, or its level lacks the timing
            // it needs.
            return animation != null && animation.Kind != TextAnimationKind.None &&
                Ready(clip, animation.Level);
        }
        public static IReadOnlyList<LyricsSpan> Parts(TimelineClip clip, TextAnimationLevel level)
        {
            if (!Ready(clip, level)) return [];
            // The line span covers the whole displayed text, overridden or not, over the cue's
            // time range.
            if (level == TextAnimationLevel.Line) return [new(0,
                (clip.TextOverride ?? clip.Cue!.Text).Length, clip.Cue!.Start, clip.Cue.End)];
            if (level == TextAnimationLevel.Character) return LyricsTiming.Parts(clip.Cue!);
            var offset = 0;
            // Word spans sit back to back by word text length, e.g. words "Hi" and "there" give
            // (0,2) and (2,5); the collection expression runs the lambda once per word, in order.
            return [.. clip.Cue!.DetailTiming!.Words.Select(word =>
            {
                var part = new LyricsSpan(offset, word.Text.Length, word.Start, word.End);
                offset += word.Text.Length;
                return part;
            })];
        }
    }

    public sealed record TextGradientStop(double Position, string Color);
    public sealed record TextLetterColor(int Index, string Color);
    public sealed record TextFill(
        TextFillMode Mode = TextFillMode.Solid,
        double Angle = 0,
        TextGradientStop[]? Stops = null,
        TextLetterColor[]? Letters = null,
        string? ShaderCode = null,
        string? ShaderName = null);

/*
 * Builds a TextBox for one bounded number. Each edit is parsed, checked to be finite and within
 * minimum to maximum, and passed to apply right away. Invalid text gets a salmon border and leaves
 * the last applied value unchanged. Enter, loss of focus or unloading calls Finish, which commits
 * pending text, rewrites the box in "0.###" format and calls finish.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TextBox = System.Windows.Controls.TextBox;

namespace DalraTra.App;

/// <summary>
/// A light numeric entry for live preview geometry. Valid values are applied while typing;
/// the text is normalised when editing ends.
/// </summary>
internal static class LiveNumberInput
{
    internal static TextBox Create(double value, double minimum, double maximum,
        Action<double> apply, Action finish, Func<double>? readValue = null)
    {
        var input = new TextBox
        {
            Text = value.ToString("0.###", CultureInfo.CurrentCulture)
        };
        // These locals are captured by the handlers below, so each TextBox keeps its own state.
        double last = value;
        bool formatting = false;
        bool pending = false;
        bool TryCommit()
        {
            // Current culture is tried first, then invariant. For example, "2.5" fails under a
            // German culture, because NumberStyles.Float allows no group separators, and then
            // parses invariantly as 2.5.
            if (!double.TryParse(
                    input.Text,
                    NumberStyles.Float,
                    CultureInfo.CurrentCulture,
                    out double parsed) &&
                !double.TryParse(
                    input.Text,
                    NumberStyles.Float,
                    CultureInfo.InvariantCulture,
                    out parsed))
                return false;
            if (!double.IsFinite(parsed) || parsed < minimum
                || parsed > maximum) return false;
            // An InvalidDataException from apply or readValue counts as rejected input; any other
            // exception propagates.
            try
            {
                // apply runs only when the value changes. last is read back through readValue, so
                // an adjustment made by the target becomes the new baseline.
                if (parsed != last)
                {
                    apply(parsed);
                    last = readValue?.Invoke() ?? parsed;
                }
                input.ClearValue(Control.BorderBrushProperty); return true;
            }
            catch (InvalidDataException) { return false; }
        }
        void Finish()
        {
            if (pending)
                TryCommit();
            pending = false;
            // Setting formatting stops the TextChanged handler from treating this rewrite as user
            // input.
            formatting = true;
            try
            {
                input.Text = (readValue?.Invoke() ?? last)
                    .ToString("0.###", CultureInfo.CurrentCulture);
                input.ClearValue(Control.BorderBrushProperty);
            }
            finally
            {
                formatting = false;
                // finish runs even if formatting throws. Finish can run more than once, for
                // example on focus loss and then on unload, and each run calls finish.
                finish();
            }
        }
        input.TextChanged += (_, _) =>
        {
            if (formatting) return;
            pending = true;
            if (!TryCommit()) input.BorderBrush = System.Windows.Media.Brushes.Salmon;
        };
        input.LostKeyboardFocus += (_, _) => Finish();
        input.Unloaded += (_, _) => Finish();
        input.KeyDown += (_, e) =>
        {
            if (e.Key != Key.Enter) return;
            Finish();
            // Marking Enter as handled keeps the key from reaching other handlers.
            e.Handled = true;
        };
        return input;
    }
}

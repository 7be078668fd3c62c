/*
 * Immutable record of one panel's layout; omitted arguments give a visible, non-floating,
 * uncollapsed panel at 100,100 sized 700 by 600.
 */
namespace DalraTra.Core;

public sealed record PanelPreferences(
    string Key,
    bool Visible = true,
    bool Floating = false,
    bool Collapsed = false,
    double X = 100,
    double Y = 100,
    double Width = 700,
    double Height = 600);

/*
 * Lists six karaoke modes; None is zero and therefore the default.
 */
namespace DalraTra.Core;

public enum KaraokeMode { None, Under, Through, Fill, Background, FillUnder }

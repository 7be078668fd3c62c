/*
 * Lists four aspect ratio choices; Auto is zero and the default.
 */
namespace DalraTra.Core;

public enum VideoAspectRatio { Auto, Landscape, Portrait, SpotifyCanvas }

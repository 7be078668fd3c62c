/*
 * Lists eight media kinds; Video is zero and the default for unset values.
 */
namespace DalraTra.Core;

public enum MediaKind { Video, Audio, Image, Text, Title, Font, Effect, Graphic }

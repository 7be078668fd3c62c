/*
 * Declares three audio character values; Natural is zero, so an unset field holds it.
 */
namespace DalraTra.Core;

public enum AudioCharacter
{
    Natural,
    Telephone,
    Radio
}

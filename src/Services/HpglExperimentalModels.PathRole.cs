/*
 * Lists the roles an HPGL path can take in the experimental models.
 */
namespace PriveVia.Services;

public enum HpglExperimentalPathRole
{
    Outer,
    Inner,
    Scribe,
    Unknown
}

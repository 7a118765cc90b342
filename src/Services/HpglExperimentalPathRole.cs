/*
 * Labels the role an imported path plays, from contour to ignored.
 */
namespace PriveVia.Services;

public enum HpglExperimentalPathRole
{
    Unknown,
    Contour,
    InternalLine,
    Hole,
    Notch,
    Label,
    Ignore
}

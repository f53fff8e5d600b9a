/*
 * Holds a design direction: notes, the source type, three colors as free-form strings, and
 * typography, radius and density styles.
 */
using Contracts.Domain.Enums;

namespace Contracts.Domain.Logic.Versioning;

public class DesignBrief
{
    public string DirectionNotes { get; set; } = string.Empty;
    public DesignBriefSourcePathType SourcePathType { get; set; }
    /// <summary>
    /// The color strings start empty and are not checked for any format here.
    /// </summary>
    public string PrimaryColor { get; set; } = string.Empty;
    public string SecondaryColor { get; set; } = string.Empty;
    public string AccentColor { get; set; } = string.Empty;
    public DesignBriefTypographyStyleType TypographyStyleType { get; set; }
    public DesignBriefRadiusStyleType RadiusStyleType { get; set; }
    public DesignBriefDensityStyleType DensityStyleType { get; set; }
}

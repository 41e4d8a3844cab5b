namespace ResourceRadar;

internal enum InspectorAppearanceColorSlot
{
    TitleBackground,
    TitleFont,
    Low,
    Moderate,
    High,
    Critical,
    LineAreaPrimary,
    LineAreaSecondary,
}

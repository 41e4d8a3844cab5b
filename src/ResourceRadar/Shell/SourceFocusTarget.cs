namespace ResourceRadar;

internal enum SourceFocusTarget
{
    None,
    Gpu,
    Disk,
    Network,
}

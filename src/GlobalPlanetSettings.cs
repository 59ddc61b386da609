/// <summary>
/// Holds static, globally settable radii, grid spacings and a maximum planet count with defaults;
/// nothing here keeps these values consistent with each other.
/// </summary>
public static class GlobalPlanetSettings
{
    public static float SpawnRadius { get; set; } = 10000;
    public static float DespawnRadius { get; set; } = 15000;
    public static float InitRadius { get; set; } = 2000;
    public static float DeinitRadius { get; set; } = 2500;
    public static int MaxInitPlanets { get; set; } = 50;
    public static float GridSpacing { get; set; } = 800;
    public static float VerticalSpacing { get; set; } = 800;
}

// Stand-in for LabFusion's scene manager (not rebuilt): the barcode of the level the game side loaded.
namespace LabFusion.Scene;

public static class FusionSceneManager
{
    public static string? Barcode { get; set; }
}

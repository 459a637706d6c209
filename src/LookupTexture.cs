using UnityEngine;

/// <summary>
/// Settings shared by the moods' 3D lookup textures.
/// </summary>
public static class LookupTexture
{
    /// <summary>
    /// Texels along each side of a LUT; MoodMachine.lutResolution sets it.
    /// </summary>
    public static int resolution = 16;

    /// <summary>
    /// Sets the scale and offset that map a colour in 0..1 onto the centres of the first and last
    /// texels of a LUT of this resolution: 16 gives a scale of 15/16 and an offset of 1/32.
    /// </summary>
    public static void SetShaderProperties(Material material)
    {
        material.SetFloat("_LUTScale", (resolution - 1f) / resolution);
        material.SetFloat("_LUTOffset", 0.5f / resolution);
    }
}

// Stand-in for Unity's rendering (not rebuilt): nothing is drawn and textures keep no pixels;
// shaders, materials and line renderers keep what they are given so the game side can read it back.
namespace UnityEngine;

public class Shader : Object
{
    /// <summary>
    /// Always gives a new shader with the name asked for, where Unity returns null for a shader it
    /// cannot find.
    /// </summary>
    public static Shader Find(string name) => new() { name = name };
}

public enum TextureFormat { RGBA32 }
public enum TextureWrapMode { Clamp }
public enum FilterMode { Bilinear }
public enum LineAlignment { View }

public class Texture : Object
{
    public TextureWrapMode wrapMode { get; set; }
    public FilterMode filterMode { get; set; }
}

public class Texture2D : Texture
{
    public Texture2D(int width, int height, TextureFormat format, bool mipChain, bool linear) { }
    public void SetPixels(Color[] colors) { }
    public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
}

public class Material(Shader shader) : Object
{
    public Shader shader { get; } = shader;
    public Texture? mainTexture { get; set; }
}

public class MaterialPropertyBlock
{
    internal readonly Dictionary<string, Color> colors = [];
    public void SetColor(string name, Color value) => colors[name] = value;
}

public class LineRenderer : Component
{
    private Vector3[] positions = [];
    public Material? sharedMaterial { get; set; }
    public bool useWorldSpace { get; set; }
    public LineAlignment alignment { get; set; }
    public Rendering.ShadowCastingMode shadowCastingMode { get; set; }
    public bool receiveShadows { get; set; }
    public int numCapVertices { get; set; }
    public float startWidth { get; set; }
    public float endWidth { get; set; }
    public Color startColor { get; set; }
    public Color endColor { get; set; }
    public Dictionary<string, Color> properties { get; private set; } = [];
    public int positionCount
    {
        get => positions.Length;
        set => Array.Resize(ref positions, value);
    }
    public void SetPosition(int index, Vector3 position) => positions[index] = position;
    public Vector3 GetPosition(int index) => positions[index];
    public void SetPropertyBlock(MaterialPropertyBlock block) => properties = new(block.colors);
}

namespace Velleza
{
    /// <summary>
    /// Texture decoded from downloaded image bytes (Image's remote pictures), through
    /// Texture.load.
    /// </summary>
    public class BytesTexture : Texture
    {
    }
}

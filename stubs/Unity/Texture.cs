// Stand-in for Unity's textures and image decoding.
using System;
using StbImageSharp;

namespace UnityEngine;

public enum TextureFormat
{
    RGBA32 = 4
}

public enum TextureWrapMode
{
    Repeat
}

public class Texture : Object
{
    public int width { get; protected set; }

    public int height { get; protected set; }

    public TextureWrapMode wrapMode;
}

public class Texture2D : Texture
{
    // RGBA32, bottom row first, as the engine stores it.
    internal byte[] pixels;

    /// <summary>
    /// Format and mip chain are ignored here; Unity honours both.
    /// </summary>
    public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
    {
        SetPixels(width, height, new byte[width * height * 4]);
    }

    internal void SetPixels(int width, int height, byte[] rgba)
    {
        (this.width, this.height, pixels) = (width, height, rgba);
    }

    public Color GetPixel(int x, int y)
    {
        // Out-of-range coordinates read a wrong pixel or throw here; Unity clamps or repeats them
        // according to the wrap mode.
        int i = (y * width + x) * 4;
        return new Color(pixels[i] / 255f, pixels[i + 1] / 255f, pixels[i + 2] / 255f, pixels[i + 3] / 255f);
    }
}

public static class ImageConversion
{
    public static bool LoadImage(Texture2D tex, byte[] data)
    {
        if (tex == null || data == null || !(IsPng(data) || IsJpeg(data))) return false;
        ImageResult image;
        try
        {
            image = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha);
        }
        catch (Exception)
        {
            return false;
        }
        // The decoder gives the top row first; the texture keeps the bottom row first.
        int stride = image.Width * 4;
        var flipped = new byte[stride * image.Height];
        for (int row = 0; row < image.Height; row++)
        {
            Array.Copy(image.Data, row * stride, flipped, (image.Height - 1 - row) * stride, stride);
        }
        tex.SetPixels(image.Width, image.Height, flipped);
        return true;
    }

    private static bool IsPng(byte[] d) => d.Length > 8 && d[0] == 0x89 && d[1] == 'P' && d[2] == 'N' && d[3] == 'G';

    private static bool IsJpeg(byte[] d) => d.Length > 3 && d[0] == 0xFF && d[1] == 0xD8 && d[2] == 0xFF;
}

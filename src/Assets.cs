/*
 * Loads the stamp image and builds the stamp pattern textures from resources embedded in the
 * plugin assembly, with destruction handled here too. Load decodes a PNG into StampTexture and
 * wraps it in StampSprite, so it must run before either field is used. Pattern reads a raw 256×256
 * one-byte-per-pixel alpha resource, keeps the bytes for CPU sampling and uploads a white texture
 * carrying that alpha. Pattern results are cached by id, up to 24 entries, with the oldest-loaded
 * evicted first. Dispose destroys the sprite, the stamp texture and every cached texture, then
 * empties the cache.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace MarkYourGear;

internal static class Assets
{
  /// <summary>
  /// Holds built patterns keyed by id, and always contains exactly the ids queued in order.
  /// </summary>
  private static readonly Dictionary<string, PatternAsset> cache = new();

  /// <summary>
  /// Records ids in load order; cache hits are not requeued, so eviction removes the oldest-loaded
  /// entry rather than the least recently used one.
  /// </summary>
  private static readonly Queue<string> order = new();

  internal static Texture2D StampTexture;

  internal static Sprite StampSprite;

  internal static void Load()
  {
    StampTexture = Load("stamp");
    // Covers the whole texture with a centred pivot at 100 pixels per unit.
    StampSprite = Sprite.Create(StampTexture, new Rect(0f, 0f, StampTexture.width, StampTexture.height), new Vector2(0.5f, 0.5f), 100f);
  }

  private static Texture2D Load(string name)
  {
    using var stream = typeof(Plugin).Assembly.GetManifestResourceStream("MarkYourGear." + name + ".png");
    if (stream == null) throw new Exception("Missing stamp asset: " + name);
    using var memoryStream = new MemoryStream();
    stream.CopyTo(memoryStream);
    // The 2×2 size is only a starting size, because LoadImage resizes the texture to the decoded
    // PNG.
    var texture2D = new Texture2D(2, 2, TextureFormat.RGBA32, false);
    if (!ImageConversion.LoadImage(texture2D, memoryStream.ToArray(), false)) throw new Exception("Cannot load " + name);
    texture2D.name = "MYG_" + name;
    texture2D.wrapMode = TextureWrapMode.Clamp;
    texture2D.filterMode = FilterMode.Bilinear;
    return texture2D;
  }

  internal static PatternAsset Pattern(string id)
  {
    if (cache.TryGetValue(id, out var value)) return value;
    var patternInfo = PatternCatalog.Find(id) ?? throw new Exception("Unknown stamp");
    // One byte per pixel for 256×256, and the resource length must match exactly or loading fails.
    var array = new byte[65536];
    using (var manifestResourceStream = typeof(Plugin).Assembly.GetManifestResourceStream("MarkYourGear." + patternInfo.Resource + ".alpha"))
    {
      if (manifestResourceStream == null || manifestResourceStream.Length != array.Length) throw new Exception("Missing compact stamp: " + id);
      // Stream.Read may return fewer bytes than asked for, so this loops until the buffer is full;
      // a zero read means the stream ended early.
      for (var i = 0; i < array.Length;)
      {
        var num = manifestResourceStream.Read(array, i, array.Length - i);
        if (num == 0) throw new EndOfStreamException();
        i += num;
      }
    }

    var pixels = new Color32[array.Length];
    for (var j = 0; j < array.Length; j++) pixels[j] = new Color32(255, 255, 255, array[j]);
    var texture2D = new Texture2D(256, 256, TextureFormat.RGBA32, false);
    texture2D.name = "MYG_" + id;
    texture2D.wrapMode = TextureWrapMode.Clamp;
    texture2D.filterMode = FilterMode.Bilinear;
    texture2D.SetPixels32(pixels);
    // Uploads without mipmaps and marks the texture non-readable, so later CPU-side sampling must
    // use the Alpha array.
    texture2D.Apply(false, true);
    value = new PatternAsset
    {
      Texture = texture2D,
      Alpha = array,
      Width = 256,
      Height = 256
    };
    // Evicts before adding, so with 24 entries cached the oldest is destroyed and the count
    // returns to 24 after the add.
    while (cache.Count >= 24)
    {
      var key = order.Dequeue();
      UnityEngine.Object.Destroy(cache[key].Texture);
      cache.Remove(key);
    }

    cache.Add(id, value);
    order.Enqueue(id);
    return value;
  }

  internal static void Dispose()
  {
    if (StampSprite) UnityEngine.Object.Destroy(StampSprite);
    if (StampTexture) UnityEngine.Object.Destroy(StampTexture);
    foreach (var patternAsset in cache.Values)
      if (patternAsset.Texture)
        UnityEngine.Object.Destroy(patternAsset.Texture);
    cache.Clear();
    order.Clear();
  }

  internal sealed class PatternAsset
  {
    internal Texture2D Texture;

    internal byte[] Alpha;

    internal int Width;

    internal int Height;
  }
}

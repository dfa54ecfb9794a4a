/*
 * Turns a stamp pattern into sparse per-index coverage, and picks the sizes that stamp sampling
 * works at. Each ProjectionSample places a slot of some target array at a pattern UV.
 * StampCoverage.Build samples the pattern there bilinearly, keeps the strongest value per slot,
 * and returns only the nonzero slots in ascending order, with Alpha parallel to Indices.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MarkYourGear;

internal struct ProjectionSample
{
  internal int Index;

  internal float U;

  internal float V;

  internal ProjectionSample(int index, float u, float v)
  {
    Index = index;
    U = u;
    V = v;
  }
}

internal sealed class StampCoverage
{
  internal int[] Indices;

  internal byte[] Alpha;

  /// <summary>
  /// Every sample Index must be below length; when several samples hit one slot, the highest alpha
  /// wins.
  /// </summary>
  internal static StampCoverage Build(List<ProjectionSample> samples, int length, byte[] pattern, int width, int height)
  {
    var array = new byte[length];
    foreach (var sample in samples)
    {
      var b = StampSampling.Bilinear(pattern, width, height, sample.U, sample.V);
      if (b > array[sample.Index]) array[sample.Index] = b;
    }

    var list = new List<int>();
    var list2 = new List<byte>();
    for (var i = 0; i < array.Length; i++)
      if (array[i] != 0)
      {
        list.Add(i);
        list2.Add(array[i]);
      }

    return new StampCoverage
    {
      Indices = list.ToArray(),
      Alpha = list2.ToArray()
    };
  }
}

internal static class StampSampling
{
  internal static void Dimensions(bool chest, int sourceWidth, int sourceHeight, out int width, out int height)
  {
    if (!chest)
    {
      width = Math.Min(1024, sourceWidth);
      height = Math.Min(1024, sourceHeight);
      return;
    }

    // For chest, the longer side is scaled to 2048 with aspect kept, so 1024×512 gives factor 2
    // and a 2048×1024 result; other slots only clamp each side to 1024.
    var num = 2048f / Math.Max(sourceWidth, sourceHeight);
    width = Math.Max(1, (int)Math.Round(sourceWidth * num));
    height = Math.Max(1, (int)Math.Round(sourceHeight * num));
  }

  internal static byte Bilinear(byte[] alpha, int width, int height, float u, float v)
  {
    // Coordinates are clamped to the pattern's edges; with width 256 and u 0.5, x is 127.5, so
    // columns 127 and 128 are blended equally.
    var num = Math.Max(0f, Math.Min(width - 1, u * (width - 1)));
    var num2 = Math.Max(0f, Math.Min(height - 1, v * (height - 1)));
    var num3 = (int)num;
    var num4 = (int)num2;
    var num5 = Math.Min(num3 + 1, width - 1);
    var num6 = Math.Min(num4 + 1, height - 1);
    var num7 = num - num3;
    var num8 = num2 - num4;
    var num9 = alpha[num4 * width + num3] * (1f - num7) + alpha[num4 * width + num5] * num7;
    var num10 = alpha[num6 * width + num3] * (1f - num7) + alpha[num6 * width + num5] * num7;
    return (byte)Math.Round(num9 * (1f - num8) + num10 * num8);
  }
}

using System;
using System.Reflection;
using UnityEngine;

namespace MarkYourGear;

/// <summary>
/// Finds and calls the dye add-on's preview method: static, first parameter the preview root, each
/// other parameter the colour (int) or the dyed parts (string).
/// </summary>
internal static class DyePreviewCall
{
  internal static MethodInfo Resolve(Type visuals, Type target)
  {
    if (visuals == null) return null;
    foreach (var method in visuals.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
    {
      var parameters = method.GetParameters();
      if (parameters.Length == 0 || parameters[0].ParameterType != target) continue;
      var fits = true;
      for (var i = 1; i < parameters.Length; i++)
        if (parameters[i].ParameterType != typeof(int) && parameters[i].ParameterType != typeof(string)) fits = false;
      if (fits) return method;
    }

    return null;
  }

  internal static void Invoke(MethodInfo method, GameObject root, int color, string parts)
  {
    var parameters = method.GetParameters();
    var arguments = new object[parameters.Length];
    arguments[0] = root;
    for (var i = 1; i < parameters.Length; i++) arguments[i] = parameters[i].ParameterType == typeof(int) ? color : parts;
    method.Invoke(null, arguments);
  }
}

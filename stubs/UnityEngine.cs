/*
 * Stand-in for the game's UnityEngine: the value types and maths helpers that the mod and the
 * stand-in game call. Nothing is rendered, so Rect and Color carry nothing.
 */
using System;

namespace UnityEngine;

public struct Rect
{
}

public struct Color
{
}

public static class Mathf
{
    public static int Min(int a, int b) => Math.Min(a, b);

    public static float Min(float a, float b) => Math.Min(a, b);

    public static float Clamp(float value, float min, float max) => Math.Max(min, Math.Min(max, value));
}

/*
 * Defines an immutable value type that bundles a resource id, a count, an icon path and a color
 * string.
 */
using Sandbox;
using Sandbox.Engine;
using Sandbox.Filesystem;
using Sandbox.UI;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Package.Bravarel.TheFirstSpark;

/// <summary>
/// Two views compare equal when all four values match.
/// </summary>
public readonly record struct EncyclopediaIngredientView(
    string ResourceId,
    int Count,
    string IconPath,
    string ColorRgba );

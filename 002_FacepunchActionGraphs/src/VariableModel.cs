using System.Text.Json.Nodes;

namespace Facepunch.ActionGraphs;

/// <summary>
/// Serialized model for an <see cref="Shared.Variable"/>.
/// </summary>
/// <param name="Type">Serialized type identifier.</param>
/// <param name="Default">Serialized default value.</param>
/// <param name="UserData">Custom user data to store alongside this variable.</param>
/// <remarks>
/// This should be used internally with a proper <see cref="SerializationContext"/>.
/// </remarks>
internal record VariableModel(
    string Name,
    JsonNode Type,
    JsonNode? Default = null,
    JsonObject? UserData = null
);

using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Facepunch.ActionGraphs;

/// <summary>
/// Serialized data model for an <see cref="ActionGraph"/>.
/// </summary>
/// <param name="Version">To track the structure of the source .actiongraph file.</param>
/// <param name="Guid">To uniquely identify this serialized graph, or reference its source.</param>
/// <param name="ChangeId">To track updates and forks of the source .actiongraph file.</param>
/// <param name="UserData">Optional strongly typed metadata.</param>
/// <param name="Parameters">Inputs and Outputs.</param>
/// <param name="Variables">To facilitate interaction between input, output, nodes, and links.</param>
/// <param name="Nodes">The nodes of the graph.</param>
/// <param name="Links">The links between nodes.</param>
/// <param name="RefGuid">To replace this graph's contents with the referenced graph, maintaining this <see cref="Guid"/> as an alias.</param>
/// <param name="Defaults">Serialized defaults for inputs, properties, and the target output using <see cref="Node.Property.GraphInputName"/>.</param>
internal record ActionGraphModel(
    [property: JsonPropertyName("__version")] int Version,
    [property: JsonPropertyName("__guid")] Guid? Guid = null,
    [property: JsonPropertyName("__ref")] Guid? RefGuid = null,
    [property: JsonPropertyName("__changeId")] int? ChangeId = null,
    JsonObject? UserData = null,
    ActionGraphParametersModel? Parameters = null,
    IReadOnlyCollection<VariableModel>? Variables = null,
    IReadOnlyCollection<NodeModel>? Nodes = null,
    IReadOnlyCollection<LinkModel>? Links = null,
    IReadOnlyDictionary<string, JsonNode>? Defaults = null )
{
    /// <summary>
    /// Returns a copy whose Defaults hold the given values as JSON, and strips exposed property
    /// values from node models and constant links so they are stored only in Defaults.
    /// </summary>
    internal ActionGraphModel WithDefaults( IReadOnlyDictionary<string, object>? defaults, ActionGraph graph, JsonSerializerOptions options )
    {
        //
        // INPUTS
        //

        IEnumerable<KeyValuePair<string, object?>>? optimizedDefaults = defaults?.AsEnumerable();
        var targetName = graph.TargetOutput?.Name;
        // With an implied target, the target output's default is not saved. On load,
        // DeserializeDefaults supplies it from ImpliedTarget.Default when that is set.
        if ( targetName is not null && ActionGraph.SerializationOptions.ImpliedTarget is not null )
            optimizedDefaults = optimizedDefaults?.Where( x => x.Key != targetName );

        // Keys that match no graph input are dropped. A null value is kept as a null entry.
        var inputDefaults = optimizedDefaults?
            .Where( x => graph.Inputs.ContainsKey( x.Key ) )
            .ToDictionary<KeyValuePair<string, object?>, string, JsonNode?>(
                x => x.Key,
                x => x.Value?.SerializeExpected( graph.Inputs[x.Key].Type, options ) );

        //
        // NODES
        //

        Dictionary<int, NodeModel>? modifiedNodes = null;
        List<LinkModel>? modifiedLinks = null;
        var modifiedProperties = false;
        var deletedConstant = false;

        // Every exposed property gets an entry, falling back to its own Value when the defaults
        // have none. These entries can overwrite input defaults with the same name.
        foreach ( var property in graph.ExposedProperties )
        {
            var propertyValue = defaults is not null && defaults.TryGetValue( property.GraphInputName, out var value )
                ? value
                : property.Value;

            // Generated values might need to be optimized out.
            (inputDefaults ??= new())[property.GraphInputName] = propertyValue?.SerializeExpected( property.DeserializationSafeType, options );

            // Constant links are straightforward.
            if ( property.IsConstantLinkSource )
            {
                if ( Links is null )
                    continue;

                // The copy replaces Links only if a constant value is actually cleared.
                modifiedLinks ??= Links.ToList();

                var linkModelIndex = modifiedLinks.FindIndex( x => x is ConstantLinkModel { Id: { } id } && id == property.Node.Id );
                if ( linkModelIndex == -1 )
                    continue;

                // The value now lives in Defaults under GraphInputName, so the link keeps no copy.
                modifiedLinks[linkModelIndex] = ((ConstantLinkModel)modifiedLinks[linkModelIndex]) with { Value = null };
                deletedConstant = true;
            }

            // Nodes store their properties and values in a node model.
            else
            {
                if ( Nodes is null )
                    continue;

                modifiedNodes ??= Nodes.ToDictionary( x => x.Id );

                if ( !modifiedNodes.TryGetValue( property.Node.Id, out var nodeModel ) )
                    continue;

                // Skips nodes with no properties or without this property. Remove changes the node
                // model's own collection.
                if ( !(nodeModel.Properties?.Remove( property.Name ) ?? false) )
                    continue;

                modifiedProperties = true;

                // An emptied property collection is stored as null.
                if ( nodeModel.Properties.Count == 0 )
                    modifiedNodes[property.Node.Id] = nodeModel with { Properties = null };
            }
        }

        // An empty dictionary is stored as null.
        if ( inputDefaults?.Count == 0 )
            inputDefaults = null;

        // The model comes back unchanged when there are no defaults to write and none are stored. A
        // rebuilt node list is sorted by Id.
        return inputDefaults is null && Defaults is null
            ? this
            : this with
            {
                Nodes = !modifiedProperties ? Nodes : modifiedNodes!.Values.OrderBy( x => x.Id ).ToArray(),
                Links = !deletedConstant ? Links : modifiedLinks,
                Defaults = inputDefaults
            };
    }

    /// <summary>
    /// Invoked after deserializing inside <see cref="ActionGraph.Load(ActionGraphModel,SerializationOptions)"/>.
    /// We do this to have access to the graph definition, since it has type information.
    /// </summary>
    internal IReadOnlyDictionary<string, object?>? DeserializeDefaults( ActionGraph graph, JsonSerializerOptions options )
    {
        //
        // EXPECTED TYPES
        //

        var expectedTypes = new Dictionary<string, Type>();

        foreach ( var input in graph.Inputs.Values )
            expectedTypes.Add( input.Name, input.Type );

        // Add throws if an exposed property's GraphInputName repeats an input name. Values are read
        // as the type WithDefaults wrote them with.
        foreach ( var property in graph.ExposedProperties )
            expectedTypes.Add( property.GraphInputName, property.DeserializationSafeType ?? typeof( object ) );

        //
        // DEFAULTS
        //

        var defaults = Defaults
            ?.Where( x => expectedTypes.ContainsKey( x.Key ) )
            .ToDictionary<KeyValuePair<string, JsonNode?>, string, object?>(
                x => x.Key,
                x => x.Value?.DeserializeExpected( expectedTypes[x.Key], options ) );

        var targetName = graph.TargetOutput?.Name;
        // The implied target default is added on every load and overrides any stored value for the
        // target.
        if ( targetName is not null && ActionGraph.SerializationOptions.ImpliedTarget?.Default is { } targetDefault )
        {
            defaults ??= new();
            defaults[targetName] = targetDefault;
        }

        return defaults;
    }

    /// <summary>
    /// Maps <see cref="RefGuid"/> through <see cref="SerializationOptions.GuidMap"/> if it has an entry there,
    /// otherwise maps <see cref="Guid"/> the same way. Returns this model unchanged if neither is mapped.
    /// </summary>
    public ActionGraphModel ResolveAlias( SerializationOptions options )
    {
        // RefGuid takes precedence. Guid is remapped only when RefGuid is absent or unmapped.
        if ( options.GuidMap is not { } guidMap )
            return this;

        // If we have the refid, use it.
        if ( RefGuid is { } refId && guidMap.TryGetValue( refId, out var newId ) )
            return this with { RefGuid = newId };

        // If we have our own id, and the new guid for it, use it.
        if ( Guid is { } myId && guidMap.TryGetValue( myId, out var newMyId ) )
            return this with { Guid = newMyId };

        // Fall back to our own id.
        return this;
    }
}

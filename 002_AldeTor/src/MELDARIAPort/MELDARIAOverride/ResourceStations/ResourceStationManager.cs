/*
 * Pairs a resource station definition type with a singleton manager that hands the shared
 * expedition definition base the name ResourceStations.
 */
using AldeTor.MELDARIAPort.Compatibility;

namespace AldeTor.MELDARIAPort.MELDARIAOverride.ResourceStations;

public class ResourceStationDefinition
{
    public SupplyUplimit SupplyUplimit { get; set; } = new();
    public SupplyEfficiency SupplyEfficiency { get; set; } = new();
}

/// <summary>
/// Loads the resource station definitions per layout; nothing reads them further.
/// </summary>
internal sealed class ResourceStationManager : MELDARIAExpeditionDefinitionManager<ResourceStationDefinition>
{
    public static ResourceStationManager Current { get; } = new();

    protected override string DEFINITION_NAME => "ResourceStations";

    /// <summary>
    /// The private constructor makes Current the only instance, and the base receives the same name
    /// that DEFINITION_NAME returns.
    /// </summary>
    private ResourceStationManager() : base("ResourceStations")
    {
    }
}

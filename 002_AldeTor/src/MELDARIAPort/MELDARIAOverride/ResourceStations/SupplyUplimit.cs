/*
 * Two settings holders of float values for tool, medi, standard ammo and special ammo, given only
 * defaults here; both leave Tool at the float default of zero.
 */
namespace AldeTor.MELDARIAPort.MELDARIAOverride.ResourceStations;

public class SupplyUplimit
{
    public float Tool { get; set; } = default;
    public float Medi { get; set; } = 0.6f;
    public float AmmoStandard { get; set; } = 1.0f;
    public float AmmoSpecial { get; set; } = 1.0f;
}
public class SupplyEfficiency
{
    public float Tool { get; set; } = default;
    public float Medi { get; set; } = 0.2f;
    public float AmmoStandard { get; set; } = 0.15f;
    public float AmmoSpecial { get; set; } = 0.15f;
}

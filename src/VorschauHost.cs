namespace FenvaRix;

/// <summary>Die Vorschau: dieselbe Oberflaeche wie das Cockpit, mit simulierter Familie (FamilySim).</summary>
public static partial class VorschauHost
{
    public sealed partial class FamilySim
    {
    }

    public sealed partial class FamilyRelay
    {
    }
}

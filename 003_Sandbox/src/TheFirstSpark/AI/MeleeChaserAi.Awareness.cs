namespace TheFirstSpark.AI;

public partial class MeleeChaserAi
{
	protected override void UpdatePersonalAwareness( GameObject target, float dist, out bool isAware ) => throw new NotImplementedException();

	protected override float GetMemoryRadius( float dist, bool isAware, bool engaging ) => throw new NotImplementedException();
}

using Sandbox.Main.Prefabs.Game.Crate.BusinessLogic;
using Sandbox.Main.Prefabs.Game.Shared.BusinessLogic;

namespace Sandbox.Main.Prefabs.Game.Hero.BusinessLogic.Upgrades;

/// <summary>
///     Уменьшает интервал разброса ящиков (<see cref="CrateSpawner.SpawnInterval" />) на заданный процент за
///     каждое прокачиваемое улучшение — ящики на поле появляются чаще. Нижнюю планку задаёт
///     <see cref="CrateSpawner.MinSpawnInterval" />, чтобы интервал не уходил в ноль.
/// </summary>
public sealed class CrateSpawnRateUpgrade : HeroUpgrade
{
	/// <summary>
	///     На сколько процентов сокращается интервал разброса ящиков за каждый уровень улучшения.
	/// </summary>
	[Property]
	[DefaultValue( 20f )]
	[Title( "Spawn Rate Percent Per Level" )]
	public float SpawnRatePercentPerLevel { get; set; } = 20f;

	protected override void applyEffect()
	{
		// With no spawner in the scene nothing changes, but the base class still counts the level.
		findCrateSpawner()?.increaseSpawnRatePercent( SpawnRatePercentPerLevel );
	}

	protected override IReadOnlyList<UpgradeStat> statsForLevel( int statLevel )
	{
		CrateSpawner? spawner = findCrateSpawner();
		if ( spawner == null )
		{
			return emptyStats;
		}

		// Считаем интервал разброса локально для просматриваемого уровня, не трогая сам
		// спавнер — иначе предпросмотр «+1» навсегда перебросил бы текущее значение.
		float interval = spawner.SpawnInterval;
		// With the default 20% the multiplier is 0.8, so 5 s becomes 4 s and then 3.2 s. The loop
		// never goes below MinSpawnInterval.
		float multiplier = 1f - SpawnRatePercentPerLevel / 100f;
		for ( int i = Level; i < statLevel; i++ )
		{
			interval = MathF.Max( spawner.MinSpawnInterval, interval * multiplier );
		}

		return new List<UpgradeStat>
		{
			new() { Label = "Интервал ящиков", Value = UpgradeStatFormat.seconds( interval ) }
		};
	}

	private CrateSpawner? findCrateSpawner()
	{
		// Takes the first spawner found; if several exist, the others are not affected.
		return Scene.GetAllComponents<CrateSpawner>().FirstOrDefault();
	}

	public override string UpgradeName => "CrateSpawnRate";
	public override string Title => "Щедрая земля";
	public override string Description => "Ящики появляются на поле чаще";
	public override string Emoji => "📦";
}

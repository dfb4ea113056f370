using Sandbox.Main.Prefabs.Game.Shared.BusinessLogic;

namespace Sandbox.Main.Prefabs.Game.Hero.BusinessLogic.Upgrades;

/// <summary>
///     Увеличивает максимальный запас здоровья героя. Сколько хп даёт каждое следующее
///     улучшение задаётся списком первых уровней; после последнего значения прибавка
///     умножается на <see cref="GrowthMultiplierBeyondList" /> за каждый лишний уровень
///     улучшения сверх длины списка.
///     <para />
///     Пример при списке [20, 50, 100] и множителе 2: 1-е +20, 2-е +50, 3-е +100, 4-е +200, 5-е +400…
/// </summary>
public sealed class MaxHealthUpgrade : HeroUpgrade
{
	/// <summary>
	///     Приращение максимального хп по уровням: элемент 0 применяется для 1-го
	///     улучшения, элемент 1 — для 2-го, и так далее. Лишние уровни улучшения после
	///     конца списка наследуют последний элемент, умноженный на
	///     <see cref="GrowthMultiplierBeyondList" /> в каждом последующем уровне.
	/// </summary>
	[Property]
	[Title( "Прибавка HP по уровням" )]
	public List<float> HealthPerLevel { get; set; } = new() { 100f, 200f, 400f, 700f, 1000f, 1500f, 2000f, 5000f };

	/// <summary>
	///     Множитель роста после конца списка <see cref="HealthPerLevel" />. Например, 2 —
	///     каждый лишний уровень даёт вдвое больше, чем предыдущий.
	/// </summary>
	[Property]
	[DefaultValue( 2f )]
	[Title( "Множитель роста после списка" )]
	public float GrowthMultiplierBeyondList { get; set; } = 2f;

	protected override void applyEffect()
	{
		HeroHealth? heroHealth = findOnHero<HeroHealth>();
		if ( heroHealth == null )
		{
			return;
		}

		// Level is still the pre-increment index, so the first purchase uses element 0 (100 with
		// defaults).
		heroHealth.increaseMaxHealth( healthAmountForLevel( Level ) );
	}

	protected override IReadOnlyList<UpgradeStat> statsForLevel( int statLevel )
	{
		HeroHealth? heroHealth = findOnHero<HeroHealth>();
		if ( heroHealth == null )
		{
			return emptyStats;
		}

		// Накапливаем прибавки от текущего уровня до просматриваемого — тот же суммарный
		// эффект, какой получится, нажми игрок до этого уровня подряд (иначе показалась
		// бы одна прибавка, без продолжения списка HealthPerLevel).
		float maxHealth = heroHealth.MaxHealth;
		// Sums the bonuses of every level between the current one and statLevel. For example, at
		// level 0 with defaults, level 2 shows MaxHealth + 100 + 200.
		for ( int i = Level; i < statLevel; i++ )
		{
			maxHealth += healthAmountForLevel( i );
		}

		return new List<UpgradeStat>
		{
			new() { Label = "Макс. HP", Value = UpgradeStatFormat.number( maxHealth ) }
		};
	}

	/// <summary>
	///     Прирост макс. хп для улучшения с порядковым индексом <paramref name="level" />
	///     (0-й — первое улучшение). Список читается по индексу; за его границей каждый
	///     следующий лишний уровень умножает последний элемент на
	///     <see cref="GrowthMultiplierBeyondList" />.
	/// </summary>
	private float healthAmountForLevel( int level )
	{
		// A null or empty list gives no bonus at all.
		if ( HealthPerLevel == null || HealthPerLevel.Count == 0 )
		{
			return 0f;
		}

		if ( level < HealthPerLevel.Count )
		{
			// Negative entries count as zero.
			return MathF.Max( 0f, HealthPerLevel[level] );
		}

		float last = HealthPerLevel[HealthPerLevel.Count - 1];
		// With the eight default entries, index 8 gives extra = 1 (5000 × 2 = 10000) and index 9
		// gives 20000. With the default MaxLevel of 5, only the first five entries are reached.
		int extra = level - (HealthPerLevel.Count - 1);
		// A non-positive multiplier falls back to 1, which repeats the last element.
		float multiplier = GrowthMultiplierBeyondList <= 0f ? 1f : GrowthMultiplierBeyondList;
		return MathF.Max( 0f, last * MathF.Pow( multiplier, extra ) );
	}

	public override string UpgradeName => "MaxHealth";
	public override string Title => "Больше здоровья";
	public override string Description => "Больше максимальный запас здоровья (прогрессия по уровням)";
	public override string Emoji => "❤️";
}

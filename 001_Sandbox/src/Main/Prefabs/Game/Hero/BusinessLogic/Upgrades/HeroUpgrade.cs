using Sandbox.Main.Prefabs.Game.Shared.BusinessLogic;

namespace Sandbox.Main.Prefabs.Game.Hero.BusinessLogic.Upgrades;

/// <summary>
///     Базовый класс прокачиваемого улучшения. Инкапсулирует счётчик уровня и ограничение
///     на максимальный уровень (<see cref="MaxLevel" />). Каждый конкретный подкласс
///     реализует свой эффект в <see cref="applyEffect" />
///     и предоставляет собственное имя (<see cref="UpgradeName" />).
/// </summary>
public abstract class HeroUpgrade : Component, IHeroUpgrade
{
	/// <summary>
	///     Максимальный уровень данного улучшения. По умолчанию для всех улучшений — 5.
	/// </summary>
	[Property]
	[DefaultValue( 5 )]
	public int MaxLevel { get; set; } = 5;

	/// <summary>
	///     С какого уровня масштаба героя улучшение открывается для покупки (до этого — скрыто).
	///     <c>1</c> — доступно всегда.
	/// </summary>
	[Property]
	[DefaultValue( 1 )]
	[Title( "Unlock At Hero Scale Level" )]
	public int UnlockScaleLevel { get; set; } = 1;

	private int level;

	/// <summary>
	///     Применяет разовый эффект улучшения и увеличивает текущий уровень.
	///     Если прокачка уже достигла <see cref="MaxLevel" />, вызов игнорируется.
	/// </summary>
	public void apply()
	{
		// At MaxLevel the call changes neither the effect nor the level. A MaxLevel of zero or
		// less means the upgrade can never be bought.
		if ( CanUpgrade == false )
		{
			return;
		}

		// The effect runs before the increment, so subclasses read Level as the zero-based index
		// of the level being bought.
		applyEffect();
		level++;
	}

	/// <summary>
	///     Конкретный эффект улучшения; срабатывает ровно один раз при прокачке, когда
	///     уровень ещё не упёрся в максимальный.
	/// </summary>
	protected abstract void applyEffect();

	/// <summary>
	///     Возвращает компонент типа <typeparamref name="T" />. Сначала ищет его на самом
	///     объекте улучшения и выше по иерархии, затем находит объект героя (предка с тегом
	///     игрока) и ищет компонент в нём и его дочерних объектах.
	/// </summary>
	protected T? findOnHero<T>() where T : Component
	{
		T? fromAncestors = Components.GetInAncestorsOrSelf<T>( true );
		if ( fromAncestors != null )
		{
			return fromAncestors;
		}

		// Reached only when no ancestor has T. Returns null when no tagged hero exists either.
		GameObject? hero = findHero();
		return hero?.Components.GetInDescendantsOrSelf<T>( true );
	}

	/// <summary>
	///     Показатели улучшения на <paramref name="statLevel" />-м уровне, с уже учтёнными
	///     эффектами предыдущих уровней (компонент обходит все уровни от текущего до
	///     <paramref name="statLevel" />, симулируя их эффект). Производные классы
	///     переопределяют этот метод; базовая реализация ничего не показывает.
	/// </summary>
	protected virtual IReadOnlyList<UpgradeStat> statsForLevel( int statLevel )
	{
		return emptyStats;
	}

	private GameObject? findHero()
	{
		// Starts at the parent, so a "player" tag on the upgrade's own object is not considered.
		// The nearest tagged ancestor wins.
		for ( GameObject? parent = GameObject.Parent; parent != null && parent.IsValid();
		      parent = parent.Parent )
		{
			if ( parent.Tags.Has( "player" ) )
			{
				return parent;
			}
		}

		return null;
	}

	public abstract string UpgradeName { get; }
	public virtual string Title => UpgradeName;
	public virtual string Description => "";
	public virtual string Emoji => "⭐";
	public int Level => level;
	public bool CanUpgrade => level < MaxLevel;

	public IReadOnlyList<string> StatLines
	{
		get
		{
			List<string> lines = new();
			foreach ( UpgradeStat stat in statsForLevel( Level ) )
			{
				lines.Add( $"{stat.Label}: {stat.Value}" );
			}

			return lines;
		}
	}

	public IReadOnlyList<string> NextLevelPreview
	{
		get
		{
			IReadOnlyList<UpgradeStat> current = statsForLevel( Level );
			IReadOnlyList<UpgradeStat> next = statsForLevel( Level + 1 );
			List<string> lines = new();
			// Entries are paired by index. Extra entries in the longer list are dropped, and an
			// empty list gives no lines.
			for ( int i = 0; i < current.Count && i < next.Count; i++ )
			{
				// An unchanged value is printed once, without an arrow.
				if ( current[i].Value == next[i].Value )
				{
					lines.Add( $"{current[i].Label}: {next[i].Value}" );
					continue;
				}

				lines.Add( $"{current[i].Label}: {current[i].Value} → {next[i].Value}" );
			}

			return lines;
		}
	}

	/// <summary>
	/// One instance is shared by every upgrade and must never be filled.
	/// </summary>
	protected static readonly List<UpgradeStat> emptyStats = new();
}

namespace Sandbox.World;

/// <summary>
/// One reusable asset row for surface decor: prefab + scale range, optional vertical offset and random rotation.
/// </summary>
public sealed class SurfaceObjectSpawnEntry
{
	[Property]
	public GameObject Prefab { get; set; }

	[Property, DefaultValue( 1f )]
	public float MinScale { get; set; } = 1f;

	[Property, DefaultValue( 1f )]
	public float MaxScale { get; set; } = 1f;

	[Property, Title( "Опускание по Z" ), DefaultValue( 0f )]
	public float SpawnLowerZ { get; set; } = 0f;

	[Property]
	public bool AlignBottomToZeroZ { get; set; } = false;

	[Property, Title( "Вращать на случайный угол по оси Y" )]
	public bool RandomRotateY { get; set; }

	/// <summary>
	/// An entry counts only when a prefab is assigned and that prefab reports valid. The scale,
	/// offset and rotation values play no part in this check.
	/// </summary>
	public bool IsValid() => Prefab is not null && Prefab.IsValid();
}

using System;
using System.Collections.Generic;
using System.Threading;
using Sandbox;
using System.Collections.Concurrent;

/// <summary>
/// File d’attente des segments hitscan. Le dessin passe par <span style="color: #9CDCFE;">drawSegment</span> car
/// <code style="color: #DCDCDC; background-color: #111111; padding: 4px;">DebugOverlay</code> n’est pas accessible
/// depuis tous les fichiers du jeu. Les ajouts passent par une <span style="color: #4EC9B0;">ConcurrentQueue&lt;T&gt;</span>
/// (RPC / autres threads) ; la liste active n’est touchée que sous verrou dans
/// <span style="color: #4EC9B0;">HitscanTracerVisual</span>.<span style="color: #DCDCAA;">DrawAll</span>(<span style="color: #86C691;">float</span>,<span style="color: #4EC9B0;">Action&lt;Vector3, Vector3&gt;</span>).
/// </summary>
public static class HitscanTracerVisual
{
	static readonly ConcurrentQueue<TracerEntry> s_pending = new();
	static readonly object s_sync = new();
	static List<TracerEntry> s_active = new();

	static int s_drawAllBusy;

	public const float DefaultDurationSeconds = 0.08f;

	public static void Append( Vector3[] starts, Vector3[] ends )
	{
		if ( starts == null || ends == null || starts.Length != ends.Length )
			return;
		for ( var i = 0; i < starts.Length; i++ )
		{
			s_pending.Enqueue( new TracerEntry { Start = starts[i], End = ends[i], Spawned = 0f } );
		}
	}

	/// <summary>Multijoueur : broadcast RPC ; solo / sans session : append local uniquement.</summary>
	public static void ReplicateOrAppendLocal( Vector3[] starts, Vector3[] ends )
	{
		if ( Networking.IsActive )
			HitscanTracerRpc.PushTracers( starts, ends );
		else
			Append( starts, ends );
	}

	/// <param name="drawSegment">Ex. <code style="color: #DCDCDC; background-color: #111111; padding: 4px;">(a,b) =&gt; DebugOverlay.Line(a, b, Color.Yellow, 0.05f)</code></param>
	public static void DrawAll( float durationSeconds,
		Action<Vector3, Vector3> drawSegment )
	{
		if ( drawSegment == null )
			return;

		if ( Interlocked.CompareExchange( ref s_drawAllBusy, 1, 0 ) != 0 )
			return;
		try
		{
			var drawn = new List<(Vector3 A, Vector3 B)>();
			lock ( s_sync )
			{
				while ( s_pending.TryDequeue( out var queued ) )
					s_active.Add( queued );

				if ( s_active.Count == 0 )
					return;

				var next = new List<TracerEntry>( s_active.Count );
				foreach ( var e in s_active )
				{
					var t = (float)e.Spawned;
					if ( t >= durationSeconds )
						continue;
					next.Add( e );
					var k = MathX.Clamp( t / durationSeconds, 0f, 1f );
					var tip = Vector3.Lerp( e.Start, e.End, k );
					drawn.Add( (e.Start, tip) );
				}

				s_active = next;
			}

			foreach ( var (a, b) in drawn )
				drawSegment( a, b );
		}
		finally
		{
			Interlocked.Exchange( ref s_drawAllBusy, 0 );
		}
	}

	private struct TracerEntry
	{
		public Vector3 Start;
		public Vector3 End;
		public TimeSince Spawned;
	}
}

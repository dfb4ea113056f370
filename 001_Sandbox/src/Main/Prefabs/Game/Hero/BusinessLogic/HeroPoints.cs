/*
 * Keeps the hero's point total and a score multiplier that starts at 1 and can only grow. Points
 * added are scaled by the multiplier, and points set directly are never allowed below zero.
 */
using Sandbox.Main.Prefabs.Game.Hero.BusinessLogic.Interfaces;
using Sandbox.Main.Prefabs.Game.Hero.BusinessLogic.Interfaces.InterfacesData;

namespace Sandbox.Main.Prefabs.Game.Hero.BusinessLogic;

public class HeroPoints : Component, IHeroPoints, IHeroPointsData
{
    public void addPoints( int value )
    {
        if ( value <= 0 ) return;

        // Each call is rounded on its own: with multiplier 1.5, adding 3 gives 4.5, which
        // MathF.Round turns into 4 (midpoints round to even).
        points += (int)MathF.Round( value * multiplier );
    }

    public void resetPoints()
    {
        points = 0;
    }

    public void setPoints( int value )
    {
        points = Math.Max( 0, value );
    }

    public void increaseMultiplier( float value )
    {
        if ( value <= 0f ) return;

        multiplier += value;
    }

    public int Points => points;
    public float Multiplier => multiplier;

    int points;
    float multiplier = 1f;
}

// Stand-in for the game engine: the log, printed to standard output.
namespace Sandbox;

public sealed class Logger
{
	public void Info( object message ) => Console.WriteLine( message );
	public void Warning( object message ) => Console.WriteLine( $"[warning] {message}" );
	public void Error( object message ) => Console.WriteLine( $"[error] {message}" );
}

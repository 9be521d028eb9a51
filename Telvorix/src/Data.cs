/*
 * Declares the entity kinds the window spawns and a frequency-duration pair.
 */
namespace Telvorix
{
	public enum EntityType : uint
	{
		Like = 0,
		Favorite = 1,
		Plus10 = 2,
		Follower = 3,
		Anpep = 4,
		MaxPc = 5,
		Lock = 6
	}
	public struct BeepData
	{
		public double Frequency;
		public double Duration;
	}
}

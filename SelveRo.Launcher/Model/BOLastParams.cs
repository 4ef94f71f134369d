/*
 * Holds a symbol, game type, investment amount and period in four public fields with no behaviour.
 */
namespace SelveRo.Launcher.Model
{
	internal class BOLastParams
	{
		public string Symbol;

		public BinaryGameType GameType;

		public double Investment;

		public int Period;
	}
}

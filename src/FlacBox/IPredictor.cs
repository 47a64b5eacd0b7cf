/*
 * Declares a predictor that is fed one int at a time and returns its next output as an int or a
 * long.
 */
namespace FlacBox
{
	internal interface IPredictor
	{
		int  Next(int x);
		long NextLong(int x);
	}
}

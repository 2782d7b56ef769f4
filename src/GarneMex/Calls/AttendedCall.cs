/*
 * Pairs a number string with a WebCall field; the constructor sets only the number.
 */
using GarneMex.Devices;

namespace GarneMex.Calls
{
	public class AttendedCall
	{
		public WebCall Call;
		public string Number ="";

		public AttendedCall(string number)
		{
			Number = number;
		}
	}
}

/*
 * Opens a fiscal check through the client, sells two items, pays in cash and closes the check,
 * then exits with 0, or exits with 1 if Create returns false.
 */
using System;

namespace Example
{
	/// <summary>
	/// Sends one fiscal receipt. Arguments: the server's name and port.
	/// </summary>
	class Program
	{
		static int Main(string[] args)
		{
			ISFP3530_2_Client.ISFP3530_2_Client fp = new ISFP3530_2_Client.ISFP3530_2_Client();

			if (!fp.Create(args[0], int.Parse(args[1])))
			{
				Console.WriteLine("Create failed: no server at "+args[0]+":"+args[1]);
				return 1;
			}
			fp.OpenFiscalCheck("1", "0000", 1);
			fp.Sell("Bread", "", 1, 1.2, 2, 0);
			fp.Sell("Milk", "", 1, 0.95, 1, 0);
			// 3.35 is 1.2 × 2 plus 0.95 × 1, the price times the fifth argument of each Sell.
			fp.Total("Cash", "", 0, 3.35);
			fp.CloseFiscalCheck();
			fp.Destroy();
			Console.WriteLine("Receipt sent to "+args[0]+":"+args[1]);
			return 0;
		}
	}
}

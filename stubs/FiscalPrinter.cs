// Stand-in for the fiscal printer device, which is not rebuilt here: each line that it is handed
// is appended to a text file, its paper roll, at the PrinterFile setting.
using System;
using System.IO;

namespace ISFP3530_2_Server
{
	internal class FiscalPrinter
	{
		private string PaperRoll;

		public FiscalPrinter(string PrinterFile)
		{
			PaperRoll = PrinterFile;
		}

		public void Print(string line)
		{
			File.AppendAllText(PaperRoll, line + Environment.NewLine);
		}
	}
}

/*
 * Runs xUnit tests against the service started in the same process, plus direct checks of the
 * syntax checker and the client. The server tests share one fixture through a collection, so they
 * run one after another against the same printer and log files. Each test first notes the current
 * roll and the next QID, then looks only at what its own batch adds. The files are polled because
 * the service handles batches on its own thread.
 */
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using ISFP3530_2_Server;
using Xunit;

namespace Tests
{
	/// <summary>
	/// The service started in-process, with the settings of the tests' App.config.
	/// </summary>
	public class ServerFixture : IDisposable
	{
		internal TestService Server = new TestService();
		public string LogFile = ConfigurationManager.AppSettings["LogFile"];
		public string PrinterFile = ConfigurationManager.AppSettings["PrinterFile"];
		public int Port = int.Parse(ConfigurationManager.AppSettings["Port"]);

		public ServerFixture()
		{
			// Empties the roll before the service starts, so the first test begins from zero
			// lines; the log file is only appended to.
			File.WriteAllText(PrinterFile, "");
			Server.Start();
		}

		public void Dispose()
		{
			Server.Halt();
		}

		/// <summary>
		/// Reads a file that the service may hold open, once the condition on it holds or ten
		/// seconds have passed.
		/// </summary>
		public string[] WaitForLines(string path, Func<string[], bool> done)
		{
			string[] lines = null;
			// 100 tries 100 ms apart make the ten seconds; the last read is returned even if the
			// condition never held, so the caller's assertion shows the mismatch.
			for (int i = 0; i < 100; i++)
			{
				// FileShare.ReadWrite lets the file be read while the service's log writer still
				// holds it open for writing.
				using (StreamReader sr = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
				{
					lines = sr.ReadToEnd().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
				}
				if (done(lines))
				{
					break;
				}
				Thread.Sleep(100);
			}
			return lines;
		}
	}

	/// <summary>
	/// Exposes the protected OnStart and OnStop so the fixture can run the service without the
	/// service controller; OnStart ignores its arguments.
	/// </summary>
	internal class TestService : FPServerService
	{
		public void Start() { OnStart(null); }
		public void Halt() { OnStop(); }
	}

	[CollectionDefinition("Server")]
	public class ServerCollection : ICollectionFixture<ServerFixture> { }

	[Collection("Server")]
	public class ServerTests
	{
		ServerFixture fx;

		public ServerTests(ServerFixture fixture)
		{
			fx = fixture;
		}

		[Fact]
		public void EveryClientCommandIsCheckedAndPrintedInOrder()
		{
			// Taken before connecting, this is the QID of the batch this test sends, because the
			// collection runs its tests one at a time.
			int qid = fx.Server.LastQID + 1;
			int printed = fx.WaitForLines(fx.PrinterFile, l => true).Length;
			ISFP3530_2_Client.ISFP3530_2_Client fp = new ISFP3530_2_Client.ISFP3530_2_Client();
			Assert.True(fp.Create("localhost", fx.Port));
			fp.Init(1, 9600, 1, 0, 8);
			fp.OpenFiscalCheck("1", "0000", 1);
			fp.CloseFiscalCheck();
			fp.Sell("Bread", "", 1, 1.5, 2, 0);
			fp.Total("Cash", "", 0, 3);
			fp.SetDateTime(new DateTime(2026, 12, 13, 10, 0, 0));
			fp.PaperFeed(3);
			fp.DailyReport(0);
			fp.PrintFiscalMemoryByDates("2026-12-01", "2026-12-13");
			fp.PrintFiscalMemoryByDatesShort("2026-12-01", "2026-12-13");
			fp.SetHeaderFooter(1, "Shop");
			fp.SetOperatorName(1, "0000", "Ann");
			fp.SetOperatorPassword(1, "0000", "1111");
			fp.OpenTill(100);
			fp.SetTaxNumber("123");
			fp.OpenFiscalInvoiceCheck(1, "0000", 1, true);
			fp.SetCustInfo("1", "2", "3", "4", "5", "6", "7");
			fp.OpenNonFiscalCheck();
			fp.CloseNonFiscalCheck();
			fp.PrintNonFiscalText("n");
			fp.PrintFiscalText("f");
			fp.SubTotal(true, false, 0);
			Assert.True(fp.Destroy());

			string[] expected = {
				"INIT|1|9600|1|0|8", "OPENFISCALCHECK|1|0000|1", "CLOSEFISCALCHECK", "SELL|Bread||1|1.5|2|0",
				"TOTAL|Cash||0|3", "SETDATETIME|12/13/2026 10:00:00", "PAPERFEED|3", "DAILYREPORT|0",
				"PRINTFISCALMEMORYBYDATES|12/01/2026 00:00:00|12/13/2026 00:00:00",
				"PRINTFISCALMEMORYBYDATESSHORT|12/01/2026 00:00:00|12/13/2026 00:00:00",
				"SETHEADERFOOTER|1|Shop", "SETOPERATORNAME|1|0000|Ann", "SETOPERATORPASSWORD|1|0000|1111",
				"OPENTILL|100", "SETTAXNUMBER|123", "OPENFISCALINVOICECHECK|1|0000|1|True", "SETCUSTINFO|1|2|3|4|5|6|7",
				"OPENNONFISCALCHECK", "CLOSENONFISCALCHECK", "PRINTNONFISCALTEXT|n", "PRINTFISCALTEXT|f",
				"SUBTOTAL|True|False|0", "DESTROY" };
			// Waits until the roll has grown by the whole batch, here 23 expected lines on top of
			// those printed before.
			string[] roll = fx.WaitForLines(fx.PrinterFile, l => l.Length >= printed + expected.Length);
			Assert.Equal(expected, roll.Skip(printed));
			Assert.Contains(fx.WaitForLines(fx.LogFile, l => true), l => l.EndsWith("QID " + qid + ": Checking : DESTROY"));
		}

		[Theory]
		[InlineData("NOSUCHCOMMAND|1")]
		[InlineData("SELL|Bread||300|1.5|2|0")]
		public void BatchWithABadLineIsNotPrinted(string badLine)
		{
			int qid = fx.Server.LastQID + 1;
			string[] roll = fx.WaitForLines(fx.PrinterFile, l => true);
			// Disposing the writer and the client closes the connection, and only that makes the
			// server check the batch.
			using (TcpClient client = new TcpClient("localhost", fx.Port))
			using (StreamWriter sw = new StreamWriter(client.GetStream()))
			{
				sw.WriteLine("OPENNONFISCALCHECK");
				sw.WriteLine(badLine);
				sw.WriteLine("DESTROY");
			}

			string failed = "QID " + qid + ": Batch failed, nothing printed";
			// The condition waits for the failure entry itself, since an unchanged roll gives
			// nothing to wait for.
			Assert.Contains(fx.WaitForLines(fx.LogFile, l => l.Any(e => e.EndsWith(failed))), l => l.EndsWith(failed));
			Assert.Equal(roll, fx.WaitForLines(fx.PrinterFile, l => true));
		}

		[Theory]
		[InlineData("PAPERFEED|abc", false)]
		[InlineData("PAPERFEED", false)]
		[InlineData("SELL|a|b|1|2|3|x", false)]
		[InlineData("SETDATETIME|notadate", false)]
		[InlineData("DAILYREPORT|x", false)]
		[InlineData("OPENTILL|", false)]
		[InlineData("PAPERFEED|3", true)]
		[InlineData("CLOSEFISCALCHECK", true)]
		[InlineData("OPENNONFISCALCHECK", true)]
		[InlineData("CLOSENONFISCALCHECK", true)]
		[InlineData("DESTROY", true)]
		public void CheckerTypesEveryArgumentOfThePattern(string line, bool passes)
		{
			FP_Queue_Element fpqe = new FP_Queue_Element(0);
			fpqe.CmdQueue.Enqueue(line);
			FPCommandSyntaxChecker checker = new FPCommandSyntaxChecker();
			checker.InitPattern();
			checker.CheckQueue(ref fpqe);
			Assert.True(fpqe.Tested);
			Assert.Equal(passes, fpqe.TestPassed);
		}
	}

	public class ClientTests
	{
		[Fact]
		public void CreateReturnsFalseWhereNothingListens()
		{
			// Port 0 lets the system pick a free port, and stopping the listener leaves nothing
			// there, so Create is expected to return false.
			TcpListener free = new TcpListener(System.Net.IPAddress.Loopback, 0);
			free.Start();
			int port = ((System.Net.IPEndPoint) free.LocalEndpoint).Port;
			free.Stop();
			Assert.False(new ISFP3530_2_Client.ISFP3530_2_Client().Create("localhost", port));
		}
	}
}

/*
 * Runs as a Windows service that accepts TCP clients on the configured port and serves them one at
 * a time on a background thread. The lines from each connection form one numbered batch. The batch
 * goes to the syntax checker and reaches the printer line by line only if the whole batch passed;
 * otherwise a failure entry is written to the log. OnStart must run first, because it reads the
 * settings, opens the log and the printer, sets Instance and starts the listener.
 */
using System;
using System.Configuration;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.ServiceProcess;
using System.Threading;

namespace ISFP3530_2_Server
{
	internal class FPServerService : ServiceBase
	{
		public const char FPCmdSeparator = '|';
		public static bool DebugMode;
		public static FPServerService Instance;

		internal int LastQID = 0;
		private TcpListener Listener;
		private StreamWriter Log;
		private FiscalPrinter Printer;

		public FPServerService()
		{
			ServiceName = "FPServerService";
		}

		static void Main()
		{
			ServiceBase.Run(new FPServerService());
		}

		protected override void OnStart(string[] args)
		{
			DebugMode = bool.Parse(ConfigurationManager.AppSettings["DebugMode"]);
			Log = new StreamWriter(ConfigurationManager.AppSettings["LogFile"], true);
			Log.AutoFlush = true;
			Printer = new FiscalPrinter(ConfigurationManager.AppSettings["PrinterFile"]);
			Instance = this;
			Listener = new TcpListener(IPAddress.Any, int.Parse(ConfigurationManager.AppSettings["Port"]));
			Listener.Start();
			Thread listen = new Thread(new ThreadStart(Listen));
			listen.IsBackground = true;
			listen.Start();
		}

		protected override void OnStop()
		{
			Listener.Stop();
			Log.Close();
		}

		/// <summary>
		/// Serves the clients one after the other until OnStop stops the listener.
		/// </summary>
		private void Listen()
		{
			try
			{
				while (true)
				{
					// AcceptTcpClient throws SocketException once OnStop stops the listener, which
					// ends the loop; a second client waits until the previous batch is handled.
					ServeClient(Listener.AcceptTcpClient());
				}
			}
			catch (SocketException)
			{
			}
		}

		/// <summary>
		/// Reads the client's lines until it closes the connection, checks them as one batch, and
		/// prints the batch only when every line passed.
		/// </summary>
		private void ServeClient(TcpClient client)
		{
			FP_Queue_Element fpqe = new FP_Queue_Element(++LastQID);
			string line;

			using (StreamReader sr = new StreamReader(client.GetStream()))
			{
				// ReadLine returns null only when the client closes its side, so nothing is
				// checked or printed before that.
				while ((line = sr.ReadLine()) != null)
				{
					fpqe.CmdQueue.Enqueue(line);
				}
			}
			client.Close();

			FPCommandSyntaxChecker checker = new FPCommandSyntaxChecker();
			checker.InitPattern();
			checker.CheckQueue(ref fpqe);

			if (fpqe.TestPassed)
			{
				foreach (string cmd in fpqe.CmdQueue)
				{
					Printer.Print(cmd);
				}
			}
			else
			{
				WriteLogEntry(fpqe.QID,"Batch failed, nothing printed");
			}
		}

		public void WriteLogEntry(int QID, string text)
		{
			Log.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")+" QID "+QID+": "+text);
		}
	}
}

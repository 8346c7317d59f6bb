/*
 * Exposes a COM-visible client that turns method calls into single-line text commands and writes
 * them to a TCP server. Create must be called first: it connects the socket and sets the stream
 * and writer that every other method shares. Each command method builds one line of the form
 * NAME|field|field, mostly through Join, and writes it to that writer without reading any reply.
 * Numbers and dates are formatted with the invariant culture so the text is the same on any
 * machine. Destroy sends DESTROY, flushes the buffered lines and closes the connection.
 */
using System;
using System.Runtime.InteropServices;
using System.Net.Sockets;
using System.IO;
using System.Diagnostics;
using System.Globalization;

namespace ISFP3530_2_Client
{
	/// <summary>
	/// IDispatch-only, so COM callers reach these members by name at run time.
	/// </summary>
	[ComVisible(true),
	InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
	public interface IISFP3530_2_Client
	{
		bool Create(string ServerName, int Port);
		void Init(int Port, int BaudRate, int StopBits, int Parity, int ByteSize);
		void OpenFiscalCheck(string OperatorCode, string OperatorPassword, int TillNumber);
		void CloseFiscalCheck();
		void Sell(string Line1, string Line2, int TaxCode, double Price, double Quantity, double Percent);
		void Total(string Line1, string Line2, int PayMode, double Amount);
		void SetDateTime(DateTime dt);
		void PaperFeed(int LineCount);
		void DailyReport(int ReportKind);
		void PrintFiscalMemoryByDates(string FromDate, string ToDate);
		void PrintFiscalMemoryByDatesShort(string FromDate, string ToDate);
		void SetHeaderFooter(int LineNumber, string Text);
		void SetOperatorName(int OpCode, string Password, string Name);
		void SetOperatorPassword(int OpCode, string OldPassword, string NewPassword);
		void OpenTill(int mSec);
		void SetTaxNumber(string TaxNumber);
		void OpenFiscalInvoiceCheck(int OperatorCode, string OperatorPassword, int TillNumber, bool Invoice);
		void SetCustInfo(string TaxNumber, string Seller, string Receiver, string Client, string Bulstat, string Address1, string Address2);
		void OpenNonFiscalCheck();
		void CloseNonFiscalCheck();
		void PrintNonFiscalText(string Text);
		void PrintFiscalText(string Text);
		void SubTotal(bool ToPrint, bool ToDisplay, double Perc);
		bool Destroy();
	}


	/// <summary>
	/// With ClassInterfaceType.None, COM sees no generated class interface, only
	/// IISFP3530_2_Client, so a public member added here can be called from COM only if it is also
	/// declared on the interface.
	/// </summary>
	[ComVisible(true),
	ClassInterface(ClassInterfaceType.None)]
	public class ISFP3530_2_Client : IISFP3530_2_Client
	{
		public const char sep = '|';
		public const string ProductName = "ISFP3530 ver. 2.0 Client";
		/// <summary>
		/// Created with the object, connected in Create and closed in Destroy, so one instance
		/// serves a single connection.
		/// </summary>
		TcpClient s = new TcpClient();
		NetworkStream ns;
		/// <summary>
		/// Null until Create succeeds, so a command method called earlier throws
		/// NullReferenceException. AutoFlush keeps its default of false, so written lines collect
		/// in the buffer and go out only when it fills or when Destroy flushes.
		/// </summary>
		StreamWriter sw;

		/// <summary>
		/// Builds one protocol line from a command name and its fields, separated by '|'. Fields
		/// are not escaped, so a field that holds a '|' or a line break, which would shift every
		/// later field or split the line, throws ArgumentException before anything is written.
		/// </summary>
		string Join(params string[] CmdParameters) {
			string s = ""; 
			foreach (string str in CmdParameters) {
				// A null field passes this check and is appended as an empty field, so Join("A",
				// null, "B") gives A||B.
				if (str != null && str.IndexOfAny(new char[] { sep, '\r', '\n' }) >= 0) {
					throw new ArgumentException("A field may not hold '|' or a line break");
				}
				s += str;
				s += sep;
			}
			if (s.Length > 0) {
				// Each field added a trailing '|', and dropping the last one turns "PAPERFEED|3|"
				// into "PAPERFEED|3". With no fields the string stays empty.
				s = s.Substring(0, s.Length - 1);
			}
			return s;
		}

		public void CloseFiscalCheck()
		{
			sw.WriteLine("CLOSEFISCALCHECK");
		}

		public void CloseNonFiscalCheck()
		{
			sw.WriteLine("CLOSENONFISCALCHECK");
		}

		public bool Create(string ServerName, int Port)
		{
			try {
				// Any failure here, such as an unknown host or a refused port, is written to the
				// Windows event log under ProductName and reported as false rather than thrown.
				s.Connect(ServerName, Port);
				ns = s.GetStream();
				sw = new StreamWriter(ns);
				return true;
			} catch (Exception ex) {
				EventLog.WriteEntry(ProductName, ex.ToString());
				return false;
			}
		}

		public void DailyReport(int ReportKind)
		{
			// A ReportKind of 2 is sent as the line DAILYREPORT|2.
			sw.WriteLine(Join("DAILYREPORT", ReportKind.ToString(CultureInfo.InvariantCulture)));
		}

		/// <summary>
		/// Sends DESTROY, flushes it, and releases the writer, stream and socket in that order; the
		/// flush must come before disposal for the final command to leave the buffer. Any failure
		/// is logged and reported as false, and the socket, with its stream, is closed all the same.
		/// </summary>
		public bool Destroy()
		{
			try {
				sw.WriteLine("DESTROY");
				sw.Flush();
				sw.Dispose();
				ns.Flush();
				ns.Dispose();
				return true;
			} catch (Exception ex) {
				EventLog.WriteEntry(ProductName, ex.ToString());
				return false;
			} finally {
				s.Close();
			}
		}

		public void Init(int Port, int BaudRate, int StopBits, int Parity, int ByteSize)
		{
			sw.WriteLine(Join("INIT", Port.ToString(CultureInfo.InvariantCulture),
				BaudRate.ToString(CultureInfo.InvariantCulture), StopBits.ToString(CultureInfo.InvariantCulture),
				Parity.ToString(CultureInfo.InvariantCulture), ByteSize.ToString(CultureInfo.InvariantCulture)));
		}

		public void OpenFiscalCheck(string OperatorCode, string OperatorPassword, int TillNumber)
		{
			sw.WriteLine(Join("OPENFISCALCHECK", OperatorCode, OperatorPassword, TillNumber.ToString(CultureInfo.InvariantCulture)));
		}

		public void OpenFiscalInvoiceCheck(int OperatorCode, string OperatorPassword, int TillNumber, bool Invoice)
		{
			// Invoice goes out through bool.ToString, so as True or False. OperatorCode is an int
			// here, while OpenFiscalCheck takes it as a string, but both reach the line as text.
			sw.WriteLine(Join("OPENFISCALINVOICECHECK", OperatorCode.ToString(CultureInfo.InvariantCulture), OperatorPassword,
				TillNumber.ToString(CultureInfo.InvariantCulture), Invoice.ToString()));
		}

		public void OpenNonFiscalCheck()
		{
			sw.WriteLine("OPENNONFISCALCHECK");
		}

		public void OpenTill(int mSec)
		{
			sw.WriteLine(Join("OPENTILL", mSec.ToString(CultureInfo.InvariantCulture)));
		}

		public void PaperFeed(int LineCount)
		{
			sw.WriteLine(Join("PAPERFEED", LineCount.ToString(CultureInfo.InvariantCulture)));
		}

		public void PrintFiscalMemoryByDates(string FromDate, string ToDate)
		{
			// DateTime.Parse reads the input with the current culture and throws FormatException
			// on bad text before anything is written. The result is re-formatted in the invariant
			// culture, so callers can pass local date text while the server always gets one form.
			sw.WriteLine(Join("PRINTFISCALMEMORYBYDATES", DateTime.Parse(FromDate).ToString(CultureInfo.InvariantCulture), 
				DateTime.Parse(ToDate).ToString(CultureInfo.InvariantCulture)));
		}

		public void PrintFiscalMemoryByDatesShort(string FromDate, string ToDate)
		{
			sw.WriteLine(Join("PRINTFISCALMEMORYBYDATESSHORT", DateTime.Parse(FromDate).ToString(CultureInfo.InvariantCulture),
				DateTime.Parse(ToDate).ToString(CultureInfo.InvariantCulture)));
		}

		public void PrintFiscalText(string Text)
		{
			sw.WriteLine(Join("PRINTFISCALTEXT", Text));
		}

		public void PrintNonFiscalText(string Text)
		{
			sw.WriteLine(Join("PRINTNONFISCALTEXT", Text));
		}

		public void Sell(string Line1, string Line2, int TaxCode, double Price, double Quantity, double Percent)
		{
			// Doubles use invariant formatting, so the decimal point is always '.'. For example, a
			// Price of 12.5 and a Quantity of 2 appear as the fields 12.5 and 2 under any regional
			// settings.
			sw.WriteLine(Join("SELL", Line1, Line2, TaxCode.ToString(CultureInfo.InvariantCulture), Price.ToString(CultureInfo.InvariantCulture),
				Quantity.ToString(CultureInfo.InvariantCulture), Percent.ToString(CultureInfo.InvariantCulture)));
		}

		public void SetCustInfo(string TaxNumber, string Seller, string Receiver, string Client, string Bulstat, string Address1, string Address2)
		{
			sw.WriteLine(Join("SETCUSTINFO", TaxNumber, Seller, Receiver, Client, Bulstat, Address1, Address2));
		}

		public void SetDateTime(DateTime dt)
		{
			// dt is written in the invariant culture's general date and time form, the same form
			// the fiscal memory methods produce from their parsed dates.
			sw.WriteLine(Join("SETDATETIME", dt.ToString(CultureInfo.InvariantCulture)));
		}

		public void SetHeaderFooter(int LineNumber, string Text)
		{
			sw.WriteLine(Join("SETHEADERFOOTER", LineNumber.ToString(CultureInfo.InvariantCulture), Text));
		}

		public void SetOperatorName(int OpCode, string Password, string Name)
		{
			sw.WriteLine(Join("SETOPERATORNAME", OpCode.ToString(CultureInfo.InvariantCulture), Password, Name));
		}

		public void SetOperatorPassword(int OpCode, string OldPassword, string NewPassword)
		{
			sw.WriteLine(Join("SETOPERATORPASSWORD", OpCode.ToString(CultureInfo.InvariantCulture), OldPassword, NewPassword));
		}

		public void SetTaxNumber(string TaxNumber)
		{
			sw.WriteLine(Join("SETTAXNUMBER", TaxNumber));
		}

		public void SubTotal(bool ToPrint, bool ToDisplay, double Perc)
		{
			// ToPrint and ToDisplay go out as True or False, and Perc is formatted like the other
			// doubles.
			sw.WriteLine(Join("SUBTOTAL", ToPrint.ToString(), ToDisplay.ToString(),
				Perc.ToString(CultureInfo.InvariantCulture)));
		}

		public void Total(string Line1, string Line2, int PayMode, double Amount)
		{
			// Amount follows the same invariant rule. Line1 and Line2 pass through Join's
			// separator check, so text holding '|' throws before the line is written.
			sw.WriteLine(Join("TOTAL", Line1, Line2, PayMode.ToString(CultureInfo.InvariantCulture), Amount.ToString(CultureInfo.InvariantCulture)));
		}

	}

}

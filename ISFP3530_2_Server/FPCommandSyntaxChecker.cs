/*
 * Checks each command queued in an FP_Queue_Element against a per-command pattern of argument
 * types. InitPattern must fill the pattern table before CheckQueue runs, or every command is
 * rejected as unrecognized. CheckQueue stores the element in a field, sends each queued command
 * through CheckQueueElement and CheckPattern, sets TestPassed to false on any failure, and finally
 * sets Tested.
 */
using System;
using System.Collections;
using System.Globalization;

namespace ISFP3530_2_Server
{
	internal class FPCommandSyntaxChecker
	{
		/// <summary>
		/// Set by CheckQueue and read by the other methods for logging and the failure flag, so
		/// CheckQueue must run first.
		/// </summary>
		private FP_Queue_Element Global_fpqe;
		private SortedList Pattern = new SortedList();

		public bool CheckPattern(string cmd, string pattern)
		{
			string[] pat_arr;
			string[] cmd_arr;
			string pt;
			int i;

			pat_arr = pattern.Split(FPServerService.FPCmdSeparator);
			cmd_arr = cmd.Split(FPServerService.FPCmdSeparator);

			try
			{
				// Pattern item i-1 checks command field i, because field 0 is the command name. An
				// empty pattern still splits into one empty item, so the pattern != "" test skips
				// the loop.
				for (i=1; i <= pat_arr.GetLength(0) && pattern != "";i++)
				{
					pt = pat_arr[i-1].Substring(0,1);
					// Codes other than B, I, D, O and T, such as S, are left unchecked.
					if (pt == pt.ToUpper())
					{
						switch(pt)
						{
							case "B" :
								// A failed parse, or a command with fewer fields than its pattern,
								// throws and is caught below. The method still returns true, so
								// callers must read TestPassed.
								byte.Parse(cmd_arr[i],CultureInfo.InvariantCulture);
								break;
							case "I" :
								int.Parse(cmd_arr[i],CultureInfo.InvariantCulture);
								break;
							case "D" :
								double.Parse(cmd_arr[i],CultureInfo.InvariantCulture);
								break;
							case "O" :
								bool.Parse(cmd_arr[i]);
								break;
							case "T" :
								DateTime.Parse(cmd_arr[i],CultureInfo.InvariantCulture);
								break;
							default :
								break;
						}
					}
				}
			}
			catch(Exception e)
			{
				if (FPServerService.DebugMode)
				{
					FPServerService.Instance.WriteLogEntry(Global_fpqe.QID,"Exception : "+e.ToString());
				}
				Global_fpqe.TestPassed = false;
			}
			return true;
		}

		public void CheckQueue(ref FP_Queue_Element fpqe)
		{
			Global_fpqe = fpqe;

			Queue cmd_queue =new Queue();

			fpqe.GetCmdQueue(ref cmd_queue);

			// A failing command does not stop the loop, so every later command is still checked
			// and logged.
			while (cmd_queue.Count>0)
			{
				try
				{
					CheckQueueElement((string) cmd_queue.Dequeue());
				}
				catch (Exception e)
				{
					FPServerService.Instance.WriteLogEntry(fpqe.QID,"Exception : "+e.ToString());

					fpqe.TestPassed=false;
				}
			}
			fpqe.Tested =true;
		}

		public void CheckQueueElement(string fp_cmd)
		{
			FPServerService.Instance.WriteLogEntry(Global_fpqe.QID,"Checking : "+fp_cmd);
			string[] cmd_arr = fp_cmd.Split(FPServerService.FPCmdSeparator);
			int i;

			// Keys are stored in upper case, so command names match in any case.
			if (Pattern.ContainsKey(cmd_arr[0].ToUpper()))
			{
				FPServerService.Instance.WriteLogEntry(Global_fpqe.QID,"Check Syntax for : "+cmd_arr[0].ToUpper());
				i =Pattern.IndexOfKey(cmd_arr[0].ToUpper());
				CheckPattern(fp_cmd,(string) Pattern.GetByIndex(i));
				
			}
			else
			{
				throw new Exception("Unrecognized command : "+cmd_arr[0]);
			}

		}

		public void InitPattern()
		{
			// Codes mean byte, int, double, bool (O) and date-time (T), parsed with invariant
			// culture. A second call throws on duplicate keys.
			Pattern.Add("INIT","I|I|B|B|B");
			Pattern.Add("OPENFISCALCHECK","I|S|B");
			Pattern.Add("CLOSEFISCALCHECK","");
			Pattern.Add("SELL","S|S|B|D|D|D");
			Pattern.Add("TOTAL","S|S|B|D");
			Pattern.Add("SETDATETIME","T");
			Pattern.Add("PAPERFEED","I");
			Pattern.Add("DAILYREPORT","I");
			Pattern.Add("PRINTFISCALMEMORYBYDATES","S|S");
			Pattern.Add("PRINTFISCALMEMORYBYDATESSHORT","S|S");
			Pattern.Add("SETHEADERFOOTER","I|S");
			Pattern.Add("SETOPERATORNAME","I|S|S");
			Pattern.Add("SETOPERATORPASSWORD","I|S|S");
			Pattern.Add("OPENTILL","I");
			Pattern.Add("SETTAXNUMBER","S");
			Pattern.Add("OPENFISCALINVOICECHECK","I|S|B|O");
			Pattern.Add("SETCUSTINFO","S|S|S|S|S|S|S");
			Pattern.Add("OPENNONFISCALCHECK","");
			Pattern.Add("CLOSENONFISCALCHECK","");
			Pattern.Add("PRINTNONFISCALTEXT","S");
			Pattern.Add("PRINTFISCALTEXT","S");
			Pattern.Add("SUBTOTAL","O|O|D");
			Pattern.Add("DESTROY","");
		
		}
	}
}

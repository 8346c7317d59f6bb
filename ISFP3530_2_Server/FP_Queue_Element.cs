using System.Collections;

namespace ISFP3530_2_Server
{
	/// <summary>
	/// One batch: the lines that one client connection sent, in order.
	/// </summary>
	internal class FP_Queue_Element
	{
		public int QID;
		public bool Tested = false;
		public bool TestPassed = true;
		public Queue CmdQueue = new Queue();

		public FP_Queue_Element(int qid)
		{
			QID = qid;
		}

		/// <summary>
		/// Hands over a copy, so that the lines stay here to be printed after the check.
		/// </summary>
		public void GetCmdQueue(ref Queue cmd_queue)
		{
			cmd_queue = (Queue) CmdQueue.Clone();
		}
	}
}

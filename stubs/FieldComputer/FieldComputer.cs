// STAND-IN for the field computer (miniz.exe and its kind), the other end of the transport and
// package managers' message queues.
//   FieldComputer send <queue> <number> [text]   sends a message (number in decimal or 0x hex)
//   FieldComputer listen [queue]                 prints each message that arrives
//                                                (default TmPmToFcQueue), until killed
using System;
using System.Globalization;
using System.MessagingCE;
using System.Threading;
using MessageQueueCustomMessage;

namespace Stubs
{
	static class FieldComputer
	{
		static int Main(string[] args)
		{
			bool createdNew;
			if (args.Length >= 3 && args[0] == "send")
			{
				P2PMessageQueue queue = new P2PMessageQueue(false, args[1], 1024, 10, out createdNew);
				CustomMessage message = new CustomMessage();
				message.MessageNumber = args[2].StartsWith("0x", StringComparison.OrdinalIgnoreCase)
					? uint.Parse(args[2].Substring(2), NumberStyles.HexNumber) : uint.Parse(args[2]);
				message.Message = args.Length > 3 ? args[3] : "";
				message.Serialize();
				ReadWriteResult result = queue.Send(message, 1000);
				Console.WriteLine("sent 0x{0:X4} to {1}: {2} ({3} readers)", message.MessageNumber, args[1], result, queue.CurrentReaders);
				return result == ReadWriteResult.Success ? 0 : 1;
			}
			if (args.Length >= 1 && args[0] == "listen")
			{
				P2PMessageQueue queue = new P2PMessageQueue(true, args.Length > 1 ? args[1] : "TmPmToFcQueue", 1024, 10, out createdNew);
				Console.WriteLine("listening on " + queue.QueueName);
				while (true)
				{
					CustomMessage message = new CustomMessage();
					if (queue.Receive(message, 1000) == ReadWriteResult.Success)
					{
						message.DeSerialize();
						Console.WriteLine("received 0x{0:X4} {1}", message.MessageNumber, message.Message.TrimEnd('\0'));
					}
				}
			}
			Console.WriteLine("usage: FieldComputer send <queue> <number> [text] | listen [queue]");
			return 2;
		}
	}
}

// Stand-in for the P2P program's entry point: hosts the RinGOch gateway on 127.0.0.1:<port>
// (args[0], default 8000) until Enter, Ctrl-C or the end of standard input.
using System;
using System.Threading;
using RinGOch;

namespace P2P
{
	class Program
	{
		static void Main(string[] args)
		{
			Node.Install(args.Length > 0 ? int.Parse(args[0]) : 8000);
			HttpServer.StartServer();
			Console.WriteLine("http://127.0.0.1:" + HttpServerSetting.ServerPort + "/index.html (Enter to stop)");

			ManualResetEvent stop = new ManualResetEvent(false);
			Console.CancelKeyPress += delegate(object sender, ConsoleCancelEventArgs e) { e.Cancel = true; stop.Set(); };
			Thread input = new Thread(delegate() { Console.ReadLine(); stop.Set(); });
			input.IsBackground = true;
			input.Start();
			stop.WaitOne();

			HttpServer.StopServer();
		}
	}
}

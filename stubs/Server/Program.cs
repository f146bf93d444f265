// Stands in for the product's servers: starts StubServer on the loopback address and port given.
using System;
using System.IO;
using System.Threading;

namespace LorbeLia.Server
{
	static class Program
	{
		static void Main(string[] args)
		{
			var server = new StubServer(args[0], int.Parse(args[1]), args.Length > 2 ? args[2] : Path.Combine(AppContext.BaseDirectory, "accounts.txt"));
			var done = new ManualResetEvent(false);
			Console.CancelKeyPress += (s, e) => { e.Cancel = true; done.Set(); };
			new Thread(() => { while (Console.In.ReadLine() != null) { } done.Set(); }) { IsBackground = true }.Start();
			Console.WriteLine("Server ready on http://" + args[0] + ":" + args[1] + "/");
			done.WaitOne();
			server.Stop();
		}
	}
}

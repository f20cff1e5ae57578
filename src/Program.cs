using Evergreen.Core;

namespace Evergreen;

/// <summary>The start. The administrator helper that Elevated.RunBatch starts works through its batch with
/// no window; every other launch opens the dashboard.</summary>
public static class Program
{
	[STAThread]
	public static int Main(string[] args)
	{
		var batch = Array.IndexOf(args, "--elevated-batch");
		if (batch >= 0 && batch + 1 < args.Length) return Elevated.HelperMain(args[batch + 1]);
		Demo.Init(args);
		// A screenshot run ends after its captures, so nothing is started that would outlive it.
		if (args.Contains("--shot")) Engine.LongRunning = false;
		var app = new App();
		app.InitializeComponent();
		return app.Run();
	}
}

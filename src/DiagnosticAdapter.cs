using System;

namespace Modest.ModelBasedTesting
{
	/// <summary>
	/// The console is the interface of the implementation under test: stimuli are written to it and
	/// outputs read from standard input, an empty line or end of input meaning no output.
	/// </summary>
	internal sealed class DiagnosticAdapter
	{
		public void Reset()
		{
			Console.WriteLine("Reset the implementation under test.");
		}

		public void Stimulate(string input)
		{
			Console.WriteLine("Input: " + input);
		}

		public string Observe()
		{
			Console.Write("Output: ");
			var output = (Console.ReadLine() ?? "").Trim();
			return output.Length == 0 ? null : output;
		}
	}
}

using Modest.Automaton;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Modest.ModelBasedTesting
{
	/// <summary>
	/// Generates random test cases from an automaton, runs them against the implementation under test
	/// through an adapter and writes the verdicts to an output file.
	/// </summary>
	public static class Controller
	{
		public const string version = "1.0";

		public static void Start(NSHAModel model, int testCaseCount, int maxTestCaseLength, double passProbability, string outputfilePath, string adapterName)
		{
			// A null model has been reported already.
			if (model == null) { return; }
			if ((adapterName ?? "Diagnostic") != "Diagnostic") { throw new ArgumentException("Unknown adapter \"" + adapterName + "\"."); }
			if (passProbability == 0) { passProbability = 0.01; }
			if (outputfilePath == null)
			{
				var desktop = Environment.GetFolderPath(Environment.SpecialFolder.Desktop, Environment.SpecialFolderOption.DoNotVerify);
				outputfilePath = Path.Combine(Directory.CreateDirectory(desktop).FullName, "Outputfile.txt");
			}
			var adapter = new DiagnosticAdapter();
			var random = new Random();
			int passed = 0;
			using (var output = new StreamWriter(outputfilePath))
			{
				for (int number = 1; number <= testCaseCount; number++)
				{
					var trace = new List<string>();
					bool pass = RunTestCase(model, adapter, random, maxTestCaseLength, passProbability, trace);
					if (pass) { passed++; }
					output.WriteLine(number + ": " + string.Join(" ", trace) + (pass ? " pass" : " fail"));
				}
				var summary = passed + " passed, " + (testCaseCount - passed) + " failed";
				output.WriteLine(summary);
				Console.WriteLine(summary);
			}
		}

		/// <summary>
		/// Tracks the set of locations the implementation may be in. Observes where an output is due
		/// or no input is enabled, else applies a random enabled input; fails on an output that no
		/// current location has, or on no output where no current location is quiet.
		/// </summary>
		private static bool RunTestCase(NSHAModel model, DiagnosticAdapter adapter, Random random, int maxTestCaseLength, double passProbability, List<string> trace)
		{
			adapter.Reset();
			var states = Closure(model, new[] { model.InitialLocation });
			for (int steps = 0; maxTestCaseLength <= 0 || steps < maxTestCaseLength; steps++)
			{
				var enabled = model.Transitions.Where(t => states.Contains(t.Source)).ToList();
				var outputs = enabled.Select(t => t.Action).Where(a => a.EndsWith("!")).ToList();
				var inputs = enabled.Select(t => t.Action).Where(a => a.EndsWith("?")).Distinct().ToList();
				if (outputs.Count > 0 || inputs.Count == 0)
				{
					var output = adapter.Observe();
					trace.Add(output ?? "quiescence");
					var quiet = states.Where(s => !enabled.Any(t => t.Source == s && !t.Action.EndsWith("?"))).ToList();
					if (output != null && outputs.Contains(output)) { states = After(model, states, output); }
					else if (output == null && quiet.Count > 0) { states = new HashSet<string>(quiet); }
					else { return false; }
				}
				else
				{
					var input = inputs[random.Next(inputs.Count)];
					adapter.Stimulate(input);
					trace.Add(input);
					states = After(model, states, input);
				}
				if (random.NextDouble() < passProbability) { return true; }
			}
			return true;
		}

		private static HashSet<string> After(NSHAModel model, HashSet<string> states, string action)
		{
			return Closure(model, model.Transitions.Where(t => states.Contains(t.Source) && t.Action == action).Select(t => t.Target));
		}

		/// <summary>
		/// The locations and all that internal transitions reach from them.
		/// </summary>
		private static HashSet<string> Closure(NSHAModel model, IEnumerable<string> locations)
		{
			var states = new HashSet<string>(locations);
			var pending = new Stack<string>(states);
			while (pending.Count > 0)
			{
				var source = pending.Pop();
				foreach (var t in model.Transitions)
				{
					if (t.Source == source && !t.Action.EndsWith("?") && !t.Action.EndsWith("!") && states.Add(t.Target)) { pending.Push(t.Target); }
				}
			}
			return states;
		}
	}
}

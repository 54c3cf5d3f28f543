/*
 * Runs motest.exe under Mono with a fresh temporary folder as its working directory and HOME, and
 * checks its console text and the verdict file it writes. Run hands all of stdin to the child at
 * once, and DiagnosticAdapter reads each line as the implementation's output; once the lines run
 * out, each observation sees quiescence. Spec writes a specification into the folder and returns
 * its bare name, and Output reads a file back from the folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Modest.Executables.Motest.Tests
{
	/// <summary>
	/// Runs motest.exe under Mono as a child process, as users run it, in a folder of its own that
	/// is also its home.
	/// </summary>
	public class MotestTests
	{
		/// <summary>
		/// After coin? the locations are {paid, done}, because tau is internal, so both coffee! and
		/// tea! are allowed there and neither location is quiet.
		/// </summary>
		private const string CoffeeMachine = "// coffee machine\nidle coin? paid\npaid coffee! idle\npaid tau done\ndone tea! idle\n";
		private readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
		/// <summary>
		/// Not readonly: ReportsLoadErrorAndRunsNoTest points it at a copy inside the folder.
		/// </summary>
		private string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "motest.exe");

		private string Run(string input, params string[] args)
		{
			var info = new ProcessStartInfo("mono", "\"" + exe + "\" " + string.Join(" ", args))
			{
				UseShellExecute = false,
				RedirectStandardInput = true,
				RedirectStandardOutput = true,
				RedirectStandardError = true,
				WorkingDirectory = folder,
			};
			// With no -O option, the default file goes to the Desktop under HOME, which is
			// Desktop/Outputfile.txt in the folder.
			info.EnvironmentVariables["HOME"] = folder;
			// Lets Mono resolve referenced assemblies from the test's base directory even when exe
			// is the copied one.
			info.EnvironmentVariables["MONO_PATH"] = AppDomain.CurrentDomain.BaseDirectory;
			using (var process = Process.Start(info))
			{
				process.StandardInput.Write(input);
				// Closing stdin makes later ReadLine calls return null, which Observe treats as no
				// output.
				process.StandardInput.Close();
				// Reading stderr asynchronously while draining stdout keeps a full pipe from
				// blocking the child.
				var error = process.StandardError.ReadToEndAsync();
				var output = process.StandardOutput.ReadToEnd();
				process.WaitForExit();
				return output + error.Result;
			}
		}

		private string Spec(string name, string text)
		{
			File.WriteAllText(Path.Combine(folder, name), text);
			return name;
		}

		private string Output(string name)
		{
			return File.ReadAllText(Path.Combine(folder, name));
		}

		[Fact]
		public void VersionAndHelp()
		{
			Assert.Contains("Version 1.0", Run("", "-version"));
			Assert.Contains("[-A adapterName]", Run("", "-help"));
		}

		[Fact]
		public void UsageErrors()
		{
			// Each usage error is followed by a blank line and the usage text. The following lines
			// reuse c.modest, since each test instance has its own folder.
			Assert.Contains("File \"missing.modest\" not found.\n\nUsage:", Run("", "missing.modest"));
			Assert.Contains("Unknown option \"-Z\".\n\nUsage:", Run("", Spec("c.modest", CoffeeMachine), "-Z"));
			Assert.Contains("Invalid value \"abc\" for option \"-N\".\n\nUsage:", Run("", "c.modest", "-N", "abc"));
			Assert.Contains("Missing value for option \"-O\".\n\nUsage:", Run("", "c.modest", "-O"));
			Assert.Contains("No input file given.\n\nUsage:", Run(""));
		}

		[Fact]
		public void SelectsFormalismByNameOrExtension()
		{
			Spec("c.txt", CoffeeMachine);
			// The .txt extension matches no toolchain, so -I picks one by name, ignoring case.
			// With -M 2, the case stops after coin? and coffee! and passes.
			Assert.Contains("Input: coin?", Run("coffee!\n", "c.txt", "-I", "modest", "--flatten", "-N", "1", "-M", "2", "-O", "out.txt"));
			Assert.Equal("1: coin? coffee! pass\n1 passed, 0 failed\n", Output("out.txt"));
			// Without -I, the toolchain is chosen by extension, which fails for .txt.
			Assert.Contains("Error: No input formalism reads \"c.txt\".", Run("", "c.txt", "-N", "1"));
			Assert.Contains("Unknown input formalism \"Foo\".\n\nUsage:", Run("", "c.txt", "-I", "Foo"));
		}

		[Fact]
		public void ReportsLoadErrorAndRunsNoTest()
		{
			var output = Run("", Spec("bad.modest", "a coin? b\n\na b\n"), "-N", "1");
			Assert.Contains("Error: bad.modest:3: expected 'source action target'.", output);
			// A null model makes Controller return before any stimulus.
			Assert.DoesNotContain("Input:", output);
			// An installation that lacks the automaton plugin beside motest.exe.
			foreach (var file in new[] { "motest.exe", "Modest.Language.dll" }) { File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file), Path.Combine(folder, file)); }
			exe = Path.Combine(folder, "motest.exe");
			Assert.Contains("Error: Could not load component, check your motest installation.", Run("", Spec("c.modest", CoffeeMachine)));
		}

		[Fact]
		public void RunsTestCasesAndWritesVerdicts()
		{
			// With P = 0.000001 an early pass is unlikely, so each case runs four steps: coin?, an
			// output, coin?, an output. Case 1 passes, since tea! is allowed through tau. Case 2
			// fails on milk!.
			var output = Run("coffee!\ntea!\ncoffee!\nmilk!\n", Spec("c.modest", CoffeeMachine), "-N", "2", "-M", "4", "-P", "0.000001", "-O", "out.txt");
			Assert.Contains("Input: coin?", output);
			Assert.Contains("1 passed, 1 failed", output);
			Assert.Equal("1: coin? coffee! coin? tea! pass\n2: coin? coffee! coin? milk! fail\n1 passed, 1 failed\n", Output("out.txt"));
		}

		[Fact]
		public void NoOutputFailsWhereOneIsDueOnly()
		{
			// In case 1 the empty line is quiescence while coffee! is due, so it fails. In case 2,
			// done has no transitions and is quiet, so end of input passes until the length of 4
			// is reached.
			Run("\ncoffee!\n", Spec("q.modest", "idle coin? paid\npaid coffee! done\n"), "-N", "2", "-M", "4", "-P", "0.000001");
			Assert.Equal("1: coin? quiescence fail\n2: coin? coffee! quiescence quiescence pass\n1 passed, 1 failed\n", Output("Desktop/Outputfile.txt"));
		}

		[Fact]
		public void RefusesUnknownAdapter()
		{
			Assert.Contains("Unknown adapter \"Telnet\".\n\nUsage:", Run("", Spec("c.modest", CoffeeMachine), "-A", "Telnet"));
		}
	}
}

/*
 * Runs a command-line model-based testing tool. Main loads two plugin assemblies, parses the
 * arguments into a MotestParams object and passes it to Run. Run either prints version or help
 * text, or builds a model with ProcessParameters and hands it, along with the test settings, to
 * Controller.Start. ProcessParameters picks an input toolchain, loads the input files into an
 * NSHAModel, then pushes that model through a TransformationGraph. Parse errors and most runtime
 * exceptions print usage text, while a MissingComponentException reaches Main and prints an
 * installation message.
 */
using Modest.Automaton;
using Modest.CommandLine;
using Modest.ModelBasedTesting;
using Modest.Modularity;
using Modest.Simulation.SimulationAnalysisToolchain;
using System;
using System.IO;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Runtime.Serialization;

namespace Modest.Executables.Motest
{
	internal sealed class Program
	{
		private static void Main(string[] args)
		{
			// Plugins are loaded before parsing and running, so that the later lookups through
			// Components.Instance in ProcessParameters can find their components.
			Components.Instance.LoadPlugin("Modest.Language.dll");
			Components.Instance.LoadPlugin("Modest.Automaton.dll");
			var toolchain = new Program();
			var parameters = new MotestParams();
			var cmdLineParser = new CommandLineParser(typeof(MotestParams));
			try
			{
				// Parse fills the existing parameters object from args. A ParsingException prints
				// usage text and ends the program, so Run never sees a partly parsed object.
				cmdLineParser.Parse(parameters, args);
			}
			catch (CommandLineParser.ParsingException ex)
			{
				UsageError(ex.Message);
				return;
			}
			try
			{
				// Run rethrows only MissingComponentException past its own filter, so that is the
				// one case that reaches this handler.
				toolchain.Run(parameters);
			}
			catch (MissingComponentException ex)
			{
				Console.Error.WriteLine("Error: Could not load component, check your {0} installation.", Path.GetFileNameWithoutExtension(CommandLineHelper.ExecutableName));
				Console.Error.WriteLine("       Missing component is {0}.", ex.ComponentId.ToString());
			}
		}

		/// <summary>
		/// Prints the given message followed by a short usage summary. It is used both for parse
		/// failures and for exceptions caught in Run.
		/// </summary>
		private static void UsageError(string parsingError)
		{
			Console.WriteLine(parsingError);
			Console.WriteLine();
			Console.WriteLine("Usage: [mono]  motest.exe  path/to/specification  [-N testCaseCount]  [-M maxTestCaseLength]  [-P passProbability]  [-O outputfilePathWithName]");
			Console.WriteLine();
			Console.WriteLine("To print help: [mono]  motest.exe  -help");
			Console.WriteLine("To print version: [mono]  motest.exe  -version");
		}

		/// <summary>
		/// Holds the tool's settings on top of AnalysisParams. Each field appears in the
		/// serialization constructor, in GetObjectData and in Load, so a new field must be added to
		/// all three or copies and deserialized objects will lose it.
		/// </summary>
		[DefaultProperty("InputFile")]
		[Description("Performs simulation and statistical model checking with sound treatment of nondeterminism.")]
		private class MotestParams : AnalysisParams
		{
			public MotestParams() 
				: base()
			{}

			/// <summary>
			/// Clone goes through this constructor.
			/// </summary>
			public MotestParams(MotestParams other) 
				: base(other)
			{}

			/// <summary>
			/// Reads the same keys that GetObjectData writes. A key that is renamed on only one
			/// side makes GetValue throw SerializationException on deserialization.
			/// </summary>
			public MotestParams(SerializationInfo information, StreamingContext context)
				: base(information, context)
			{
				InputFiles = (string[])information.GetValue("inputFiles", typeof(string[]));
				TestCaseCount = information.GetInt32("testCaseCount");
				MaxTestCaseLength = information.GetInt32("maxTestCaseLength");
				PassProbability = information.GetDouble("passProbability");
				OutputfilePath = information.GetString("outputfilePath");
				AdapterName = information.GetString("adapterName");
				InputFormalism = (Guid)information.GetValue("inputFormalism", typeof(Guid));
				Help = information.GetBoolean("help");
				PrintVersion = information.GetBoolean("printVersion");
			}

			/// <summary>
			/// Writes the backing fields directly, so no change notifications or file checks run
			/// here.
			/// </summary>
			public override void GetObjectData(SerializationInfo info, StreamingContext context)
			{
				base.GetObjectData(info, context);
				info.AddValue("inputFiles", inputFiles);
				info.AddValue("testCaseCount", testCaseCount);
				info.AddValue("maxTestCaseLength", maxTestCaseLength);
				info.AddValue("passProbability", passProbability);
				info.AddValue("outputfilePath", outputfilePath);
				info.AddValue("adapterName", adapterName);
				info.AddValue("inputFormalism", inputFormalism);
				info.AddValue("help", help);
				info.AddValue("printVersion", printVersion);
			}

			/// <summary>
			/// Copies through the property setters, so every changed value that has a checked
			/// setter raises OnPropertyChanged, and a new InputFiles array gets its files checked
			/// again. A null argument throws ArgumentNullException, and a different parameter type
			/// throws ArgumentException.
			/// </summary>
			public override void Load(IParameterObject parameters)
			{
				if (parameters == null) { throw new ArgumentNullException("parameters"); }
				var motestParam = parameters as MotestParams;
				if (motestParam == null) { throw new ArgumentException(); }
				this.InputFiles = motestParam.inputFiles;
				this.TestCaseCount = motestParam.testCaseCount;
				this.MaxTestCaseLength = motestParam.maxTestCaseLength;
				this.PassProbability = motestParam.passProbability;
				this.OutputfilePath = motestParam.outputfilePath;
				this.AdapterName = motestParam.adapterName;
				this.InputFormalism = motestParam.InputFormalism;
				this.Help = motestParam.help;
				this.PrintVersion = motestParam.printVersion;
			}

			public override object Clone()
			{
				return new MotestParams(this);
			}

			[Browsable(true)]
			[Category("")]
			[Description("Path of the outputfile.")]
			[Parameter("outputfile-path", Shortcut = "O", Placeholder = "outputPath")]
			public string OutputfilePath
			{
				get { return outputfilePath; }
				set
				{
					// Comparing first means that assigning the current value raises no
					// notification.
					if (outputfilePath != value)
					{
						outputfilePath = value;
						OnPropertyChanged("OutputfilePath");
					}

				}
			}
			private string outputfilePath;

			[Browsable(true)]
			[Category("")]
			[Description("Propability that test case is terminated as passed after a step.")]
			[Parameter("pass-probability", Shortcut = "P", Placeholder = "probability")]
			public double PassProbability
			{
				get { return passProbability; }
				set
				{
					if (passProbability != value)
					{
						passProbability = value;
						OnPropertyChanged("PassProbability");
					}
				}
			}
			private double passProbability;

			[Browsable(true)]
			[Category("")]
			[Description("Specifies the input files.")]
			[Parameter(null, Placeholder = "files")]
			public string[] InputFiles
			{
				get { return inputFiles; }
				set
				{
					// The comparison is by reference, so a new array holding the same paths still
					// counts as a change and triggers the file check.
					if (inputFiles != value)
					{
						inputFiles = value;
						OnPropertyChanged("InputFiles");
					}
				}
			}
			private string[] inputFiles;

			[Browsable(true)]
			[Category("Input")]
			[Description("The input formalism to use. If omitted, the input formalism is selected based on the input file names.")]
			[Parameter("input", Shortcut = "I", Placeholder = "formalism")]
			[InputToolchain]
			public Guid InputFormalism
			{
				get { return inputFormalism; }
				set
				{
					if (inputFormalism != value) 
					{ 
						inputFormalism = value; 
						OnPropertyChanged("InputFormalism");
					} 
				}
			}
			/// <summary>
			/// Guid.Empty means no formalism was given; ProcessParameters then chooses a toolchain
			/// from the file names.
			/// </summary>
			private Guid inputFormalism = Guid.Empty;

            [Browsable(true)]
            [Category("")]
            [Description("The number of test cases to generate and perform. Default: 0 test cases.")]
			[Parameter("test-case-count", Shortcut = "N", Placeholder = "n")]
			public int TestCaseCount
			{
				get { return testCaseCount; }
				set { testCaseCount = value; }
			}
			private int testCaseCount = 0;

			[Browsable(true)]
            [Category("Configuration")]
			[Description("The maximum length of a simulation run, or 0 to specify no maximum length." +
				"If any run exceeds this number of steps and not all properties are decided, simulation is aborted. Default: 0 steps => unlimited.")]
			[Parameter("max-test-case-length", Shortcut = "M", Placeholder = "m")]
			public int MaxTestCaseLength
			{
				get { return maxTestCaseLength; }
				set
				{
					if (maxTestCaseLength != value)
					{
						maxTestCaseLength = value;
						OnPropertyChanged("MaxTestCaseLength");
					}
				}
			}
			private int maxTestCaseLength = 0;

			[Browsable(true)]
			[Category("Configuration")]
			[Description("Name of the adapter that should be used. Default value: Diagnostic")]
			[Parameter("adapter-name", Shortcut = "A")]
			public string AdapterName
			{
				get { return adapterName; }
				set
				{
					adapterName = value;
				}
			}
			private string adapterName;

			[Description("Flag which indicates that the help text of Motest should be printed.")]
			[Parameter("help", Shortcut = "help")]
			public bool Help
			{
				get { return help; }
				set
				{
					help = value;
				}
			}
			private bool help = false;

			[Description("Flag which indicates that the version number of Motest should be printed.")]
			[Parameter("printVersion", Shortcut = "version")]
			public bool PrintVersion
			{
				get { return printVersion; }
				set
				{
					printVersion = value;
				}
			}
			private bool printVersion = false;

			/// <summary>
			/// Keeps the error entry for InputFiles, which is set through this object's indexer, in
			/// step with the files on disk. The loop stops at the first missing or unreadable file,
			/// so only that file is reported. For example, with an existing "a" and a missing "b",
			/// the message names "b". A null array, or one where every file exists and can be read,
			/// clears the entry to null.
			/// </summary>
			protected override void OnPropertyChanged(string propertyName)
			{
				base.OnPropertyChanged(propertyName);
				if (propertyName == "InputFiles")
				{
					bool filesReadable = true;
					if (this.inputFiles != null)
					{
						foreach (string inputFile in this.inputFiles)
						{
							if (!File.Exists(inputFile))
							{
								this["InputFiles"] = "File \"" + inputFile + "\" not found.";
								filesReadable = false;
								break;
							}
							if (!CommandLineHelper.CanReadFile(inputFile))
							{
								this["InputFiles"] = "Cannot read file \"" + inputFile + "\".";
								filesReadable = false;
								break;
							}
						}
					}
					if (filesReadable)
					{
						this["InputFiles"] = null;
					}
				}
			}
		}
        
		/// <summary>
		/// Prints the tool name and Controller.version between blank lines.
		/// </summary>
		private static void PrintVersion()
		{
			Console.WriteLine();
			Console.WriteLine("Motest - A Model-Based Testing Tool for the Modest Modeling Language");
			Console.WriteLine("Version " + Controller.version);
			Console.WriteLine();
		}

        /// <summary>
        /// Prints the full option list with defaults. It is reached only when the help flag is set
        /// and the version flag is not.
        /// </summary>
        private static void PrintHelp()
		{
			Console.WriteLine();
			Console.WriteLine("Motest - A Model-Based Testing Tool for the Modest Modeling Language");
			Console.WriteLine("Version " + Controller.version);
			Console.WriteLine();
			Console.WriteLine("Usage: [mono]  motest.exe  path/to/specification  [-N testCaseCount]  [-M maxTestCaseLength]  [-P passProbability]  [-O outputfilePath]");
			Console.WriteLine();
			Console.WriteLine("[mono]: On GNU/Linux and OS X, Mono is required to run Motest.");
			Console.WriteLine();
			Console.WriteLine("[-N testCaseCount]: Natural number. Is the number of test cases to generate and perform. Default value: 1");
			Console.WriteLine();
			Console.WriteLine("[-M maxTestCaseLength]: Natural number. Is the maximum number of steps a test case can perform. When this limit is reached, the test case terminates as successfull. 0 means no limit. Default value: 0");
			Console.WriteLine();
			// The ToString result depends on the current culture and may use a comma as the
			// decimal separator. Replace turns it into a dot, so the shown default matches the
			// number format expected on the command line.
			Console.WriteLine("[-P passProbability]: Floating-Point Number. Is the probability that a test case is terminated as successfull after performing a step. Default value: " + 0.01.ToString().Replace(',','.') + ".");
			Console.WriteLine();
            Console.WriteLine("[-O outputfilePath]: Path of the outputfile including the filename. Default value: C:\\Users\\Username\\Desktop\\Outputfile.txt" + 
				" for Windows and ~/Desktop/Outputfile.txt for Linux and OS X");			
            Console.WriteLine();
			Console.WriteLine("[-A adapterName]: Name of the adapter to use for communication with an IUT. Default value: Diagnostic");            
            Console.WriteLine();
			Console.WriteLine("Print this help: [mono]  motest.exe  -help");
		}

		/// <summary>
		/// The version flag is checked before help, so when both are given only the version is
		/// printed and no model is loaded.
		/// </summary>
		private void Run(MotestParams parameters)
		{
			if (parameters.PrintVersion) { PrintVersion(); return; }
			if (parameters.Help) { PrintHelp(); return; }
			// Any exception from loading or testing is reported as a usage error, but for
			// MissingComponentException, which the installation handler in Main reports.
			try {
			// The model is built before the other settings are passed along, so load and
			// transformation errors are raised inside this try block.
			Controller.Start(ProcessParameters(parameters), parameters.TestCaseCount, parameters.MaxTestCaseLength, parameters.PassProbability, parameters.OutputfilePath, parameters.AdapterName);
			}	
			catch (Exception e) when (!(e is MissingComponentException)) {
				UsageError(e.Message);
			}
		}
		
		
		/// <summary>
		/// Returns the transformed model, or null when no toolchain is found, loading fails or the
		/// transformation returns nothing.
		/// </summary>
		NSHAModel ProcessParameters(MotestParams parameters)
		{
			IInputToolchain inputToolchain;
			
			if (parameters.InputFormalism == Guid.Empty) {
			    inputToolchain = CommandLineHelper.SelectInputToolchain(parameters.InputFiles);
				} else {
				// The cast assumes the component implements IInputToolchain. If it does not, an
				// InvalidCastException is raised, which Run prints as a usage error.
				inputToolchain = (IInputToolchain)Components.Instance.GetRequired(parameters.InputFormalism);
			}
			
			// No toolchain means no file is opened and no progress display is set up.
			if (inputToolchain == null) { return null; }
			
			IErrorHandler errors = ConsoleOutputHandler.Instance;
			
			// The graph gets a fixed list of step ids. The third entry depends on FlattenModel and
			// is Guid.Empty when that flag is off.
			TransformationGraph tgraph = new TransformationGraph( 
				new Guid[] {
					new Guid("420D1820-C184-4B9C-AD1C-FE9345479D28"), 
					new Guid("938E85C2-166C-4F42-BD1A-AF9B3F6608FC"), 
					parameters.FlattenModel ? new Guid("44BFD4AE-505E-4C93-AB6C-F74C6301C1E7") : Guid.Empty, 
					new Guid("10D9051D-FA26-468F-B138-60F26C729037")
				});
			var tgraphParams = tgraph.GetDefaultParameters();
			
			var cts = new CancellationTokenSource();
			// Ctrl+C cancels the token instead of ending the process, because e.Cancel = true
			// keeps the process alive so the running operations can observe the token.
			Console.CancelKeyPress += (sender, e) => { cts.Cancel(); e.Cancel = true; };
			var operationState = new OperationState(cts.Token, 500);
			operationState.Status = "Initialising...";
			// Splits the progress state into four child states. Index 0 tracks loading and index 1
			// tracks the transformation below.
			var stepOperationState = operationState.Bind(4, 2, 1, 94);
			operationState.BindToConsole();
			var inputParams = inputToolchain.GetDefaultInputParameters();
			
			NSHAModel staModel = null;
			// The loader receives the open streams together with the bare file names, with
			// directories stripped. The "as" cast yields null when the loader returns something
			// that is not an NSHAModel.
			CommandLineHelper.UsingInputStreams(parameters.InputFiles, (streams) =>
				staModel = inputToolchain.Load(inputParams, streams, parameters.InputFiles.Select(p => Path.GetFileName(p)), stepOperationState[0], errors) as NSHAModel);
			// On a failed load, the method waits for a key press before returning null.
			if (staModel == null) { Console.ReadKey(); return null; }		
			
			// Execute returns a collection of models, and only the first one is kept. It is cast
			// to NSHAModel again, so it becomes null if it is of another type.
			var models = tgraph.Execute(staModel, tgraphParams, stepOperationState[1], errors);
			if (models == null) { return null; }
			staModel = models[0] as NSHAModel;
			return staModel;
		}
	}
}

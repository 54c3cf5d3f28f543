// Working replacement for the command-line framework that motest is built on: option parsing into a
// parameter object, input file helpers and console error output.
using Modest.Modularity;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Modest.CommandLine
{
	/// <summary>
	/// Marks a property as a command-line option; a null name marks the positional arguments.
	/// </summary>
	[AttributeUsage(AttributeTargets.Property)]
	public sealed class ParameterAttribute : Attribute
	{
		public ParameterAttribute(string name)
		{
			Name = name;
		}

		public string Name { get; private set; }
		public string Shortcut { get; set; }
		public string Placeholder { get; set; }
	}

	public class CommandLineParser
	{
		private readonly PropertyInfo[] properties;

		public CommandLineParser(Type type)
		{
			properties = type.GetProperties().Where(p => p.IsDefined(typeof(ParameterAttribute), true)).ToArray();
		}

		/// <summary>
		/// `-X` matches a Shortcut and `--name` a Name; every other argument is positional.
		/// </summary>
		public void Parse(object target, string[] args)
		{
			var positional = new List<string>();
			for (int i = 0; i < args.Length; i++)
			{
				if (!args[i].StartsWith("-")) { positional.Add(args[i]); continue; }
				var option = args[i];
				var property = properties.FirstOrDefault(p => Matches(p.GetCustomAttribute<ParameterAttribute>(true), option));
				if (property == null) { throw new ParsingException("Unknown option \"" + option + "\"."); }
				if (property.PropertyType == typeof(bool)) { property.SetValue(target, true); continue; }
				if (++i == args.Length) { throw new ParsingException("Missing value for option \"" + option + "\"."); }
				property.SetValue(target, ParseValue(property, option, args[i]));
			}
			var files = properties.FirstOrDefault(p => p.GetCustomAttribute<ParameterAttribute>(true).Name == null);
			if (files != null) { files.SetValue(target, positional.ToArray()); }
			var errorInfo = target as IDataErrorInfo;
			if (errorInfo != null && !string.IsNullOrEmpty(errorInfo.Error)) { throw new ParsingException(errorInfo.Error); }
		}

		private static bool Matches(ParameterAttribute parameter, string option)
		{
			return option.StartsWith("--") ? option.Substring(2) == parameter.Name : option.Substring(1) == parameter.Shortcut;
		}

		private static object ParseValue(PropertyInfo property, string option, string value)
		{
			if (property.IsDefined(typeof(InputToolchainAttribute), true))
			{
				var toolchain = Components.Instance.GetAll<IInputToolchain>().FirstOrDefault(t => string.Equals(t.Name, value, StringComparison.OrdinalIgnoreCase));
				if (toolchain == null) { throw new ParsingException("Unknown input formalism \"" + value + "\"."); }
				return toolchain.GetType().GUID;
			}
			try
			{
				return Convert.ChangeType(value, property.PropertyType, CultureInfo.InvariantCulture);
			}
			catch (Exception e) when (e is FormatException || e is OverflowException)
			{
				throw new ParsingException("Invalid value \"" + value + "\" for option \"" + option + "\".");
			}
		}

		public class ParsingException : Exception
		{
			public ParsingException(string message)
				: base(message)
			{}
		}
	}

	public static class CommandLineHelper
	{
		public static string ExecutableName
		{
			get { return Path.GetFileName(Assembly.GetEntryAssembly().Location); }
		}

		public static bool CanReadFile(string path)
		{
			try
			{
				using (File.OpenRead(path)) { return true; }
			}
			catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
			{
				return false;
			}
		}

		/// <summary>
		/// The registered toolchain whose file extension every file has; with none, an error naming
		/// the files is written and null returned.
		/// </summary>
		public static IInputToolchain SelectInputToolchain(string[] files)
		{
			if (files.Length == 0) { throw new ArgumentException("No input file given."); }
			var toolchain = Components.Instance.GetAll<IInputToolchain>().FirstOrDefault(t =>
				files.All(f => string.Equals(Path.GetExtension(f), t.FileExtension, StringComparison.OrdinalIgnoreCase)));
			if (toolchain == null) { Console.Error.WriteLine("Error: No input formalism reads \"" + string.Join("\", \"", files) + "\"."); }
			return toolchain;
		}

		public static void UsingInputStreams(string[] files, Action<Stream[]> action)
		{
			var streams = new List<Stream>();
			try
			{
				foreach (var file in files) { streams.Add(File.OpenRead(file)); }
				action(streams.ToArray());
			}
			finally
			{
				streams.ForEach(s => s.Dispose());
			}
		}
	}

	public sealed class ConsoleOutputHandler : IErrorHandler
	{
		public static readonly ConsoleOutputHandler Instance = new ConsoleOutputHandler();

		public void Error(string message)
		{
			Console.Error.WriteLine("Error: " + message);
		}
	}
}

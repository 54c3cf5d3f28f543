// Plain stand-in for the specification-language front end that motest loads as Modest.Language.dll:
// each line of a specification is one transition, `source action target`; `//` lines are comments.
using Modest.Automaton;
using Modest.Modularity;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace Modest.Language
{
	[Guid("0D988EDE-2396-4480-ACD4-F33FBF5CF3C4")]
	public sealed class ModestInputToolchain : IInputToolchain
	{
		public string Name
		{
			get { return "Modest"; }
		}

		public string FileExtension
		{
			get { return ".modest"; }
		}

		public object GetDefaultInputParameters()
		{
			return null;
		}

		/// <summary>
		/// The first transition's source is the initial location. A line of another shape is
		/// reported and null returned.
		/// </summary>
		public object Load(object parameters, Stream[] streams, IEnumerable<string> fileNames, OperationState state, IErrorHandler errors)
		{
			var model = new NSHAModel();
			var names = fileNames.ToArray();
			for (int i = 0; i < streams.Length; i++)
			{
				var lines = new StreamReader(streams[i]).ReadToEnd().Split('\n');
				for (int number = 1; number <= lines.Length; number++)
				{
					var line = lines[number - 1].Trim();
					if (line.Length == 0 || line.StartsWith("//")) { continue; }
					var words = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
					if (words.Length != 3)
					{
						errors.Error(names[i] + ":" + number + ": expected 'source action target'.");
						return null;
					}
					if (model.InitialLocation == null) { model.InitialLocation = words[0]; }
					model.Transitions.Add(new Transition(words[0], words[1], words[2]));
				}
			}
			return model;
		}
	}
}

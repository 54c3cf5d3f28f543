// Working replacement for the automaton model that motest tests against, and plain stand-ins for the
// four transformation steps that Program chains: the plain front end already makes a single flat
// automaton, so each step returns the model it is given.
using Modest.Modularity;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Modest.Automaton
{
	/// <summary>
	/// An automaton: an initial location and labelled transitions. A label ending in `?` is an
	/// input, in `!` an output, anything else internal.
	/// </summary>
	public sealed class NSHAModel
	{
		public string InitialLocation { get; set; }
		public List<Transition> Transitions { get; } = new List<Transition>();
	}

	public sealed class Transition
	{
		public Transition(string source, string action, string target)
		{
			Source = source;
			Action = action;
			Target = target;
		}

		public string Source { get; }
		public string Action { get; }
		public string Target { get; }
	}

	public abstract class PassThroughStep : ITransformation
	{
		public object Transform(object model, IErrorHandler errors)
		{
			return model;
		}
	}

	[Guid("420D1820-C184-4B9C-AD1C-FE9345479D28")]
	public sealed class FirstStep : PassThroughStep {}

	[Guid("938E85C2-166C-4F42-BD1A-AF9B3F6608FC")]
	public sealed class SecondStep : PassThroughStep {}

	[Guid("44BFD4AE-505E-4C93-AB6C-F74C6301C1E7")]
	public sealed class FlattenStep : PassThroughStep {}

	[Guid("10D9051D-FA26-468F-B138-60F26C729037")]
	public sealed class LastStep : PassThroughStep {}
}

// Working replacement for the component framework that motest is built on: the plugin registry,
// the input-toolchain and transformation contracts, and the transformation chain.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Threading;

namespace Modest.Modularity
{
	public sealed class Components
	{
		public static readonly Components Instance = new Components();
		private readonly Dictionary<Guid, Type> types = new Dictionary<Guid, Type>();

		/// <summary>
		/// Registers every exported class of the named assembly that carries a Guid attribute. A
		/// missing file is skipped; the missing component is reported when it is needed.
		/// </summary>
		public void LoadPlugin(string fileName)
		{
			var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, fileName);
			if (!File.Exists(path)) { return; }
			foreach (var type in Assembly.Load(AssemblyName.GetAssemblyName(path)).GetExportedTypes())
			{
				if (type.IsClass && type.IsDefined(typeof(GuidAttribute), false)) { types[type.GUID] = type; }
			}
		}

		public object GetRequired(Guid id)
		{
			Type type;
			if (!types.TryGetValue(id, out type)) { throw new MissingComponentException(id); }
			return Activator.CreateInstance(type);
		}

		public IEnumerable<T> GetAll<T>()
		{
			return types.Values.Where(t => typeof(T).IsAssignableFrom(t)).Select(t => (T)Activator.CreateInstance(t));
		}
	}

	public class MissingComponentException : Exception
	{
		public MissingComponentException(Guid componentId)
			: base("Missing component " + componentId + ".")
		{
			ComponentId = componentId;
		}

		public Guid ComponentId { get; private set; }
	}

	public interface IParameterObject : ICloneable, ISerializable
	{
		void Load(IParameterObject parameters);
	}

	public interface IErrorHandler
	{
		void Error(string message);
	}

	public interface IInputToolchain
	{
		string Name { get; }
		string FileExtension { get; }
		object GetDefaultInputParameters();
		object Load(object parameters, Stream[] streams, IEnumerable<string> fileNames, OperationState state, IErrorHandler errors);
	}

	/// <summary>
	/// Marks a Guid parameter whose command-line value names a registered input toolchain.
	/// </summary>
	[AttributeUsage(AttributeTargets.Property)]
	public sealed class InputToolchainAttribute : Attribute
	{
	}

	public class OperationState
	{
		private readonly int reportInterval;
		private string status;
		private bool boundToConsole;

		public OperationState(CancellationToken token, int reportInterval)
		{
			CancellationToken = token;
			this.reportInterval = reportInterval;
		}

		public CancellationToken CancellationToken { get; private set; }

		public string Status
		{
			get { return status; }
			set
			{
				status = value;
				if (boundToConsole) { Console.WriteLine(status); }
			}
		}

		/// <summary>
		/// One child state a weight, each sharing this state's cancellation token.
		/// </summary>
		public OperationState[] Bind(params int[] weights)
		{
			return weights.Select(w => new OperationState(CancellationToken, reportInterval)).ToArray();
		}

		public void BindToConsole()
		{
			boundToConsole = true;
			Console.WriteLine(status);
		}
	}

	public interface ITransformation
	{
		object Transform(object model, IErrorHandler errors);
	}

	public class TransformationGraph
	{
		private readonly Guid[] steps;

		public TransformationGraph(Guid[] steps)
		{
			this.steps = steps;
		}

		/// <summary>
		/// The steps that are not Guid.Empty, in order.
		/// </summary>
		public Guid[] GetDefaultParameters()
		{
			return steps.Where(step => step != Guid.Empty).ToArray();
		}

		/// <summary>
		/// Applies each step to the model in turn; a step that yields null makes the result null.
		/// </summary>
		public object[] Execute(object model, Guid[] steps, OperationState state, IErrorHandler errors)
		{
			foreach (var step in steps)
			{
				state.CancellationToken.ThrowIfCancellationRequested();
				model = ((ITransformation)Components.Instance.GetRequired(step)).Transform(model, errors);
				if (model == null) { return null; }
			}
			return new[] { model };
		}
	}
}

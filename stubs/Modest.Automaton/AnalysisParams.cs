// Working replacement for the analysis-toolchain parameter base that motest's options derive from:
// change notification, per-property validation messages and the --flatten option.
using Modest.CommandLine;
using Modest.Modularity;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.Serialization;

namespace Modest.Simulation.SimulationAnalysisToolchain
{
	public abstract class AnalysisParams : IParameterObject, IDataErrorInfo, INotifyPropertyChanged
	{
		private readonly Dictionary<string, string> errors = new Dictionary<string, string>();
		private bool flattenModel;

		protected AnalysisParams()
		{}

		protected AnalysisParams(AnalysisParams other)
		{
			flattenModel = other.flattenModel;
			Load(other);
		}

		protected AnalysisParams(SerializationInfo information, StreamingContext context)
		{
			flattenModel = information.GetBoolean("flattenModel");
		}

		public event PropertyChangedEventHandler PropertyChanged;

		public virtual void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			info.AddValue("flattenModel", flattenModel);
		}

		public abstract void Load(IParameterObject parameters);

		public abstract object Clone();

		protected virtual void OnPropertyChanged(string propertyName)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}

		/// <summary>
		/// The validation message of a property; assigning null clears it.
		/// </summary>
		public string this[string propertyName]
		{
			get
			{
				string message;
				errors.TryGetValue(propertyName, out message);
				return message;
			}
			protected set
			{
				if (value == null) { errors.Remove(propertyName); }
				else { errors[propertyName] = value; }
			}
		}

		public string Error
		{
			get { return string.Join(" ", errors.Values); }
		}

		[Description("Flatten the model before testing")]
		[Parameter("flatten")]
		public bool FlattenModel
		{
			get { return flattenModel; }
			set
			{
				if (flattenModel != value)
				{
					flattenModel = value;
					OnPropertyChanged("FlattenModel");
				}
			}
		}
	}
}

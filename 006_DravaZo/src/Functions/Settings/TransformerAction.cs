using DravaZo.Integrations;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace DravaZo.Functions.Settings
{
	/// <summary>
	/// Base of a transformer row: reads a value from FromPath of the message (or variable text) named by
	/// FromSetting/FromDirection, and hands it to SetTheToValue.
	/// </summary>
	[Serializable]
	public abstract class TransformerAction : ITransformerAction, INotifyPropertyChanged
	{
		private string fromPath;
		private Guid fromSetting;
		private MessageSourceDirection fromDirection;
		private MessageTypes fromType;
		private bool isHighlighted;

		[field: NonSerialized]
		public event PropertyChangedEventHandler PropertyChanged;

		protected void NotifyPropertyChanged(string propertyName)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}

		public string FromPath { get => fromPath; set { fromPath = value; NotifyPropertyChanged(nameof(FromPath)); } }

		public Guid FromSetting { get => fromSetting; set { fromSetting = value; NotifyPropertyChanged(nameof(FromSetting)); } }

		public MessageSourceDirection FromDirection { get => fromDirection; set { fromDirection = value; NotifyPropertyChanged(nameof(FromDirection)); } }

		public MessageTypes FromType { get => fromType; set { fromType = value; NotifyPropertyChanged(nameof(FromType)); } }

		public Dictionary<string, string> FromNamespaces { get; set; }

		[JsonIgnore]
		[AiIgnore]
		public bool IsHighlighted { get => isHighlighted; set { isHighlighted = value; NotifyPropertyChanged(nameof(IsHighlighted)); } }

		[JsonIgnore]
		[AiIgnore]
		public int IndentDepth { get; set; }

		[JsonIgnore]
		[AiIgnore]
		public int Index { get; set; }

		[JsonIgnore]
		[AiIgnore]
		public virtual string Description => ToString();

		[JsonIgnore]
		public abstract string TransformerName { get; }

		public abstract void SetTheToValue(WorkflowInstance workflowInstance, string fromValue);

		public virtual void Process(WorkflowInstance workflowInstance)
		{
			SetTheToValue(workflowInstance, GetTheFromValue(workflowInstance));
		}

		public virtual void Prepare(WorkflowInstance workflowInstance)
		{
		}

		public virtual void PrepareItteration(WorkflowInstance workflowInstance)
		{
		}

		public virtual ITransformerAction Clone()
		{
			return (ITransformerAction)MemberwiseClone();
		}

		public virtual void Highlight(string text, MessageSourceDirection direction, Guid setting)
		{
			IsHighlighted = HighlightTextValue(FromPath, FromSetting, FromDirection, text, direction, setting);
		}

		/// <summary>
		/// True when the path (or the variable text) refers to the text the user selected in the given message.
		/// </summary>
		protected bool HighlightTextValue(string path, Guid pathSetting, MessageSourceDirection pathDirection, string text, MessageSourceDirection direction, Guid setting)
		{
			if (string.IsNullOrEmpty(path) || string.IsNullOrEmpty(text) || pathDirection != direction)
				return false;
			if (direction != MessageSourceDirection.variable && pathSetting != setting)
				return false;
			return path.IndexOf(text, StringComparison.InvariantCultureIgnoreCase) > -1;
		}

		public string GetTheFromValue(WorkflowInstance workflowInstance)
		{
			return GetTheValue(workflowInstance, FromPath, FromSetting, FromDirection, FromNamespaces);
		}

		public static string GetTheValue(WorkflowInstance workflowInstance, string path, Guid setting, MessageSourceDirection direction)
		{
			return GetTheValue(workflowInstance, path, setting, direction, null);
		}

		/// <summary>
		/// The variable direction gives the text with its ${variables} processed; otherwise the value at the
		/// path of the message of that setting and direction. A row without a path gives an empty value.
		/// </summary>
		public static string GetTheValue(WorkflowInstance workflowInstance, string path, Guid setting, MessageSourceDirection direction, Dictionary<string, string> namespaces)
		{
			if (string.IsNullOrEmpty(path))
				return string.Empty;
			return MessageFilters.MessageFilter.GetTheValue(workflowInstance, path, setting, direction, namespaces);
		}
	}

	/// <summary>
	/// A transformer row whose value can be formatted (encoding, case, truncation, padding, replace ...).
	/// </summary>
	[Serializable]
	public abstract class TransformerActionWithFormatting : TransformerAction, IValueCanBeFormatted
	{
		[JsonIgnore]
		[AiIgnore]
		public int Start { get; set; }

		[JsonIgnore]
		[AiIgnore]
		public int End { get; set; }

		public Encodings Encoding { get; set; }

		public string Format { get; set; }

		[JsonIgnore]
		[AiIgnore]
		public bool hasFormat => !string.IsNullOrEmpty(Format);

		[JsonIgnore]
		[AiIgnore]
		public bool IsActivityBinding { get; set; }

		public TextFormats TextFormat { get; set; }

		public Truncation Truncation { get; set; }

		[DefaultValue(50)]
		public int TruncationLength { get; set; } = 50;

		public int PaddingLength { get; set; }

		public string Replace { get; set; }

		public string ReplaceWith { get; set; }

		public string Remove { get; set; }

		public string Lookup { get; set; }
	}
}

/*
 * Plain data types for validation results and grouped message highlighters: ValidationResult ties
 * a highlighter's result to a field, part and path, ValidationOutcome gathers ValidationError
 * entries with a profile and overall validity, and HighlightersCollection is a named list of
 * highlighters.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace DravaZo.MessageHighlighters
{
    public class ValidationResult
    {
        public MessageHighlighter MessageHighlighter { get; set; }
        public bool Result { get; set; }
        public string FieldName { get; set; }
        public BasePart Part { get; set; }
        public string Path { get; set; }
    }

    public class ValidationOutcome
    {
        /// <summary>
        /// Starts as an empty list, so errors can be added without a null check.
        /// </summary>
        public List<ValidationError> Errors { get; set; } = new List<ValidationError>();
        public string Profile { get; set; }
        public bool IsValid { get; set; }
    }

    public class ValidationError
    {
        public string Path { get; set; }
        public string Reason { get; set; }
    }

    [System.Serializable]
    public class HighlightersCollection : INotifyPropertyChanged
    {
        private string description;

        public HighlightersCollection()
        {
            Highlighters = new List<MessageHighlighter>();
        }
        public string Name { get; set; }
        /// <summary>
        /// Only Description raises PropertyChanged; Name and Highlighters do not.
        /// </summary>
        public string Description { get { return description; } set { description = value; if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs("Description")); } }

        public List<MessageHighlighter> Highlighters { get; set; }

        public override string ToString()
        {
            // Returns Description, which is null until it is set.
            return Description;
        }
        public event PropertyChangedEventHandler PropertyChanged;
    }

}

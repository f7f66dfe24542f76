/*
 * Component node of the message tree. Its text is split on the message's subcomponent separator
 * into SubComponent children, keyed by 1-based position strings, but only when there are two or
 * more pieces. Path lookups and path selection descend into those children. Path selection
 * converts the child's position to one relative to the component. ToString rebuilds the text by
 * joining the children again. The IHL7Component methods load the children on demand, and the
 * debugger display and proxy show a path, a description and the text.
 */
using DravaZo.Integrations;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace DravaZo
{
    [DebuggerDisplay("{DebuggerDisplay,nq}")]
    [DebuggerTypeProxy(typeof(ComponentDebuggingProxy))]
    public class Component : BasePart, IHL7Component, IHL7Part
    {

        public Component(string text, BasePart parent, string locationCode, int index, int documentLocation, HL7Descriptions.XBasePart xPart)
          : base(text,  parent,  locationCode,  index,  documentLocation,  xPart)
        {
            // Overrides any start adjustment made by the base Initialize with the raw offset that
            // was passed in.
            LocationOfFirstCharacter = documentLocation;
        }
        private string DebuggerDisplay
        {
            get
            {
                string path = GetPath();
                string description = "";
                string debugString = "                                                            ";
                if (this.XPart != null)
                {
                    // The description is truncated to at least 12 characters, or 27 minus the path
                    // length when that is larger. The padding then shrinks as path and description
                    // grow. For example, a 10-character path and a 17-character description keep
                    // 60 - (int)(27 * 0.85) = 38 characters before "  =".
                    description = Helpers.TruncateString(this.XPart.Description, Math.Max(27 - GetPath().Length, 12));
                }
                return path + "(" + (description + ") " + debugString).Substring(0, 60 - (int)((path.Length + description.Length) * 0.85)) + "  =" + this.Text ;
            }
        }
        public override void Reload()
        {
            base.Reload();
        }

        protected override void LoadChildParts()
        {
            // HasChildren is true only when splitting produced two or more pieces; otherwise the
            // dictionary is empty.
            SubComponents = GetSubComponents(this);
            HasChildren = SubComponents.Count > 0;
            ChildParts = SubComponents.Values.Cast<BasePart>().ToList(); 

        }
        public Dictionary<string, SubComponent> SubComponents { get; set; }

        public SubComponent CurrentSubComponent{
            get
            {
                return (SubComponent)CurrentChildPart;
            }
        }

        public override string GetCurrentPath()
        {
            if (CurrentChildPart != null)
            {
                return LocationCode + "." + CurrentChildPart.GetCurrentPath();
            }
            else
            {
                return LocationCode;
            }
        }

        public override string GetPath()
        {
            string parentText = "";
            if (this.Parent != null)
            {
                parentText = this.Parent.GetPath();
            }
            return parentText + "." + LocationCode;
        }

        public override string GetDescriptionName()
        {
            if (this.Parent == null)
            {
                return "";
            }
            return this.Parent.GetDescriptionName();

        }

        public string[] SplitComponentsIntoSubComponents(string text)
        {
            return Split(text, Message.SubComponentSeperator);
        }

        public Dictionary<string, SubComponent> GetSubComponents(Component component)
        {
            return GetSubComponents(component.Text);
        }

        /// <summary>
        /// Only two or more pieces create subcomponents, so GetUpperBound(0) &gt; 0 is required.
        /// For example, "a&amp;bc&amp;" split on "&amp;" gives "a", "bc" and "", keyed "1", "2" and
        /// "3", with offsets 0, 2 and 5. Each offset steps past the previous piece and one
        /// separator.
        /// </summary>
        public Dictionary<string, SubComponent> GetSubComponents(string text)
        {
            var returnList = SplitComponentsIntoSubComponents(text);

            // Subcomponents are only created when there is more than one
            Dictionary<string, SubComponent> subComponents = new Dictionary<string, SubComponent>();

            if (returnList.GetUpperBound(0) > 0)
            {
                int i = 0;
                int locationIndex = 0;
                foreach (string a in returnList)
                {
                    SubComponent SubComponent = new SubComponent(a, this, (i+1).ToString(), i, locationIndex, GetDefinitionByIndex(i));
                    subComponents.Add((i+1).ToString(), SubComponent);
                    i++;
                    locationIndex += a.Length+1;
                }

            }
            return subComponents;

        }

        /// <summary>
        /// Returns null unless the path names a subcomponent. When the path ends at the
        /// subcomponent level, the lookup result is returned as is, even if it is null; otherwise
        /// the search continues inside the subcomponent.
        /// </summary>
        public override BasePart GetPart(PathSplitter path)
        {

            Load();
            if (!string.IsNullOrEmpty(path.SubComponent))
            {
                var subComponent = GetSubComponent(path);
                if (path.PathTerminationPoint == PathTypes.SubComponent) { return subComponent; }
                if(subComponent != null)
                {
                    BasePart returnPart = subComponent.GetPart(path);
                    if (returnPart != null)
                    {
                        return returnPart;
                    }
                }

            }
            return null;
        }

        public BasePart GetSubComponent(PathSplitter path)
        {
            // SubComponents must already be loaded, since ContainsKey on a null dictionary throws.
            // Callers run Load first.
            if (SubComponents.ContainsKey(path.SubComponent))
            {
                return SubComponents[path.SubComponent];
            }
            return null;
        }

        /// <summary>
        /// Selects the named subcomponent, which raises the current-part notifications. The child's
        /// position is shifted by the subcomponent's offset to become component-relative; for
        /// example, a child start of 2 in a subcomponent at 5 gives 7. When the child gives no
        /// position, the whole subcomponent's span is returned.
        /// </summary>
        public override PositionInTheDocument SetCurrentPath(PathSplitter path)
        {
            Load();
            if (!string.IsNullOrEmpty(path.SubComponent))
            {
                CurrentChildPart = GetSubComponent(path);
                if (CurrentChildPart != null)
                {
                    PositionInTheDocument pd = CurrentChildPart.SetCurrentPath(path);
                    if (pd != null)
                    {
                        pd.Start = pd.Start + CurrentSubComponent.LocationOfFirstCharacter;
                        return pd;
                    }
                    else
                    {
                        return new PositionInTheDocument(CurrentSubComponent.LocationOfFirstCharacter, CurrentSubComponent.Text.Length);
                    }
                }
            }
            return null;
        }
        public override string ToString()
        {
            string text = "";

            // Joins the children, each followed by the separator, then drops the final character.
            // "a", "bc" and "" give "a&bc&&", which becomes "a&bc&" and matches the original text.
            // The trim removes one character, which assumes a one-character separator.
            if (SubComponents != null && SubComponents.Count > 0)
            {
                foreach (var subComponent in ChildParts)
                {
                    if (subComponent.HasChildren)
                    {
                        text = text + subComponent.ToString() + Message.SubComponentSeperator;
                    }
                    else
                    {
                        text = text + subComponent.Text + Message.SubComponentSeperator;
                    }
                }
            }
            else
            {
                // Before loading, or without subcomponents, the stored text is used; a trailing
                // separator on it is also trimmed below.
                text = Text;
            }

            if (text.EndsWith(Message.SubComponentSeperator, StringComparison.Ordinal))
            {
                text = text.Substring(0, text.Length-1);
            }
            return text;
        }
        #region IHL7Components
        public IHL7SubComponents GetSubComponents()
        {
            Load();
            return new SubComponents(SubComponents.Values.ToList<IHL7SubComponent>());
        }

        public IHL7SubComponent GetSubComponent(int subComponentLocation)
        {
            Load();
            string locationCode = subComponentLocation.ToString();
            return GetSubComponent(locationCode);
        }

        public IHL7SubComponent GetSubComponent(string locationCode)
        {
            Load();
            if (SubComponents.ContainsKey(locationCode))
            {
                return (IHL7SubComponent)SubComponents[locationCode];
            }
            return null;
        }

        /// <summary>
        /// Encodes the text with Helpers.HL7Encode, then sets it the same quiet way as
        /// IHL7Part.SetText.
        /// </summary>
        public void SetTextEncoded(string text)
        {
            ((IHL7Part)this).SetText(Helpers.HL7Encode(text));
        }

        /// <summary>
        /// Updates this text and the ancestors' texts without events or a position update. The
        /// existing subcomponents are not rebuilt here.
        /// </summary>
        void IHL7Part.SetText(string text)
        {
            SetTextQuietly(text);
            RebuildParentTextQuietly();
        }

        /// <summary>
        /// A component with no subcomponents holds its whole value in position 1, so position 1
        /// returns the text and any other position returns "".
        /// </summary>
        public string GetSubComponentValue(int subComponentLocation)
        {
            IHL7SubComponent subComponent = GetSubComponent(subComponentLocation);
            if(subComponent != null)
            {
                return subComponent.Text;
            }else{
                if(subComponentLocation == 1)
                {
                    return Text;
                }
                else
                {
                    return "";
                }
            }
      
        }

        #endregion
    }
    #region debugging
    /// <summary>
    /// Shown by the debugger in place of a Component's own members: text, code, subcomponents and
    /// description.
    /// </summary>
    public class ComponentDebuggingProxy
    { 
        /// <summary>
        /// Hidden so the debugger shows only the summary properties below, not the full wrapped
        /// object.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public Component BaseType {get;set;}
        public ComponentDebuggingProxy(Component basetype){
            BaseType = basetype;
        }
        public string Text {
            get
            {
                return BaseType.Text;
            }
        }
        public string LocationCode
        {
            get
            {
                return BaseType.LocationCode;
            }
        }
        public System.Collections.Generic.ICollection<IHL7SubComponent> DebugHelperComponents
        {
            get
            {
                return BaseType.GetSubComponents();
            }
        }
        public string DebugHelperDescription
        {
            get
            {
                if(BaseType.XPart != null){
                    return BaseType.XPart.Description;
                }
                else
                {
                    return "Unavailable";
                }
            }
        }
    }
    #endregion
}

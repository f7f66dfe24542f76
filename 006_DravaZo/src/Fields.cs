/*
 * Represents one field of a parsed HL7 message as a node in the part tree. Its text is split
 * lazily on the message's component separator into Component children, keyed by 1-based position
 * strings. PathSplitter paths are resolved down through those components, and each component's
 * start offset is added so positions stay relative to the field. Most lookups call Load first so
 * Components is filled before it is read. Related repeats are found by scanning the parent's
 * children for the same RepeatGroup. FieldDebuggingProxy shows a field to the debugger, and Fields
 * joins a list of fields with "|".
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using DravaZo.HL7Descriptions;
using DravaZo.Integrations;

namespace DravaZo;

[DebuggerDisplay("{DebuggerDisplay,nq}")]
[DebuggerTypeProxy(typeof(FieldDebuggingProxy))]
public class Field : BasePart, IHL7Field
{
    public Field(string text, BasePart parent, string locationCode, int index, int documentLocation,
        XBasePart xPart) : base(text, parent, locationCode, index, documentLocation, xPart)
    {
    }

    private string DebuggerDisplay
    {
        get
        {
            string s = GetPath();
            string temp = "";
            string blanks = "                                                            ";
            if (XPart != null)
            {
                // The description gets 27 characters minus the path length, but never fewer than
                // 12; for the path "PID-3" (5 characters) that leaves 22.
                temp = Helpers.TruncateString(XPart.Description,
                    Math.Max(27 - GetPath().Length, 12));
            }

            // Pads the path and description so "=" lands near a fixed column: with s and temp each
            // 10 characters, 60 - (int)(20 * .85) = 43 characters of temp, ") " and blanks are
            // kept.
            return s + "(" + (temp + ") " + blanks)[..(60 - (int)((s.Length + temp.Length) * .85))] + "  =" + Text;
        }
    }

    protected override void LoadChildParts()
    {
        // ChildParts is filled from the same Component objects, so generic BasePart navigation and
        // the keyed dictionary share instances.
        Components = GetComponents(this);

        HasChildren = Components.Count > 0;
        ChildParts = Components.Values.Cast<BasePart>().ToList();
    }

    public Dictionary<string, Component> Components { get; set; }


    public Component CurrentComponent => (Component)CurrentChildPart;

    public override string GetCurrentPath()
    {
        return CurrentChildPart != null ? LocationCode + "." + CurrentChildPart.GetCurrentPath() : LocationCode;
    }

    public override string GetPath()
    {
        string s = "";
        if (Parent != null) s = Parent.GetPath();

        return s + "-" + LocationCode;
    }

    public bool IsRepeatField => LocationCode.Contains('[');

    public bool IsFieldRepeated { get; set; }

    public override string GetDescriptionName()
    {
        if (Parent == null) return Index.ToString();

        return Parent.GetDescriptionName() + "." + (Index + 1);
    }

    public string[] SplitFieldsIntoComponents(string field)
    {
        return Split(field, Message.ComponentSeperator);
    }

    public Dictionary<string, Component> GetComponents(Field field)
    {
        return GetComponents(field.Text);
    }

    public Dictionary<string, Component> GetComponents(string text)
    {
        // A field whose text is exactly the separator text gets no components.
        if (text == Message.SeperatorText) return new Dictionary<string, Component>();

        string[] componentStrings = SplitFieldsIntoComponents(text);


        var compomentreturn = new Dictionary<string, Component>();
        // Components are built only for two or more pieces, or for a single piece holding a
        // subcomponent separator; a plain value leaves the dictionary empty and HasChildren false.
        if (componentStrings.GetUpperBound(0) > 0 || componentStrings[0].Contains(Message.SubComponentSeperator))
        {
            int i = 0;
            int componentStart = 0; //offset for next piece.
            foreach (string s in componentStrings) //iterate though building new components
            {
                var sInt = (i + 1).ToString();
                // When the message is not shown and a component already exists at this key, that
                // object is reset and reinitialised rather than replaced, so existing references
                // to it stay valid.
                if (!Message.GetIsShown() && Components != null && Components.ContainsKey(sInt))
                {
                    var newComponent = Components[sInt];
                    newComponent.IsLoaded = false;
                    newComponent.Initialize(s, this, (i + 1).ToString(), i, componentStart, null);
                    compomentreturn.Add(sInt, newComponent);
                }
                else
                {

                    var newComponent = new Component(s, this, (i + 1).ToString(), i, componentStart, GetDefinitionByIndex(i));
                    compomentreturn.Add(sInt, newComponent);
                }


                i++;
                // The extra 1 skips the separator: "A^BC^D" gives start offsets 0, 2 and 5.
                componentStart += s.Length + 1;
            }
        }

        return compomentreturn;
    }

    public override BasePart? GetPart(PathSplitter path)
    {
        Load();
        if (!String.IsNullOrEmpty(path.Component))
        {
            var returnItem = GetComponent(path);
            if (path.PathTerminationPoint == PathTypes.Component)
            {
                return returnItem;
            }

            if (returnItem != null)
            {
                var temp = returnItem.GetPart(path);
                if (temp != null)
                {
                    return temp; //the last component level. return the subcomponet level
                }
                // A component without subcomponents still answers a request for subcomponent "1"
                // by returning itself.
                if (path.SubComponent == "1")
                {
                    //last components defaults to sub component 1
                    return returnItem;
                }
            }
        }

        return null;
    }

    public BasePart? GetComponent(PathSplitter path)
    {
        return Components.ContainsKey(path.Component) ? Components[path.Component] : null;
    }

    public IHL7Component? GetComponent(int componentLocation)
    {
        Load();
        string replacement = componentLocation.ToString();

        return GetComponent(replacement);
    }
    public IHL7Component? GetComponent(int componentLocation, int repeatIndex)
    {
        Load();
        string replacement = componentLocation.ToString();
        // GetComponent(2, 3) looks up the key "2[3]", while GetComponent(2, 1) looks up plain "2".
        if (repeatIndex > 1) //repeat index is 1 based. Repeat Index 1 = no []
        {
            replacement = replacement + "[" + repeatIndex + "]";

        }

        return GetComponent(replacement);
    }

    public IHL7Component? GetComponent(string locationCode)
    {
        Load();
        return Components.ContainsKey(locationCode) ? Components[locationCode] : null;
    }

    public override PositionInTheDocument SetCurrentPath(PathSplitter path)
    {
        Load();
        if (!string.IsNullOrEmpty(path.Component))
        {
            CurrentChildPart = GetComponent(path);
            if (CurrentChildPart != null)
            {
                var returnItem = CurrentChildPart.SetCurrentPath(path);
                if (returnItem != null)
                {
                    // The component returns a position relative to itself, so its own start offset
                    // is added to make the position relative to this field.
                    returnItem.Start += CurrentComponent.LocationOfFirstCharacter;
                    return returnItem;
                }
                else
                {
                    // With no deeper position, the whole component span is returned.
                    return new PositionInTheDocument(CurrentComponent.LocationOfFirstCharacter, CurrentComponent.Text.Length);
                }
            }
        }

        return null;
    }

    public bool IsHeader => LocationCode == "";
    public string RepeatGroup { set; get; }

    public List<Field> GetRelatedRepeatField()
    {
        return GetRelatedRepeatField(true);
    }
    /// <summary>
    /// Every child of the parent is cast to Field. The current field is recognised by its
    /// LocationCode. The parameterless overload above excludes it, but GetRelatedRepeatFields()
    /// passes false and so includes it.
    /// </summary>
    public List<Field> GetRelatedRepeatField(bool excludeCurrent)
    {
        var returnItems = new List<Field>();

        if (Parent != null && !string.IsNullOrEmpty(RepeatGroup))
        {
            foreach (var item in Parent.ChildParts)
            {
                if (((Field)item).RepeatGroup == RepeatGroup)
                {
                    if (!excludeCurrent || item.LocationCode != LocationCode)
                        returnItems.Add((Field)item);
                }
            }
        }

        return returnItems;
    }

    public ICollection<IHL7Field> GetRelatedRepeatFields()
    {
        return GetRelatedRepeatFields(false);
    }
    public ICollection<IHL7Field> GetRelatedRepeatFields(bool excludeCurrent)
    {
        return new Collection<IHL7Field>(GetRelatedRepeatField(excludeCurrent).ToArray());

    }

    /// <summary>
    /// Once loaded, the text is rebuilt from the children: components that have children are
    /// serialised recursively, others contribute their Text, each followed by the component
    /// separator. An unloaded field returns Text unchanged.
    /// </summary>
    public override string ToString()
    {
        string returnString = "";
        if (Components != null)
        {
            foreach (var temp in ChildParts)
            {
                if (temp.HasChildren)
                    returnString = returnString + temp + Message.ComponentSeperator;
                else
                    returnString = returnString + temp.Text + Message.ComponentSeperator;

            }
        }
        else
        {
            returnString = Text;
        }

        // Drops the single trailing separator added by the loop above.
        if (returnString.EndsWith(Message.ComponentSeperator, StringComparison.Ordinal)) returnString = returnString[..^1];
        return returnString;
    }

    public IHL7Components GetComponents()
    {
        Load();
        return new Components(Components.Values.ToList<IHL7Component>());
    }

    /// <summary>
    /// The value goes through Helpers.HL7Encode first, then through the explicit IHL7Part.SetText,
    /// so the parent text is rebuilt too.
    /// </summary>
    public void SetTextEncoded(string text)
    {
        ((IHL7Part)this).SetText(Helpers.HL7Encode(text));
    }

    void IHL7Part.SetText(string text)
    {
        // The field's own text is set before the parent rebuild, so the rebuilt parent text
        // includes the new value.
        SetTextQuietly(text);
        RebuildParentTextQuietly();
    }
    public string GetComponentValue(int componentLocation)
    {
        IHL7Component? component = GetComponent(componentLocation);
        if (component !=null)
            return component.Text;
        // A field without components treats its whole Text as component 1; any other position
        // gives "".
        if (componentLocation==1) 
            return Text; 
        return "";
    }
    public string GetSubComponentValue(int componentLocation,int subComponentLocation)
    {
        IHL7Component? component = GetComponent(componentLocation);
        if (component != null)
            return component.GetSubComponentValue(subComponentLocation);

        // The same fallback applies here: with no components, component 1 yields the whole field
        // text whatever subcomponent is asked for.
        if (componentLocation == 1)
            return Text;
        return "";
    }

}

/// <summary>
/// Debugger view of a Field, shown in place of its raw members.
/// </summary>
public class FieldDebuggingProxy(Field basetype)
{
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public Field BaseType { get; set; } = basetype;
    public string Text => BaseType.Text;
    public string LocationCode => BaseType.LocationCode;
    public bool IsFieldRepeated => BaseType.IsFieldRepeated;
    /// <summary>
    /// Reading this in the debugger calls GetComponents, which runs Load and so builds the
    /// components.
    /// </summary>
    public ICollection<IHL7Component> DebugHelperComponents => BaseType.GetComponents();

    public string DebugHelperDescription
    {
        get
        {
            // Falls back to "Unavailable" when the field has no XPart definition.
            if (BaseType.XPart != null)
            {
                return BaseType.XPart.Description;
            }

            return "Unavailable";
        }
    }

}
public class Fields : Collection<IHL7Field>, IHL7Fields
{
    public Fields()
    {
    }
    public Fields(IList<IHL7Field> fields) : base(fields)
    {
    }
    public Fields(IEnumerable<IHL7Field> fields) : base(fields.ToList())
    {
    }
    public override string ToString()
    {
        // Always joins with a literal "|", whatever separator the message uses.
        return string.Join("|", Items);
    }
}

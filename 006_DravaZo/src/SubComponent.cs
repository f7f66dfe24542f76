/*
 * Represents a leaf part of the parsed message tree, and it holds no children of its own. Its
 * navigation overrides load nothing and return null. Its path is the parent's path plus "." and
 * its own location code. Text set through the IHL7Part interface is stored without notification,
 * and then the parent's text is rebuilt from its parts. The debugger shows a padded path, a
 * truncated XPart description and the text.
 */
using DravaZo.Integrations;
using System.Diagnostics;
using DravaZo.Functions;
using DravaZo.HL7Descriptions;
using System;
using DravaZo.Functions.Settings;

namespace DravaZo
{
    [DebuggerDisplay("{DebuggerDisplay,nq}")]
    [DebuggerTypeProxy(typeof(SubComponentDebuggingProxy))]
    public class SubComponent : BasePart, IHL7SubComponent
    {
        public SubComponent(string text, BasePart parent, string locationCode, int index, int documentLocation, XBasePart xPart)
            : base(text, parent, locationCode, index, documentLocation, xPart)
        {
            // The first-character offset is the same as the document location passed to the base
            // constructor.
            LocationOfFirstCharacter = documentLocation;
        }
        private string DebuggerDisplay
        {
            get
            {
                string path = GetPath();
                string helperText = "";
                string whiteSpace = "                                                            ";

                if (XPart != null)
                    helperText = Helpers.TruncateString(XPart.Description, (System.Math.Max(27 - GetPath().Length, 12)));

                // The padding shrinks as path and helper text grow. For example, a 10-character
                // path with a 12-character helper keeps 60 - (int)(22*0.85) = 42 characters of
                // helper, ") " and spaces.
                return path + "(" + (helperText + ") " + whiteSpace).Substring(0, 60 - (int)((path.Length + helperText.Length) * 0.85)) + "  =" + Text;
            }
        }

        protected override void LoadChildParts()
        {
            // A subcomponent has no child parts to load.
            return;
        }

        public override BasePart SetCurrentLocation(int location)
        {
            return null;
        }

        public override string GetDescriptionName()
        {
            if (Parent == null)
                return "";
            else
                return Parent.GetDescriptionName();
        }

        public override string GetCurrentPath()
        {
            return LocationCode;
        }

        public override string GetPath()
        {
            string pathFromParent = "";

            if (Parent != null)
                pathFromParent = Parent.GetPath();

            // Without a parent the path starts with ".", which gives ".1" for location code "1".
            return pathFromParent + "." + LocationCode;
        }

        public override BasePart GetPart(PathSplitter path)
        {
            return null;
        }

        public override PositionInTheDocument SetCurrentPath(PathSplitter path)
        {
            return null;
        }

        public void SetTextEncoded(string text)
        {
            (this as IHL7Part).SetText(Helpers.HL7Encode(text));
        }

        void IHL7Part.SetText(string text)
        {
            this.SetTextQuietly(text);
            // The parent's text is rebuilt after the child changes, so it keeps matching its
            // parts.
            this.RebuildParentTextQuietly();
        }

    }
}

/*
 * Configures an automatic sender: how long to wait between sends, and whether it moves to the next
 * item, resends the same one, or loops. Details turns these options into a one-line summary.
 */
using DravaZo.Functions.AutomaticSenders;
using DravaZo.Integrations;
using System;
using System.ComponentModel;

namespace DravaZo.Functions.Settings
{
    [Serializable]
    public class AutomaticSendSetting : Setting, IAutomaticSendSetting
    {
        /// <summary>
        /// MoveNext is set here to match its DefaultValue(true), so a new instance starts by moving
        /// to the next item.
        /// </summary>
        public AutomaticSendSetting() : base()
        {
            MoveNext = true;
        }
        public TimeSpan Delay { get; set; }
        public override string Details
        {
            get
            {
                // Each later branch rewrites this text. For example, with a non-zero Delay,
                // MoveNext true and MoveStatic false, the text becomes "Move next every " followed
                // by the delay words. A zero Delay under MoveNext gives "Move next rapidly". When
                // both flags are set, the MoveNext branch runs last and its result wins.
                string details = "every " + Helpers.GetTimeSpanWords(Delay);

                if (MoveStatic)
                {
                    if (Delay == TimeSpan.Zero) {
                        details = "Resend rapidly";
                    } else
                    {
                        details = "Resend every " + Helpers.GetTimeSpanWords(Delay);
                    }
                }
                if(MoveNext)
                {
                    if (Delay == TimeSpan.Zero)
                    {
                        details = "Move next rapidly";
                    } else
                    {
                        details = "Move next " + details;
                    }
                    if (InfinateLoop)
                        details += " (infinate loop)";

                }

                return details;
            }
        }
        public override string SettingDialogType {  get { return "DravaZo.Dialogs.EditAutomaticSendSetting"; } }

        public override string FunctionProviderType { get { return "DravaZo.Functions.AutomaticSenders.AutomaticSend"; } } 

        public bool MoveStatic { get; set; } = false;

        [DefaultValue(true)]
        public bool MoveNext { get; set; }

        public bool InfinateLoop { get; set; }

        public override string ConnectionTypeName
        {
            get
            {
                return "Auto Sender";
            }
        }
    }
}
